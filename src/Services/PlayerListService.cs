using Dapper;
using ScumDBTool.Models;

namespace ScumDBTool.Services;

/// <summary>
/// Liefert eine Zeile pro user_profile für die Spielerliste (Squad, letzter Tod, Basis + Zone, Währungen).
/// </summary>
public sealed class PlayerListService
{
    private readonly ScumDbService _db = new ScumDbService();
    private readonly ZoneQueryService _zones;

    public PlayerListService(ZoneQueryService zones) => _zones = zones;

    /// <summary>
    /// The base is the profile's lowest base id. Currency type 1 is Scummies and 2 is Gold, summed
    /// over all of the profile's bank accounts.
    /// </summary>
    public List<PlayerListRow> LoadAllPlayers(int limit)
    {
        using var con = _db.OpenConnectionReadOnly();

        var rows = con.Query<PlayerListRow>(@"
SELECT
    up.id AS Upid,
    COALESCE(CAST(up.user_id AS TEXT), '') AS SteamId,
    COALESCE(up.name, '') AS Name,
    COALESCE(CAST(up.last_login_time AS TEXT), '') AS LastLogin,
    COALESCE((SELECT s.name FROM squad_member sm JOIN squad s ON s.id = sm.squad_id
              WHERE sm.user_profile_id = up.id LIMIT 1), '') AS SquadName,
    COALESCE((SELECT CAST(MAX(p.time_of_death) AS TEXT) FROM prisoner p
              WHERE p.user_profile_id = up.id), '') AS LastDeath,
    CAST(b.location_x AS REAL) AS BaseX,
    CAST(b.location_y AS REAL) AS BaseY,
    COALESCE((SELECT SUM(CAST(c.account_balance AS INTEGER))
              FROM bank_account_registry a
              JOIN bank_account_registry_currencies c ON c.bank_account_id = a.id
              WHERE a.account_owner_user_profile_id = up.id AND c.currency_type = 1), 0) AS Scummies,
    COALESCE((SELECT SUM(CAST(c.account_balance AS INTEGER))
              FROM bank_account_registry a
              JOIN bank_account_registry_currencies c ON c.bank_account_id = a.id
              WHERE a.account_owner_user_profile_id = up.id AND c.currency_type = 2), 0) AS Gold
FROM user_profile up
LEFT JOIN base b ON b.id = (SELECT MIN(id) FROM base WHERE owner_user_profile_id = up.id)
ORDER BY up.id
LIMIT @limit;", new { limit }).ToList();

        // Zonen nur einmal pro Aufruf laden
        var regions = _zones.LoadZoneRegions();
        foreach (var r in rows)
        {
            if (r.BaseX.HasValue && r.BaseY.HasValue)
                r.BaseZone = ZoneQueryService.GetZoneLabelForPoint(r.BaseX.Value, r.BaseY.Value, regions) ?? "";
        }

        return rows;
    }
}
