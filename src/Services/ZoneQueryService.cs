/*
 * Reads zone rectangles and zone configuration names from the SQLite database and answers which
 * configuration name applies at a world position. LoadZoneRegions reads every region of one map,
 * then attaches a configuration name by matching configuration_index plus one against
 * configuration ids. PointInRegion tests a point against one region, and GetZoneLabelForPoint
 * picks the highest-priority name among all regions containing it. GetZoneConfigNameForWorldPos
 * chains these, reloading regions from the database on each call.
 */
using Microsoft.Data.Sqlite;
using ScumDBTool.Models;

namespace ScumDBTool.Services;

public sealed class ZoneQueryService
{
    private readonly ScumDbService _db;

    public ZoneQueryService(ScumDbService db) => _db = db;

    /// <summary>
    /// Lets callers return empty results for a database lacking the zone tables instead of hitting
    /// a SQL error.
    /// </summary>
    public static bool TableExists(SqliteConnection con, string table)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t LIMIT 1";
        cmd.Parameters.AddWithValue("$t", table);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Lädt alle Zonen + die Konfig-Namen aus custom_zone_configuration.
    /// configuration_index ist 0-basiert, custom_zone_configuration.id ist 1-basiert.
    /// -> Wir müssen daher zone.configuration_index + 1 gegen configuration.id joinen.
    /// </summary>
    public List<ZoneRegion> LoadZoneRegions(int mapId = 1)
    {
        using var con = _db.OpenConnectionReadOnly();

        if (!TableExists(con, "custom_zone_region"))
            return new List<ZoneRegion>();

        // 1) Zonen laden
        var list = new List<ZoneRegion>();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = @"
SELECT
  id, map_id, name,
  location_x, location_y,
  size_x, size_y,
  configuration_index
FROM custom_zone_region
WHERE map_id = $map_id
";
            cmd.Parameters.AddWithValue("$map_id", mapId);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new ZoneRegion
                {
                    Id = Convert.ToInt32(r["id"]),
                    MapId = Convert.ToInt32(r["map_id"]),
                    Name = r["name"]?.ToString() ?? "",
                    LocationX = ToDouble(r["location_x"]),
                    LocationY = ToDouble(r["location_y"]),
                    SizeX = ToDouble(r["size_x"]),
                    SizeY = ToDouble(r["size_y"]),
                    ConfigurationIndex = Convert.ToInt32(r["configuration_index"])
                });
            }
        }

        // 2) Konfigurationen laden: id -> name
        var configs = new List<ZoneConfig>();
        // Without this table every zone keeps an empty ConfigName and the none fallback; the
        // ToDictionary below throws if two rows share an id.
        if (TableExists(con, "custom_zone_configuration"))
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, map_id, name
FROM custom_zone_configuration
WHERE map_id = $map_id
ORDER BY id ASC
";
            cmd.Parameters.AddWithValue("$map_id", mapId);

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                configs.Add(new ZoneConfig
                {
                    Id = Convert.ToInt32(r["id"]),
                    MapId = Convert.ToInt32(r["map_id"]),
                    Name = r["name"]?.ToString() ?? ""
                });
            }
        }

        // 3) Join-Mapping: configuration.id -> configuration.name
        var configNameById = configs
            .Where(c => c.Id > 0)
            .ToDictionary(c => c.Id, c => c.Name ?? "");

        // 4) Name pro Zone setzen (mit 0->1-basiertem Mapping)
        foreach (var z in list)
        {
            // Example: configuration_index 0 looks up id 1 and index 2 looks up id 3; a negative
            // index, a missing id or a blank name leaves ConfigName empty and ConfigFallback none,
            // otherwise ConfigFallback becomes idx+1.
            var zoneIdx0 = z.ConfigurationIndex;

            z.ConfigName = "";
            z.ConfigFallback = "none";

            // 0-basiert -> 1-basiert:
            // 0 => 1 (erste Config)
            // 1 => 2 (nächste)
            var cfgId1 = zoneIdx0 + 1;

            if (zoneIdx0 >= 0 && configNameById.TryGetValue(cfgId1, out var n) && !string.IsNullOrWhiteSpace(n))
            {
                z.ConfigName = n;
                z.ConfigFallback = "idx+1";
            }
        }

        return list;
    }

    /// <summary>
    /// Nur Liste der einzigartigen Konfig-Namen (custom_zone_configuration), nach Name sortiert.
    /// </summary>
    public List<string> LoadZoneConfigNames(int mapId = 1)
    {
        using var con = _db.OpenConnectionReadOnly();
        // Names are trimmed after DISTINCT, sorted case-insensitively by SQLite, and blank ones
        // are dropped.
        if (!TableExists(con, "custom_zone_configuration"))
            return new List<string>();

        var list = new List<string>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT DISTINCT name
FROM custom_zone_configuration
WHERE map_id = $map_id
ORDER BY name COLLATE NOCASE ASC
";
        cmd.Parameters.AddWithValue("$map_id", mapId);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var name = (r["name"]?.ToString() ?? "").Trim();
            if (name != "") list.Add(name);
        }
        return list;
    }

    /// <summary>
    /// Location is the centre and Size a half-extent, with negative sizes taken as absolute.
    /// Example: centre (100,200) with size (50,30) contains (140,220), since 40 &lt;= 50 and 20
    /// &lt;= 30.
    /// </summary>
    public static bool PointInRegion(double wx, double wy, ZoneRegion r)
    {
        var cx = r.LocationX;
        var cy = r.LocationY;
        var hx = Math.Abs(r.SizeX);
        var hy = Math.Abs(r.SizeY);

        // Any NaN or infinite centre or size means no match.
        if (!double.IsFinite(cx) || !double.IsFinite(cy) || !double.IsFinite(hx) || !double.IsFinite(hy))
            return false;

        // A near-zero SizeY makes the region a circle of radius SizeX: with size (50,0) and centre
        // (100,200), point (130,240) gives 30²+40² = 2500 <= 2500, so it is inside.
        if (hy < 1e-6)
        {
            var dx = wx - cx;
            var dy = wy - cy;
            return dx * dx + dy * dy <= hx * hx;
        }

        return Math.Abs(wx - cx) <= hx && Math.Abs(wy - cy) <= hy;
    }

    /// <summary>
    /// Wenn mehrere Rechtecke überlappen, gewinnt die höchstpriorisierte Konfig (PvP &gt; Outposts &gt; Händler &gt; PvE).
    /// </summary>
    public static string? GetZoneLabelForPoint(double wx, double wy, IReadOnlyList<ZoneRegion>? regions)
    {
        if (regions == null || regions.Count == 0)
            return null;

        string? best = null;
        var bestScore = int.MinValue;

        foreach (var r in regions)
        {
            if (!PointInRegion(wx, wy, r)) continue;
            var name = (r.ConfigName ?? "").Trim();
            // Regions without a configuration name never win, so a point inside only unnamed
            // regions returns null.
            if (name == "") continue;

            // Scores compare lower-cased names: pvp 100, outposts 80, trader variants 70, pve 60,
            // anything else 10. The strict greater-than keeps the first region in list order on a
            // tie, and the returned name keeps its original casing.
            var score = name.ToLowerInvariant() switch
            {
                "pvp" => 100,
                "outposts" or "outpost" => 80,
                "händler" or "haendler" or "trader" => 70,
                "pve" => 60,
                _ => 10
            };

            if (score > bestScore)
            {
                bestScore = score;
                best = name;
            }
        }

        return best;
    }

    /// <summary>
    /// Liefert den Zonennamen für eine Weltkoordinate (x,y) oder null wenn keine Zone gefunden.
    /// </summary>
    public string? GetZoneConfigNameForWorldPos(double x, double y, int mapId = 1)
    {
        // Queries the database on every call; to check many points, load regions once and call
        // GetZoneLabelForPoint.
        var zones = LoadZoneRegions(mapId);
        return GetZoneLabelForPoint(x, y, zones);
    }

    /// <summary>
    /// Null or DBNull gives 0, numeric types convert directly, and text is parsed with the
    /// invariant culture first, then the current one. Example: "12.5" parses invariantly; "12,5"
    /// fails there and becomes 12.5 only under a comma-decimal culture; unparsable text gives 0.
    /// </summary>
    private static double ToDouble(object v)
    {
        if (v == null || v == DBNull.Value) return 0;
        if (v is double d) return d;
        if (v is float f) return f;
        if (v is long l) return l;
        if (v is int i) return i;

        var s = v.ToString();
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x))
            return x;
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out x))
            return x;
        return 0;
    }
}
