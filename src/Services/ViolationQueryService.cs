/*
 * Builds lists of rule violations from a game SQLite database: bases with too many cabinet
 * elements, owner groups with too many flags or vehicles, bases with low average element health,
 * and bases that have no flag element. Each public loader opens its own read-only connection from
 * ScumDbService, runs one or more queries and turns the rows into row models. Count-based loaders
 * compare the counts against limits from AppSettings.ViolationRules, or from a passed rules object
 * for vehicles, and sort by OverBy descending. Zone names come from ZoneQueryService using each
 * base's world position. Vehicle owners are parsed from each vehicle's XML blob, and the owner's
 * squad comes from squad_member, with the XML squad id as a fallback.
 */
using ScumDBTool.Models;
using Microsoft.Data.Sqlite;

namespace ScumDBTool.Services
{
  /// <summary>
  /// Holds no state beyond the three readonly services, and no method writes to them, so the public
  /// loaders can be called in any order.
  /// </summary>
  public sealed class ViolationQueryService
  {
    private readonly ScumDbService _db;
    private readonly AppSettings _settings;
    private readonly ZoneQueryService _zones;

    public ViolationQueryService(ScumDbService db, AppSettings settings, ZoneQueryService zones)
    {
      // Each dependency is checked here, so a missing one fails at construction instead of at the
      // first query.
      _db = db ?? throw new ArgumentNullException(nameof(db));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _zones = zones ?? throw new ArgumentNullException(nameof(zones));
    }

    // ---------------------------
    // CABINET
    // ---------------------------
    public List<CabinetViolationRow> LoadCabinetViolations(string[] assetNeedles)
    {
      // The connection lives until the method returns, so the reader loop below runs on it while
      // it is still open.
      using var con = _db.OpenConnectionReadOnly();

      // A null ViolationRules is replaced by a fresh default settings object, so the tier lookups
      // below never see a null rules object.
      var r = _settings.ViolationRules ?? new ViolationRulesSettings();

      var where = new List<string>();
      // Builds one LIKE term per needle, named $p0, $p1 and so on in array order; the loop that
      // binds the values uses the same index, so names and values line up.
      for (int i = 0; i < assetNeedles.Length; i++)
      {
        where.Add($"LOWER(be.asset) LIKE $p{i}");
      }
      // With no needles, "1=0" leaves cabinet_counts empty, so the final cabinet_count > 0 filter
      // returns no rows instead of the query failing on an empty WHERE.
      string whereClause = where.Count == 0 ? "1=0" : string.Join(" OR ", where);

      // cabinet_counts counts matching elements per base, base_info attaches the base owner's
      // squad, and players is that squad's member count, or 1 when the owner has no squad; bases
      // with no matching element are dropped by the last WHERE.
      string sql = $@"
WITH cabinet_counts AS (
    SELECT be.base_id AS base_id, COUNT(*) AS cabinet_count
    FROM base_element be
    WHERE ({whereClause})
    GROUP BY be.base_id
),
owner_squad AS (
    SELECT b.id AS base_id, b.owner_user_profile_id AS owner_upid, sm.squad_id AS squad_id
    FROM base b
    LEFT JOIN squad_member sm ON sm.user_profile_id = b.owner_user_profile_id
),
squad_sizes AS (
    SELECT squad_id, COUNT(*) AS squad_size
    FROM squad_member
    GROUP BY squad_id
),
base_info AS (
    SELECT os.base_id, os.owner_upid, os.squad_id, COALESCE(ss.squad_size, 1) AS players
    FROM owner_squad os
    LEFT JOIN squad_sizes ss ON ss.squad_id = os.squad_id
)
SELECT
    bi.base_id,
    bi.owner_upid,
    COALESCE(up.name,'') AS owner_name,
    COALESCE(bi.squad_id, 0) AS squad_id,
    COALESCE(sq.name,'') AS squad_name,
    bi.players,
    COALESCE(cc.cabinet_count,0) AS cabinets,
    COALESCE(b.location_x, 0) AS base_x,
    COALESCE(b.location_y, 0) AS base_y
FROM base_info bi
LEFT JOIN cabinet_counts cc ON cc.base_id = bi.base_id
LEFT JOIN base b ON b.id = bi.base_id
LEFT JOIN user_profile up ON up.id = bi.owner_upid
LEFT JOIN squad sq ON sq.id = bi.squad_id
WHERE COALESCE(cc.cabinet_count,0) > 0
";
      using var cmd = con.CreateCommand();
      cmd.CommandText = sql;

      for (int i = 0; i < assetNeedles.Length; i++)
      {
        // Each needle is trimmed, lowercased and wrapped in % so that it matches anywhere in the
        // lowercased asset; for example " Cabinet " becomes "%cabinet%".
        cmd.Parameters.AddWithValue($"$p{i}", "%" + assetNeedles[i].Trim().ToLowerInvariant() + "%");
      }

      var list = new List<CabinetViolationRow>();

      using (var rr = cmd.ExecuteReader())
      {
        while (rr.Read())
        {
          // players and cabinets are read before the row is kept, because the limit check needs
          // them; the other columns are read only for rows that violate.
          int players = SafeInt(rr, "players", 0);
          int cabinets = SafeInt(rr, "cabinets", 0);
          double bx = SafeDouble(rr, "base_x", 0);
          double by = SafeDouble(rr, "base_y", 0);

          // Zone-Name aus Position bestimmen
          string zoneName = _zones.GetZoneConfigNameForWorldPos(bx, by, 1);

          // Erlaubte Anzahl aus den Wardrobe-Tiers für diese Zone (negativ = deaktiviert)
          int allowed = RuleTierHelper.AllowedForPlayersInZoneOrDisabled(r.WardrobeSquadTiers, players, zoneName, 10);

          // Deaktiviert -> nicht als Violation werten
          if (allowed < 0) continue;

          // For example, a base with 12 cabinets where the zone tier allows 10 gives overBy 2;
          // with 10 allowed, overBy is 0 and the base is skipped.
          int overBy = Math.Max(0, cabinets - allowed);
          if (overBy <= 0) continue;

          list.Add(new CabinetViolationRow
          {
            BaseId = SafeInt(rr, "base_id", 0),
            OwnerUpid = SafeInt(rr, "owner_upid", 0),
            OwnerName = SafeStr(rr, "owner_name"),
            SquadId = SafeInt(rr, "squad_id", 0),
            SquadName = SafeStr(rr, "squad_name"),
            Players = players,
            Cabinets = cabinets,
            Allowed = allowed,
            OverBy = overBy,
            ZoneName = zoneName ?? "",
            BaseX = bx,
            BaseY = by
          });
        }
      }

      // Largest excess first; List.Sort is not stable, so rows with equal OverBy have no fixed
      // order.
      list.Sort((a, b) => b.OverBy.CompareTo(a.OverBy));
      return list;
    }

    /// <summary>
    /// Returns the fallback for a database NULL; otherwise Convert.ToInt32 throws on text that is
    /// not numeric or on a value outside the int range.
    /// </summary>
    private static int SafeInt(SqliteDataReader r, string col, int fallback = 0)
    {
      if (r[col] is DBNull) return fallback;
      return Convert.ToInt32(r[col]);
    }

    /// <summary>
    /// Same NULL handling as SafeInt, but converts to double.
    /// </summary>
    private static double SafeDouble(SqliteDataReader r, string col, double fallback = 0)
    {
      if (r[col] is DBNull) return fallback;
      return Convert.ToDouble(r[col]);
    }

    /// <summary>
    /// Returns the fallback for a database NULL or for a value whose ToString yields null.
    /// </summary>
    private static string SafeStr(SqliteDataReader r, string col, string fallback = "")
    {
      if (r[col] is DBNull) return fallback;
      return r[col]?.ToString() ?? fallback;
    }

    // ---------------------------
    // FLAGS
    // ---------------------------
    public List<FlagViolationRow> LoadFlagViolations(string likeNeedle = "%BP_Base_Flag%")
    {
      // A null ViolationRules falls back to a default settings object, as in the cabinet check.
      var r = _settings.ViolationRules ?? new ViolationRulesSettings();

      // Wenn beide grundsätzlich aus sind (<0), macht das Laden von FlagViolationen wenig Sinn:
      if (r.MaxFlagsSolo < 0 && r.MaxFlagsSquad < 0)
        return new List<FlagViolationRow>();

      // The connection is opened only after the early return, so no database work happens when
      // both limits are off.
      using var con = _db.OpenConnectionReadOnly();

      // Each player is assigned only their lowest squad id, so every flag lands in exactly one
      // group, and a squad's flags are counted together whichever member placed them; the owner
      // columns show its member with the lowest profile id. DISTINCT on base, owner and asset
      // counts identical flag assets of one owner on one base once.
      const string sql = @"
SELECT
  CASE WHEN sm.squad_id IS NULL THEN 'solo:' || t.owner_profile_id ELSE 'squad:' || sm.squad_id END AS group_key,
  CASE WHEN sm.squad_id IS NULL THEN 'solo' ELSE 'squad' END AS group_type,
  COALESCE(sm.squad_id,0) AS squad_id,
  COALESCE(s.name,'') AS squad_name,
  MIN(t.owner_profile_id) AS owner_profile_id,
  COALESCE(up.name,'') AS owner_name,
  COALESCE(up.user_id,'') AS owner_steamid,
  COUNT(*) AS flags
FROM (
  SELECT DISTINCT be.base_id, be.owner_profile_id, be.asset
  FROM base_element be
  WHERE be.asset LIKE $needle AND be.owner_profile_id IS NOT NULL
) t
LEFT JOIN (
  SELECT user_profile_id, MIN(squad_id) AS squad_id
  FROM squad_member
  GROUP BY user_profile_id
) sm ON sm.user_profile_id = t.owner_profile_id
LEFT JOIN squad s ON s.id = sm.squad_id
LEFT JOIN user_profile up ON up.id = t.owner_profile_id
GROUP BY group_key, group_type, sm.squad_id, s.name
ORDER BY flags DESC
";
      using var cmd = con.CreateCommand();
      cmd.CommandText = sql;
      // The needle is bound without changes; SQLite LIKE ignores case for ASCII letters by
      // default, so "%bp_base_flag%" would match the same rows.
      cmd.Parameters.AddWithValue("$needle", likeNeedle);

      var list = new List<FlagViolationRow>();

      using (var rr = cmd.ExecuteReader())
      {
        while (rr.Read())
        {
          // The SQL only ever yields 'solo' or 'squad' here; the "solo" fallback applies only when
          // the value reads as null.
          string gtype = rr["group_type"]?.ToString() ?? "solo";
          // flags comes from COUNT(*), so it is never NULL and is converted directly.
          int flags = Convert.ToInt32(rr["flags"]);

          // Squad groups use MaxFlagsSquad and solo players use MaxFlagsSolo; for example, a squad
          // with 7 flags and MaxFlagsSquad 5 gives over 2, while MaxFlagsSolo -1 drops every solo
          // group.
          int allowed = (gtype == "squad") ? r.MaxFlagsSquad : r.MaxFlagsSolo;

          if (allowed < 0) continue;           // unlimited → wird NICHT als Violation gewertet
          int over = flags - allowed;
          if (over <= 0) continue;             // nichts zu zeigen

          int squadId = SafeInt(rr, "squad_id", 0);
          string squadName = rr["squad_name"]?.ToString() ?? "";
          string ownerName = rr["owner_name"]?.ToString() ?? "";

          // The label names the squad for squad groups and the owner for solo groups, so it can be
          // shown without checking GroupType.
          string label =
              (gtype == "squad")
                  ? "Squad: " + squadName
                  : "Solo: " + ownerName;

          list.Add(new FlagViolationRow
          {
            GroupKey = rr["group_key"]?.ToString() ?? "",
            GroupType = gtype,
            SquadId = squadId,
            SquadName = squadName,
            OwnerProfileId = SafeInt(rr, "owner_profile_id", 0),
            OwnerName = ownerName,
            OwnerSteamId = rr["owner_steamid"]?.ToString() ?? "",
            Flags = flags,
            Allowed = allowed,
            OverBy = over,
            GroupLabel = label
          });
        }
      }

      // The SQL orders by raw flag count, but solo and squad limits differ, so the list is sorted
      // again by excess.
      list.Sort((a, b) => b.OverBy.CompareTo(a.OverBy));
      return list;
    }

    // ---------------------------
    // VEHICLES
    // ---------------------------
    public List<VehicleViolationRow> LoadVehicleViolations(ViolationRulesSettings rules)
    {
      // A null argument falls back to the configured rules, then to defaults, so callers can pass
      // either their own rules or null.
      if (rules == null) rules = _settings.ViolationRules ?? new ViolationRulesSettings();

      using var con = _db.OpenConnectionReadOnly();

      // Reads every spawner vehicle with its XML and with the owner id and squad id parsed from
      // that XML.
      var vehiclesRaw = LoadVehiclesRaw(con);

      // An owner id of 0 means the XML had no readable owner attribute, so those vehicles are
      // ignored everywhere below.
      var upids = vehiclesRaw.Where(v => v.OwnerUpid > 0)
                             .Select(v => v.OwnerUpid)
                             .Distinct()
                             .ToList();

      // With no owners there is nothing to group; returning here also keeps the IN lists below
      // from being empty.
      if (upids.Count == 0)
        return new List<VehicleViolationRow>();

      var userNames = LoadUserNames(con, upids);

      // If an owner has several squad_member rows, the last row read wins in this map.
      var ownerSquad = LoadOwnerSquadFromDb(con, upids);
      var squadSizes = LoadSquadSizes(con);

      // A copy is made so that the XML fallback below adds entries without changing the database
      // map.
      var ownerSquadEffective = new Dictionary<int, int>(ownerSquad);

      // An owner with no positive squad in the database gets the squad id that appears most often
      // in the XML of their vehicles; for example, three vehicles naming squad 12 and one naming
      // squad 40 give 12. On a tie, the squad seen first wins, because GroupBy keeps first-seen
      // order and OrderByDescending is stable.
      foreach (int upid in upids)
      {
        if (ownerSquadEffective.TryGetValue(upid, out int eff) && eff > 0) continue;

        int fallbackSquad = vehiclesRaw
            .Where(v => v.OwnerUpid == upid && v.XmlSquadId > 0)
            .GroupBy(v => v.XmlSquadId)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

        // A fallback of 0 means no vehicle named a squad, so the owner stays solo.
        if (fallbackSquad > 0)
          ownerSquadEffective[upid] = fallbackSquad;
      }

      // Names also for squads known only from vehicle XML.
      var squadNames = LoadSquadNames(con, ownerSquadEffective.Values.Distinct().ToList());

      // Maps each owner key ("squad:12" or "solo:345") to its player count, not to a profile id.
      var entityToOwnerUpid = new Dictionary<string, int>();
      // The label data for a key is taken from the first vehicle seen for that key, so for a squad
      // the upid and owner name belong to whichever member's vehicle was read first.
      var ownerLabels = new Dictionary<string, (int squadId, string squadName, int upid, string ownerName, string type)>();

      foreach (var ch in vehiclesRaw)
      {
        if (ch.OwnerUpid <= 0) continue;

        int squad = ownerSquadEffective.TryGetValue(ch.OwnerUpid, out int s) ? s : 0;

        string ownerKey = squad > 0 ? ("squad:" + squad) : ("solo:" + ch.OwnerUpid);
        string ownerType = squad > 0 ? "squad" : "solo";

        if (!entityToOwnerUpid.ContainsKey(ownerKey))
        {
          // Solo keys count as 1 player; a squad found only through XML, with no squad_member
          // rows, also counts as 1.
          int playersForKey =
              (squad > 0 && squadSizes.TryGetValue(squad, out int ssz))
                  ? Math.Max(1, ssz)
                  : 1;

          entityToOwnerUpid[ownerKey] = playersForKey;

          string sn = (squad > 0 && squadNames.TryGetValue(squad, out string? s2)) ? s2 : "";
          // Owners missing from user_profile are shown as "UPID #" plus their id; LoadUserNames
          // already applies the same text to blank names.
          string on = userNames.TryGetValue(ch.OwnerUpid, out string? u2) ? u2 : ("UPID #" + ch.OwnerUpid);

          ownerLabels[ownerKey] = (squad, sn, ch.OwnerUpid, on, ownerType);
        }
      }

      // In ExpertTiers mode, all non-exempt vehicles of an owner key are counted together against
      // a single limit; any other mode falls through to the per-class check below.
      if (rules.VehicleMode == VehicleRuleMode.ExpertTiers)
      {
        var ownerCounts = new Dictionary<string, int>();

        foreach (var ch in vehiclesRaw)
        {
          if (ch.OwnerUpid <= 0) continue;
          // Vehicles whose asset maps to the "exempt" category are left out of the count entirely.
          if (VehicleCategoryFromAsset(ch.AssetId) == "exempt") continue;

          int squad = ownerSquadEffective.TryGetValue(ch.OwnerUpid, out int s) ? s : 0;
          string ownerKey = squad > 0 ? ("squad:" + squad) : ("solo:" + ch.OwnerUpid);

          ownerCounts[ownerKey] = ownerCounts.TryGetValue(ownerKey, out int c) ? c + 1 : 1;
        }

        var list = new List<VehicleViolationRow>();

        foreach (var kv in ownerCounts)
        {
          string ownerKey = kv.Key;
          int used = kv.Value;

          int players = entityToOwnerUpid.TryGetValue(ownerKey, out int p) ? p : 1;

          // Every key in ownerCounts was also added to ownerLabels by the loop above, so this
          // guard only protects against the two loops drifting apart.
          if (!ownerLabels.TryGetValue(ownerKey, out var lab)) continue;

          // Solo owners use MaxVehiclesSolo; squads use the squad tier table for their player
          // count, with MaxVehiclesSquad passed to the helper as the third argument.
          int allowed =
              lab.type == "solo"
                  ? rules.MaxVehiclesSolo
                  : RuleTierHelper.AllowedForPlayers(
                        rules.VehicleSquadTiers,
                        players,
                        rules.MaxVehiclesSquad);

          // Deaktiviert (-1) -> nicht als Violation werten
          if (allowed < 0) continue;

          // For example, a squad using 6 vehicles with 4 allowed gives overBy 2.
          int overBy = used - allowed;
          if (overBy <= 0) continue;

          string label = (lab.type == "solo" ? ("Solo: " + lab.ownerName) : ("Squad: " + lab.squadName));

          list.Add(new VehicleViolationRow
          {
            GroupKey = ownerKey,
            GroupLabel = label,
            SquadId = lab.squadId,
            SquadName = lab.squadName,
            OwnerProfileId = lab.upid,
            OwnerName = lab.ownerName,
            Players = players,
            BaseUsed = used,
            BaseAllowed = allowed,
            OverBy = overBy
          });
        }

        list.Sort((a, b) => b.OverBy.CompareTo(a.OverBy));
        return list;
      }
      // Limits are keyed by trimmed class name, ignoring case; blank classes are dropped, and when
      // a class is listed twice, the first entry wins.
      var perClassLimit = (rules.VehiclePerPersonLimits ?? new List<VehiclePerPersonLimit>())
        .Where(x => !string.IsNullOrWhiteSpace(x.VehicleClass))
        .GroupBy(x => x.VehicleClass.Trim(), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().MaxPerPerson, StringComparer.OrdinalIgnoreCase);
          // PerPerson Modus: gruppiert nach (owner + vehicleClass) = Spieler+Squad-Owner
          // Jede Vehicle-Klasse wird einzeln gegen das Member-adjustierte Limit geprüft
          var perVehicleCounts = new Dictionary<(string ownerKey, string vehicleClass), int>();
          // Unlike ExpertTiers mode, this count has no exempt filter, so every owned vehicle is
          // counted under its class.
          foreach (var ch in vehiclesRaw)
          {
            if (ch.OwnerUpid <= 0) continue;
            // Ownerkey: squad wenn vorhanden, sonst solo
            int squad = ownerSquadEffective.TryGetValue(ch.OwnerUpid, out int s) ? s : 0;
            string ownerKey = squad > 0 ? ("squad:" + squad) : ("solo:" + ch.OwnerUpid);
            // The class is normalized to carry the "Vehicle:" prefix, so that it can match limit
            // entries written with that prefix.
            string cls = NormalizeVehicleClass(ch.AssetId);
            var k = (ownerKey, cls);
            perVehicleCounts[k] = perVehicleCounts.TryGetValue(k, out int c) ? c + 1 : 1;
          }

          var per = new List<VehicleViolationRow>();
          foreach (var kv in perVehicleCounts)
          {
            string ownerKey = kv.Key.ownerKey;
            string vehicleClass = kv.Key.vehicleClass;
            int vehicleCount = kv.Value;

            int players = entityToOwnerUpid.TryGetValue(ownerKey, out int p2) ? p2 : 1;
            if (!ownerLabels.TryGetValue(ownerKey, out var lab2)) continue;

            // Base-Limit pro Class * Squad-Member-Anzahl
            int basePerMember = perClassLimit.TryGetValue(vehicleClass, out int basePerMemberVal) ? basePerMemberVal : 0;
            if (basePerMember < 0) basePerMember = 0;
            // A class with no configured limit, or with a negative one, allows 0, so each such
            // vehicle counts as over; for example, a limit of 1 for a 3-player squad with 4
            // vehicles gives 3 allowed and overBy 1.
            int allowedForOwner = basePerMember * Math.Max(1, players);

            int overBy = vehicleCount - allowedForOwner;
            if (overBy <= 0) continue;

            string label = (lab2.type == "solo" ? ("Solo: " + lab2.ownerName) : ("Squad: " + lab2.squadName)) + " — " + vehicleClass;

            per.Add(new VehicleViolationRow
            {
              GroupKey = ownerKey + "|" + vehicleClass,
              GroupLabel = label,
              SquadId = lab2.squadId,
              SquadName = lab2.squadName,
              OwnerProfileId = lab2.upid,
              OwnerName = lab2.ownerName,
              Players = players,
              BaseUsed = vehicleCount,
              BaseAllowed = allowedForOwner,
              OverBy = overBy
            });
          }

          per.Sort((a, b) => b.OverBy.CompareTo(a.OverBy));
          return per;

        // Adds "Vehicle:" when the prefix is missing, after stripping leading colons; for example,
        // ":BPC_Foo" becomes "Vehicle:BPC_Foo", and an empty or whitespace id becomes "".
        static string NormalizeVehicleClass(string assetId)
        {
          var c = (assetId ?? "").Trim();
          if (c.Length == 0) return "";

          // Falls DB ohne Prefix liefert, machen wir es kompatibel
          if (!c.StartsWith("Vehicle:", StringComparison.OrdinalIgnoreCase))
            c = "Vehicle:" + c.TrimStart(':');

          return c;
        }
    }

    // ---------------------------
    // RAW VEHICLES
    // ---------------------------
    private sealed record VehicleRaw(string AssetId, string EntityId, string Xml, int OwnerUpid, int XmlSquadId);

    /// <summary>
    /// The inner joins keep only spawners whose vehicle entity and item container entity both
    /// exist, and the XML is read from that container's item_entity row.
    /// </summary>
    private static List<VehicleRaw> LoadVehiclesRaw(SqliteConnection con)
    {
      const string sql = @"
SELECT
  vs.vehicle_asset_id,
  vs.vehicle_entity_id,
  ie.xml AS xml_blob
FROM vehicle_spawner vs
JOIN vehicle_entity ve ON vs.vehicle_entity_id = ve.entity_id
JOIN item_entity   ie ON ve.item_container_entity_id = ie.entity_id
";
      using var cmd = con.CreateCommand();
      cmd.CommandText = sql;

      var list = new List<VehicleRaw>();

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        string assetId = rr["vehicle_asset_id"]?.ToString() ?? "";
        string entityId = rr["vehicle_entity_id"]?.ToString() ?? "";
        string xml = rr["xml_blob"]?.ToString() ?? "";

        // Both ids are parsed once here, so the grouping code above works on plain integers
        // instead of XML.
        int ownerUpid = ExtractOwnerUpid(xml);
        int xmlSquad = ExtractOwningSquadId(xml);

        list.Add(new VehicleRaw(assetId, entityId, xml, ownerUpid, xmlSquad));
      }

      return list;
    }

    /// <summary>
    /// Binds one parameter per id ($p0, $p1, and so on) in list order; blank names become "UPID #"
    /// plus the id, and non-positive ids are skipped.
    /// </summary>
    private static Dictionary<int, string> LoadUserNames(SqliteConnection con, List<int> upids)
    {
      var map = new Dictionary<int, string>();
      if (upids.Count == 0) return map;

      var ph = string.Join(",", upids.Select((_, i) => $"$p{i}"));
      using var cmd = con.CreateCommand();
      cmd.CommandText = "SELECT id, name FROM user_profile WHERE id IN (" + ph + ")";
      for (int i = 0; i < upids.Count; i++) cmd.Parameters.AddWithValue($"$p{i}", upids[i]);

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        int id = Convert.ToInt32(rr["id"]);
        string name = rr["name"]?.ToString() ?? "";
        if (id > 0)
          map[id] = string.IsNullOrWhiteSpace(name) ? ("UPID #" + id) : name;
      }

      return map;
    }

    /// <summary>
    /// Only pairs where both ids are positive are kept; a later row for the same profile overwrites
    /// an earlier one.
    /// </summary>
    private static Dictionary<int, int> LoadOwnerSquadFromDb(SqliteConnection con, List<int> upids)
    {
      var map = new Dictionary<int, int>();
      if (upids.Count == 0) return map;

      var ph = string.Join(",", upids.Select((_, i) => $"$p{i}"));
      using var cmd = con.CreateCommand();
      cmd.CommandText = "SELECT user_profile_id, squad_id FROM squad_member WHERE user_profile_id IN (" + ph + ")";
      for (int i = 0; i < upids.Count; i++) cmd.Parameters.AddWithValue($"$p{i}", upids[i]);

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        int upid = Convert.ToInt32(rr["user_profile_id"]);
        int squad = Convert.ToInt32(rr["squad_id"]);
        if (upid > 0 && squad > 0)
          map[upid] = squad;
      }

      return map;
    }

    /// <summary>
    /// Counts distinct members per squad across all squads, not only the requested owners, and
    /// stores at least 1 for each positive squad id.
    /// </summary>
    private static Dictionary<int, int> LoadSquadSizes(SqliteConnection con)
    {
      var map = new Dictionary<int, int>();
      using var cmd = con.CreateCommand();
      cmd.CommandText = @"
SELECT squad_id, COUNT(DISTINCT user_profile_id) AS cnt
FROM squad_member
GROUP BY squad_id
";
      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        int squad = Convert.ToInt32(rr["squad_id"]);
        int cnt = Convert.ToInt32(rr["cnt"]);
        if (squad > 0)
          map[squad] = Math.Max(1, cnt);
      }
      return map;
    }

    /// <summary>
    /// Drops non-positive and duplicate ids first, so the IN list is never empty when the query
    /// runs; the parameters use a $s prefix.
    /// </summary>
    private static Dictionary<int, string> LoadSquadNames(SqliteConnection con, List<int> squadIds)
    {
      var map = new Dictionary<int, string>();
      squadIds = squadIds.Where(x => x > 0).Distinct().ToList();
      if (squadIds.Count == 0) return map;

      var ph = string.Join(",", squadIds.Select((_, i) => $"$s{i}"));
      using var cmd = con.CreateCommand();
      cmd.CommandText = "SELECT id, name FROM squad WHERE id IN (" + ph + ")";
      for (int i = 0; i < squadIds.Count; i++) cmd.Parameters.AddWithValue($"$s{i}", squadIds[i]);

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        int id = Convert.ToInt32(rr["id"]);
        string name = rr["name"]?.ToString() ?? "";
        if (id > 0) map[id] = name;
      }
      return map;
    }

    /// <summary>
    /// Takes the first owningUserProfileId="digits" attribute, with or without a leading underscore
    /// and in any case; returns 0 when it is absent or does not fit in an int.
    /// </summary>
    private static int ExtractOwnerUpid(string xml)
    {
      if (string.IsNullOrEmpty(xml)) return 0;
      var m = System.Text.RegularExpressions.Regex.Match(
          xml,
          "\\b_?owningUserProfileId\\s*=\\s*\"(\\d+)\"",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (!m.Success) return 0;
      if (!int.TryParse(m.Groups[1].Value, out int v)) return 0;
      return v;
    }

    /// <summary>
    /// Tries owningSquadId first and then squadId, each accepted only when it is positive; the \b
    /// before _?squadId keeps the second pattern from matching inside owningSquadId.
    /// </summary>
    private static int ExtractOwningSquadId(string xml)
    {
      if (string.IsNullOrEmpty(xml)) return 0;

      var m = System.Text.RegularExpressions.Regex.Match(
          xml,
          "\\b_?owningSquadId\\s*=\\s*\"(\\d+)\"",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);

      if (m.Success && int.TryParse(m.Groups[1].Value, out int v) && v > 0)
        return v;

      m = System.Text.RegularExpressions.Regex.Match(
          xml,
          "\\b_?squadId\\s*=\\s*\"(\\d+)\"",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);

      if (m.Success && int.TryParse(m.Groups[1].Value, out v) && v > 0)
        return v;

      return 0;
    }

    /// <summary>
    /// Strips the prefixes and then tests substrings in order, and the first match wins; for
    /// example, "BPC_MountainBike" becomes "mountainbike" and is exempt even though it also
    /// contains "bike".
    /// </summary>
    private static string VehicleCategoryFromAsset(string? asset)
    {
      string a = (asset ?? "").Trim().ToLowerInvariant();
      a = a.Replace("vehicle:", "");

      a = a.TrimStart(':');

      // BP-Prefix normalisieren
      a = a.Replace("bpc_", "").Replace("bp_", "");

      if (a.Contains("mountainbike") || a.Contains("sup") || a.Contains("wheelbarrow") || a.Contains("smallraft") || a.Contains("barba"))
        return "exempt";

      if (a.Contains("kinglet") || a.Contains("duster") || a.Contains("mariner") || a.Contains("plane"))
        return "plane";

      if (a.Contains("boat") || a.Contains("raft") || a.Contains("dinghy"))
        return "boat";

      if (a.Contains("bike") || a.Contains("cruiser") || a.Contains("dirtbike"))
        return "bike";

      return "vehicle";
    }

    public bool TryGetBaseCenter(string groupKey, out double x, out double y)
    {
      x = y = 0;
      return false;
    }


    // ---------------------------
    // BASE HEALTH (from DB)
    // Detects bases that are below a given health threshold.
    // Uses base_element.element_health (0..1). Ignores item health for now.
    // ---------------------------
    public List<BaseHealthViolationRow> LoadBaseHealthViolations(double threshold01)
    {
      // threshold01 expected 0..1
      if (threshold01 < 0) threshold01 = 0;
      if (threshold01 > 1) threshold01 = 1;

      // Opened after the threshold is clamped, so the bound $thr value is always between 0 and 1.
      using var con = _db.OpenConnectionReadOnly();

      // We compute per base:
      // - element count
      // - avg element health (0..1)
      // Then join base + owner + squad for nice output.

      const string sql = @"
WITH base_health AS (
    SELECT
        be.base_id AS base_id,
        AVG(COALESCE(be.element_health, 1.0)) AS avg_health,
        COUNT(*) AS elements
    FROM base_element be
    WHERE be.base_id IS NOT NULL
      AND be.base_id > 0
      AND (
            be.asset IS NULL OR (
                LOWER(be.asset) NOT LIKE '%fire%'
                AND LOWER(be.asset) NOT LIKE '%shelter%'
            )
          )
    GROUP BY be.base_id
),
owner_squad AS (
    SELECT
        b.id AS base_id,
        b.owner_user_profile_id AS owner_upid,
        sm.squad_id AS squad_id,
        COALESCE(b.location_x, 0) AS base_x,
        COALESCE(b.location_y, 0) AS base_y
    FROM base b
    LEFT JOIN squad_member sm ON sm.user_profile_id = b.owner_user_profile_id
)
SELECT
    os.base_id,
    os.owner_upid,
    COALESCE(up.name,'') AS owner_name,
    COALESCE(os.squad_id,0) AS squad_id,
    COALESCE(sq.name,'') AS squad_name,
    bh.elements,
    bh.avg_health,
    os.base_x,
    os.base_y
FROM owner_squad os
JOIN base_health bh ON bh.base_id = os.base_id
LEFT JOIN user_profile up ON up.id = os.owner_upid
LEFT JOIN squad sq ON sq.id = os.squad_id
WHERE bh.avg_health < $thr
ORDER BY bh.avg_health ASC, bh.elements DESC
";

      using var cmd = con.CreateCommand();
      cmd.CommandText = sql;
      // Elements with NULL health count as 1.0, and fire and shelter assets are excluded; for
      // example, elements at 0.2, 0.5 and NULL average about 0.567, which is below a 0.6
      // threshold. The comparison is strict, so a threshold of 0 returns no bases.
      cmd.Parameters.AddWithValue("$thr", threshold01);

      var list = new List<BaseHealthViolationRow>();

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        // A NULL average falls back to 1.0; AvgPct rounds to even at the midpoint, so 0.125
        // becomes 12.
        double avg = SafeDouble(rr, "avg_health", 1.0);
        if (avg < 0) avg = 0;
        if (avg > 1) avg = 1;

        double bx = SafeDouble(rr, "base_x", 0);
        double by = SafeDouble(rr, "base_y", 0);

        // A null zone name from the lookup is stored as an empty string.
        string zone = _zones.GetZoneConfigNameForWorldPos(bx, by, 1) ?? "";

        list.Add(new BaseHealthViolationRow
        {
          BaseId = SafeInt(rr, "base_id", 0),
          OwnerUpid = SafeInt(rr, "owner_upid", 0),
          OwnerName = SafeStr(rr, "owner_name"),
          SquadId = SafeInt(rr, "squad_id", 0),
          SquadName = SafeStr(rr, "squad_name"),
          Elements = SafeInt(rr, "elements", 0),
          AvgHealth = Math.Clamp(avg, 0.0, 1.0),
          AvgPct = (int)Math.Round(Math.Clamp(avg, 0.0, 1.0) * 100.0),
          ZoneName = zone,
          BaseX = bx,
          BaseY = by
        });
      }

      return list;
    }

    // ---------------------------
    // BASE WITHOUT FLAGS (from DB)
    // Finds bases that have influence (base elements) but no BP_Base_Flag* element.
    // Ignores item health; uses base_element.element_health.
    // ---------------------------
    public List<BaseWithoutFlagViolationRow> LoadBasesWithoutFlagViolations(int limit = 300)
    {
      // The row limit is kept between 10 and 2000; for example, 0 becomes 10 and 5000 becomes
      // 2000.
      if (limit < 10) limit = 10;
      if (limit > 2000) limit = 2000;

      using var con = _db.OpenConnectionReadOnly();

      const string sql = @"
WITH base_agg AS (
    SELECT
        be.base_id AS base_id,
        COUNT(*) AS elements,
        MAX(be.owner_profile_id) AS owner_upid,
        AVG(COALESCE(be.element_health, 1.0)) AS avg_health,
        SUM(CASE WHEN be.asset LIKE '%BP_Base_Flag%' THEN 1 ELSE 0 END) AS flag_count
    FROM base_element be
    WHERE be.base_id IS NOT NULL
      AND be.base_id > 0
      AND (
            be.asset IS NULL OR (
                be.asset NOT LIKE '%Chest%'
                AND be.asset NOT LIKE '%Fire%'
                AND be.asset NOT LIKE '%Shelter%'
            )
          )
    GROUP BY be.base_id
)
SELECT
    ba.base_id,
    ba.elements,
    ba.owner_upid,
    ba.avg_health,
    COALESCE(b.location_x, 0) AS base_x,
    COALESCE(b.location_y, 0) AS base_y,
    COALESCE(up.name,'') AS owner_name,
    COALESCE(sm.squad_id,0) AS squad_id,
    COALESCE(sq.name,'') AS squad_name
FROM base_agg ba
LEFT JOIN base b ON b.id = ba.base_id
LEFT JOIN user_profile up ON up.id = ba.owner_upid
LEFT JOIN squad_member sm ON sm.user_profile_id = ba.owner_upid
LEFT JOIN squad sq ON sq.id = sm.squad_id
WHERE ba.flag_count = 0
ORDER BY ba.elements DESC
LIMIT $lim
";

      using var cmd = con.CreateCommand();
      cmd.CommandText = sql;
      // The owner is the largest owner_profile_id among the base's counted elements, not the base
      // table's owner; chest, fire and shelter assets are left out before counting, and only bases
      // with no flag element remain, largest first.
      cmd.Parameters.AddWithValue("$lim", limit);

      var list = new List<BaseWithoutFlagViolationRow>();

      using var rr = cmd.ExecuteReader();
      while (rr.Read())
      {
        // Same clamping and percentage rounding as in the base health check; a NULL average counts
        // as full health.
        double avg = SafeDouble(rr, "avg_health", 1.0);
        if (avg < 0) avg = 0;
        if (avg > 1) avg = 1;

        double bx = SafeDouble(rr, "base_x", 0);
        double by = SafeDouble(rr, "base_y", 0);

        list.Add(new BaseWithoutFlagViolationRow
        {
          BaseId = SafeInt(rr, "base_id", 0),
          Elements = SafeInt(rr, "elements", 0),
          OwnerUpid = SafeInt(rr, "owner_upid", 0),
          OwnerName = SafeStr(rr, "owner_name"),
          SquadId = SafeInt(rr, "squad_id", 0),
          SquadName = SafeStr(rr, "squad_name"),
          AvgHealth = Math.Clamp(avg, 0.0, 1.0),
          AvgPct = (int)Math.Round(Math.Clamp(avg, 0.0, 1.0) * 100.0),
          BaseX = bx,
          BaseY = by,
          ZoneName = _zones.GetZoneConfigNameForWorldPos(bx, by, 1) ?? ""
        });
      }

      return list;
    }

  }
}
