/*
 * Reads a player's data from a local SQLite game database, opened read-only, and searches cached
 * log files for lines that mention the player. A lookup first resolves a query to one user_profile
 * id: a SteamId-like digit string is tried, then the exact name, then a substring. LoadByUpid then
 * runs a fixed series of private loaders on one shared connection: bank wallet and cards, squad,
 * survival stats, vehicles, base containers, owned chests, last death and equipped items. Owners
 * of chests, vehicles and cards are often read with regular expressions from XML stored in
 * item_entity. Several loaders probe table and column names at run time so they work with schema
 * variants, and each public database method opens and disposes its own connection through
 * ConnString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dapper;
using ScumDBTool.Models;

namespace ScumDBTool.Services
{
    /// <summary>
    /// The class has no instance fields, only static compiled regexes, so one instance can serve
    /// any number of calls; nothing is cached between calls.
    /// </summary>
    public class PlayerInfoService
    {
        /// <summary>
        /// Matches a bracketed "yyyy-MM-dd HH:mm:ss" stamp at the very start of a line;
        /// TryParseTimestamp parses the captured group with culture-dependent DateTime.TryParse.
        /// </summary>
        private static readonly Regex RxTs1 =
        new Regex(@"^\[(?<ts>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2})\]", RegexOptions.Compiled);

        /// <summary>
        /// Matches a dotted date, a hyphen and a dotted time at line start; anything after the
        /// seconds, such as a ":millis" suffix, is left out of the captured group.
        /// </summary>
        private static readonly Regex RxTs2 =
            new Regex(@"^(?<ts>\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2})", RegexOptions.Compiled);

        /// <summary>
        /// Matches a day-first "dd.MM.yyyy HH:mm:ss" stamp at line start, parsed later with an
        /// exact invariant format.
        /// </summary>
        private static readonly Regex RxTs3 =
            new Regex(@"^(?<ts>\d{2}\.\d{2}\.\d{4}\s+\d{2}:\d{2}:\d{2})", RegexOptions.Compiled);

        /// <summary>
        /// Resolves free text to a single profile, then delegates to LoadByUpid; when no single
        /// profile is found it returns Reason "no_match" or "multiple" with up to 20 candidates
        /// instead of details.
        /// </summary>
        public PlayerDetailsResult LoadByName(string playerName, bool includeSquadAssets)
        {
            // A null query is treated as empty, and surrounding whitespace never takes part in
            // matching.
            var q = (playerName ?? "").Trim();
            if (q == "")
                return new PlayerDetailsResult { Query = q, Reason = "no_match" };

            // Only an all-digit string of 15 or more characters takes the user_id path; for
            // example a 17-digit string does, while "12345" goes straight to the name search.
            bool looksLikeSteamId =
                q.All(char.IsDigit) &&
                q.Length >= 15;

            // Disposed when the method returns; the LoadByUpid call below opens a second
            // connection while this one is still open, which works because both are read-only.
            using var con = new SqliteConnection(ConnString());
            con.Open();

            if (looksLikeSteamId)
            {
                // Newest profile ids come first and at most 20 rows are read, so the candidates
                // shown to the caller are the 20 most recent.
                var bySteam = con.Query<PlayerCandidate>(
                    @"
        SELECT id as Upid,
               user_id as SteamId,
               name as Name,
               fame_points as FamePoints,
               play_time as PlayTime
        FROM user_profile
        WHERE user_id = @sid
        ORDER BY id DESC
        LIMIT 20;", new { sid = q }).ToList();

                // Exactly one profile for this user_id goes straight to the details load, skipping
                // the name search.
                if (bySteam.Count == 1)
                    return LoadByUpid(bySteam[0].Upid, q, includeSquadAssets);

                // With zero hits the method falls through to the name search, so a long numeric
                // player name can still be found by name.
                if (bySteam.Count > 1)
                    return new PlayerDetailsResult { Query = q, Reason = "multiple", Candidates = bySteam };
            }

            // 1) exact name
            var cand = con.Query<PlayerCandidate>(@"
                SELECT id as Upid,
                       user_id as SteamId,
                       name as Name,
                       fame_points as FamePoints,
                       play_time as PlayTime
                FROM user_profile
                WHERE lower(name) = lower(@n)
                ORDER BY id DESC
                LIMIT 20;", new { n = q }).ToList();

            // 2) fallback LIKE
            if (cand.Count == 0)
            {
                // Wildcards in the query are escaped so they match literally; for example "a_b"
                // becomes the pattern "%a\_b%", which does not match "axb".
                var pat = "%" + EscapeLike(q) + "%";
                cand = con.Query<PlayerCandidate>(@"
                    SELECT id as Upid,
                           user_id as SteamId,
                           name as Name,
                           fame_points as FamePoints,
                           play_time as PlayTime
                    FROM user_profile
                    WHERE name LIKE @pat ESCAPE '\'
                    ORDER BY id DESC
                    LIMIT 20;", new { pat }).ToList();
            }

            // An empty candidate list is returned, not null, so callers can bind it directly.
            if (cand.Count == 0)
                return new PlayerDetailsResult { Query = q, Reason = "no_match", Candidates = new List<PlayerCandidate>() };

            // Several equally good matches are not ranked; the caller has to choose one and call
            // LoadByUpid.
            if (cand.Count > 1)
                return new PlayerDetailsResult { Query = q, Reason = "multiple", Candidates = cand };

            // Only reached with exactly one candidate, from either the exact-name or the LIKE
            // query.
            return LoadByUpid(cand[0].Upid, q, includeSquadAssets);
        }
        /// <summary>
        /// Backslashes are doubled first so that the backslashes added for % and _ afterwards are
        /// not doubled again; for example "50%_x" becomes "50\%\_x". Every query that uses the
        /// result must declare ESCAPE '\'.
        /// </summary>
        private static string EscapeLike(string s)
        {
            // escape for SQLite LIKE with ESCAPE '\'
            return s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        /// <summary>
        /// Builds the full details for one profile id; query is only echoed back in the result. All
        /// loaders share one connection and run in a fixed order, and the ownership scope of
        /// vehicles, containers and chests depends on includeSquadAssets.
        /// </summary>
        public PlayerDetailsResult LoadByUpid(int upid, string query, bool includeSquadAssets)
        {
            using var conn = new SqliteConnection(ConnString());
            conn.Open();

            // QuerySingleOrDefault yields null when the id has no row, which is handled just
            // below.
            var profile = conn.QuerySingleOrDefault<PlayerProfile>(@"
                SELECT id as Upid,
                       user_id as SteamId,
                       name as Name,
                       fame_points as FamePoints,
                       play_time as PlayTime
                FROM user_profile
                WHERE id = @id
                LIMIT 1;", new { id = upid });

            // An unknown id returns "no_match" with no Candidates list, unlike the name search
            // path.
            if (profile == null)
                return new PlayerDetailsResult { Query = query, Reason = "no_match" };

            // The wallet and gold totals are written onto the profile, while the account and card
            // lists go into the result separately.
            var (wallet, gold, accounts, cards) = LoadWallet(conn, upid);
            profile.Scummies = wallet;
            profile.Gold = gold;

            // With squad assets, ownerUpids holds every member of the player's squad, including
            // the player; otherwise it holds only this upid. Squad, survival, death and equipment
            // below always use the single upid.
            var ownerUpids = includeSquadAssets
                ? LoadSquadMemberUpids(conn, upid)
                : new List<int> { upid };

            var squad = LoadSquad(conn, upid);
            var survival = LoadSurvivalStats(conn, upid);
            var vehicles = LoadVehicles(conn, ownerUpids);
            var baseContainers = LoadContainers(conn, ownerUpids);
            // Chest rows are appended after base rows, so in the following GroupBy the
            // base-element entry is kept when both report the same container entity id. Chests
            // carry ElementId 0 and therefore sort after any positive element id.
            var chestContainers = LoadEntityChestsAsContainers(conn, ownerUpids);

            // Basis-Container und Truhen zusammenführen (doppelte Container-IDs nur einmal)
            var containers = baseContainers
                .Concat(chestContainers)
                .GroupBy(c => c.ContainerEntityId)
                .Select(g => g.First())
                .OrderByDescending(c => c.ElementId)
                .ThenBy(c => c.ContainerName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The value is returned exactly as stored in the prisoner table, or "" when it cannot
            // be determined.
            var lastDeath = LoadLastDeathIso(conn, upid);
            var equipped = LoadEquippedItems(conn, upid);

            // Reason "ok" is set only on this path, after every loader has finished without
            // throwing.
            return new PlayerDetailsResult
            {
                Query = query,
                Reason = "ok",
                Profile = profile,
                OwnerUpids = ownerUpids,
                Squad = squad,
                SurvivalStats = survival,
                LastDeathIso = lastDeath,
                EquippedItems = equipped,
                Vehicles = vehicles,
                Containers = containers,
                BankAccounts = accounts,
                BankCards = cards
            };
        }

        // Truhen als Entities (Besitzer steht im item_entity.xml)
        private List<ContainerInfo> LoadEntityChestsAsContainers(SqliteConnection con, List<int> ownerUpids)
        {
            // Null becomes an empty list; duplicates and ids of zero or less are removed before
            // they are used to build SQL.
            ownerUpids = ownerUpids?.Distinct().Where(x => x > 0).ToList() ?? new List<int>();
            // With no owners there would be no LIKE terms, and "AND ()" is not valid SQL, so the
            // method returns before building the query.
            if (ownerUpids.Count == 0) return new List<ContainerInfo>();

            // One LIKE term per owner is joined with OR; for owners 5 and 12 the filter is "ie.xml
            // LIKE @p0 OR ie.xml LIKE @p1", with @p0 bound to %owningUserProfileId="5"%. The
            // closing quote keeps 5 from matching 55, and the leading % also lets the
            // underscore-prefixed attribute match.
            var p = new DynamicParameters();
            var parts = new List<string>();
            for (int i = 0; i < ownerUpids.Count; i++)
            {
                p.Add($"p{i}", $"%owningUserProfileId=\"{ownerUpids[i]}\"%");
                parts.Add($"ie.xml LIKE @p{i}");
            }
            var ownerWhere = string.Join(" OR ", parts);

            // GLOB is case-sensitive, unlike LIKE, so the class must contain "Chest" with that
            // exact capitalisation. The owner filter is only a text pre-filter; the real owner is
            // parsed from the XML below.
            var rows = con.Query($@"
        SELECT
            e.id AS ChestEntityId,
            e.class AS Class,
            ie.xml AS Xml
        FROM entity e
        JOIN item_entity ie ON ie.entity_id = e.id
        WHERE
            (e.class GLOB '*Chest*' OR e.class GLOB '*Chest_C*')
            AND e.class IS NOT NULL AND e.class <> ''
            AND ({ownerWhere});
    ", p).ToList();

            // Returning early avoids an IN query with an empty id list.
            if (rows.Count == 0) return new List<ContainerInfo>();

            // Distinct chest ids let the contents of all chests be fetched in one IN query rather
            // than one query per chest.
            var chestIds = rows
                .Select(r => (long)((IDictionary<string, object>)r)["ChestEntityId"])
                .Distinct()
                .ToList();

            // Dapper expands the list into one parameter per id; child entities with an empty or
            // null class are skipped in SQL.
            var itemRows = con.Query(@"
        SELECT parent_entity_id as ContainerId, class as Class
        FROM entity
        WHERE parent_entity_id IN @ids
          AND class IS NOT NULL AND class <> '';
    ", new { ids = chestIds }).ToList();

            // Maps each chest id to the classes of its direct children, with one list entry per
            // child entity, so duplicates count as quantity.
            var itemMap = new Dictionary<long, List<string>>();
            foreach (var r in itemRows)
            {
                long cid = (long)r.ContainerId;
                string cls = (string)(r.Class ?? "");
                // Re-checked in C# because the SQL filter does not apply to values that are null
                // in the dynamic row.
                if (cls == "") continue;

                if (!itemMap.TryGetValue(cid, out var lst))
                {
                    lst = new List<string>();
                    itemMap[cid] = lst;
                }
                lst.Add(cls);
            }

            var list = new List<ContainerInfo>();
            foreach (var row in rows)
            {
                var d = (IDictionary<string, object>)row;

                // Converted rather than cast so any integral type returned for the column is
                // accepted.
                long chestId = Convert.ToInt64(d["ChestEntityId"], CultureInfo.InvariantCulture);
                string cls = d["Class"]?.ToString() ?? "";
                string xml = d["Xml"]?.ToString() ?? "";

                // The owner stored in ContainerInfo is the one parsed from the XML; a row whose
                // XML yields no positive id is dropped even though it passed the LIKE filter.
                int owner = PlayerInfoService.ParseOwnerUpid(xml);
                if (owner <= 0) continue;

                // When there is no nameable text, the chest gets the literal name "Chest".
                string name = PlayerInfoService.ParseNameableName(xml);
                if (string.IsNullOrWhiteSpace(name))
                    name = "Chest";

                // Classes are counted case-insensitively and sorted by name; for example ["Nail",
                // "nail", "Rope"] becomes ("Nail", 2) and ("Rope", 1), with the key spelled as in
                // its first occurrence.
                var items = (itemMap.TryGetValue(chestId, out var classes) ? classes : new List<string>())
                    .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new ContainerItem(g.Key, g.Count()))
                    .ToList();

                // ElementId 0 marks a chest with no base element; the entity class is used as the
                // asset and the chest id as the container entity id.
                list.Add(new ContainerInfo(0, cls, owner, (int)chestId, name, items));
            }

            return list;
        }

        /// <summary>
        /// Returns the upids of everyone in the player's squad, used as the owner scope for assets;
        /// a player with no squad gets a one-element list holding only their own upid.
        /// </summary>
        private List<int> LoadSquadMemberUpids(SqliteConnection conn, int upid)
        {
            var squadId = conn.QueryFirstOrDefault<int?>(@"
                SELECT squad_id FROM squad_member WHERE user_profile_id = @upid LIMIT 1;", new { upid });

            // int? lets a missing squad_member row come back as null instead of 0; both null and
            // non-positive ids mean no squad.
            if (squadId == null || squadId <= 0)
                return new List<int> { upid };

            var members = conn.Query<int>(@"
                SELECT user_profile_id FROM squad_member WHERE squad_id = @sid;", new { sid = squadId.Value }).ToList();

            // Guards against a squad with no member rows, so the list always contains at least the
            // player.
            if (members.Count == 0)
                members.Add(upid);

            // Duplicate rows and ids of zero or less are removed, so the list can be placed into
            // IN clauses directly.
            return members.Distinct().Where(x => x > 0).ToList();
        }

        /// <summary>
        /// Looks up the player's squad again by upid and returns null when the player has none, so
        /// the caller can tell "no squad" apart from an empty squad.
        /// </summary>
        private SquadInfo? LoadSquad(SqliteConnection conn, int upid)
        {
            var squadId = conn.QueryFirstOrDefault<int?>(@"
                SELECT squad_id FROM squad_member WHERE user_profile_id = @upid LIMIT 1;", new { upid });

            if (squadId == null || squadId <= 0)
                return null;

            // A squad row that is missing, or has a null name, becomes "" rather than null.
            var squadName = conn.QueryFirstOrDefault<string>(
                "SELECT name FROM squad WHERE id = @id LIMIT 1;", new { id = squadId.Value }) ?? "";

            // Members are sorted by rank descending, then fame descending; null rank, fame,
            // playtime or name become 0 or "" before the record is built.
            var members = conn.Query(@"
                SELECT u.id as UserProfileId,
                       u.name as Name,
                       sm.rank as Rank,
                       u.fame_points as Fame,
                       u.play_time as Playtime
                FROM squad_member sm
                JOIN user_profile u ON u.id = sm.user_profile_id
                WHERE sm.squad_id = @sid
                ORDER BY sm.rank DESC, u.fame_points DESC;", new { sid = squadId.Value })
                .Select(r => new SquadMember(
                    (int)r.UserProfileId,
                    (string)(r.Name ?? ""),
                    (int)(r.Rank ?? 0),
                    (int)(r.Fame ?? 0),
                    (int)(r.Playtime ?? 0)))
                .ToList();

            // The squad fame is the plain sum over members; for example members with 100 and 250
            // fame give 350.
            int fameSum = members.Sum(m => m.Fame);

            // The member count comes from the joined rows, so squad_member rows without a matching
            // user_profile are not counted.
            return new SquadInfo(squadId.Value, squadName, members.Count, fameSum, members);
        }

        /// <summary>
        /// Returns every survival_stats column as a name-to-value map, so the keys follow whatever
        /// columns the table has; null means the player has no row.
        /// </summary>
        private Dictionary<string, object>? LoadSurvivalStats(SqliteConnection conn, int upid)
        {
            var row = conn.QueryFirstOrDefault<dynamic>(@"
                SELECT * FROM survival_stats WHERE user_profile_id = @upid LIMIT 1;", new { upid });

            if (row == null)
                return null;

            // Null column values are replaced with 0, so a NULL text column also shows up as the
            // number 0.
            return ((IDictionary<string, object>)row).ToDictionary(k => k.Key, v => v.Value ?? 0);
        }

        /// <summary>
        /// Loads up to 5000 spawner rows by last access time for all players, then keeps only
        /// vehicles whose owner, parsed from the container XML, is in ownerUpids.
        /// </summary>
        private List<VehicleInfo> LoadVehicles(SqliteConnection conn, List<int> ownerUpids)
        {
            // The inner joins drop vehicles lacking a vehicle_entity or item_entity row, while the
            // LEFT JOIN on entity keeps vehicles that have no position.
            var rows = conn.Query(@"
                SELECT
                    vs.vehicle_asset_id as AssetId,
                    vs.vehicle_entity_id as VehicleEntityId,
                    vs.vehicle_last_access_time as LastAccess,
                    ie.xml as XmlBlob,
                    e.location_x as X,
                    e.location_y as Y,
                    e.location_z as Z
                FROM vehicle_spawner vs
                JOIN vehicle_entity ve ON vs.vehicle_entity_id = ve.entity_id
                JOIN item_entity ie ON ve.item_container_entity_id = ie.entity_id
                LEFT JOIN entity e ON e.id = vs.vehicle_entity_id
                ORDER BY vs.vehicle_last_access_time DESC
                LIMIT 5000;
            ").ToList();

            // A set gives constant-time owner checks for each of the up to 5000 rows.
            var ownerSet = new HashSet<int>(ownerUpids);
            // Names are loaded once for all requested owners rather than once per vehicle.
            var upidNames = LoadUserProfileNames(conn, ownerUpids);

            var list = new List<VehicleInfo>();
            foreach (var r in rows)
            {
                string assetId = r.AssetId ?? "";
                string vehicleEntityId = (r.VehicleEntityId ?? "").ToString();
                string xml = r.XmlBlob ?? "";

                int owner = ParseVehicleOwnerUpid(xml);
                // Vehicles with no parseable owner, or owned by someone outside the requested set,
                // are skipped.
                if (owner <= 0 || !ownerSet.Contains(owner)) continue;

                // The "Vehicle:BPC_" prefix is removed for display; for example "Vehicle:BPC_Foo"
                // shows as "Foo", and an id that is nothing but the prefix falls back to the full
                // id.
                string displayName = assetId.Replace("Vehicle:BPC_", "");
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = assetId;

                // A missing entity row leaves each coordinate null rather than 0, so "no position"
                // differs from the origin.
                double? x = r.X is null ? null : (double?)Convert.ToDouble(r.X);
                double? y = r.Y is null ? null : (double?)Convert.ToDouble(r.Y);
                double? z = r.Z is null ? null : (double?)Convert.ToDouble(r.Z);

                string lastAccess = FormatUnixTime((object)r.LastAccess);

                // When an owner has no profile name, the placeholder "UPID #n" is shown, the same
                // form LoadUserProfileNames uses for blank names.
                list.Add(new VehicleInfo(
                    displayName,
                    assetId,
                    vehicleEntityId,
                    owner,
                    upidNames.GetValueOrDefault(owner, $"UPID #{owner}"),
                    lastAccess,
                    x, y, z));
            }

            return list;
        }

        /// <summary>
        /// Maps profile ids to display names with one query; ids that have no row are simply absent
        /// from the map, and callers substitute a placeholder.
        /// </summary>
        private Dictionary<int, string> LoadUserProfileNames(SqliteConnection conn, List<int> ids)
        {
            // Empty input returns at once without a query.
            if (ids.Count == 0)
                return new Dictionary<int, string>();

            // The ids are integers joined into the SQL text, so only digits and minus signs reach
            // the statement; duplicates are removed first.
            var rows = conn.Query<(int Id, string Name)>(
                "SELECT id as Id, name as Name FROM user_profile WHERE id IN (" + string.Join(",", ids.Distinct()) + ");").ToList();

            var map = new Dictionary<int, string>();
            foreach (var (id, name) in rows)
                map[id] = string.IsNullOrWhiteSpace(name) ? $"UPID #{id}" : name;

            return map;
        }

        // -----------------------------
        // Helpers
        // -----------------------------
        internal static int ParseOwnerUpid(string xml)
        {
            // Returns 0 for blank XML or when no owner attribute is found; callers treat 0 and
            // below as "no owner".
            if (string.IsNullOrWhiteSpace(xml)) return 0;
            // Accepts owningUserProfileId with or without a leading underscore, in any case, with
            // optional spaces around "=" and a double-quoted value; for example
            // _owningUserProfileId = "42" yields 42.
            var m = Regex.Match(xml, @"\b_?owningUserProfileId\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Tried only when the first attribute is absent, so owningUserProfileId takes
            // precedence if both appear.
            m = Regex.Match(xml, @"\bownerUserProfileId\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return 0;
        }

        internal static string ParseNameableName(string xml)
        {
            // Blank XML gives "", which callers replace with a default name.
            if (string.IsNullOrWhiteSpace(xml)) return "";
            // Prefers a _name attribute in the same Component tag whose Name is
            // "NameableComponent"; the [^>]* parts keep the match inside one tag. For example
            // <Component Name="NameableComponent" _name=" Loot "> yields "Loot".
            var m = Regex.Match(
                xml,
                @"<Component[^>]*\bName\s*=\s*""NameableComponent""[^>]*\b_name\s*=\s*""([^""]+)""",
                RegexOptions.IgnoreCase
            );
            if (m.Success) return m.Groups[1].Value.Trim();

            // Fallback: the first _name attribute anywhere in the XML, whatever component it
            // belongs to.
            m = Regex.Match(xml, @"\b_name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            return "";
        }

        /// <summary>
        /// Same two owner attributes as ParseOwnerUpid, but the value may be in single or double
        /// quotes; the opening and closing quote characters are not required to match.
        /// </summary>
        internal static int ParseVehicleOwnerUpid(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return 0;
            var m = Regex.Match(xml, @"\b_?owningUserProfileId\s*=\s*[""'](\d+)[""']", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            m = Regex.Match(xml, @"\bownerUserProfileId\s*=\s*[""'](\d+)[""']", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// Formats Unix seconds as "dd.MM.yyyy HH:mm" in the machine's local time zone; null,
        /// non-numeric, zero and negative values all give "Unbekannt". For example 86400 is
        /// midnight at the start of 2 January 1970 UTC, shifted by the local offset.
        /// </summary>
        internal static string FormatUnixTime(object? ts)
        {
            if (ts == null) return "Unbekannt";
            if (long.TryParse(ts.ToString(), out var seconds) && seconds > 0)
                return DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().DateTime.ToString("dd.MM.yyyy HH:mm");
            return "Unbekannt";
        }

        /// <summary>
        /// Returns "" unless the XML mentions NameableComponent somewhere. Unlike
        /// ParseNameableName, these patterns allow no spaces around "=".
        /// </summary>
        internal static string ReadContainerName(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return "";
            if (!xml.Contains("NameableComponent", StringComparison.OrdinalIgnoreCase)) return "";

            // Requires at least one whitespace character before _name and no ">" between it and
            // NameableComponent, so the name is taken from the same tag.
            var m = Regex.Match(xml, @"NameableComponent[^>]*\s_name=""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            // Fallback inside XML that does mention NameableComponent: the first _name attribute
            // anywhere, even in another component.
            m = Regex.Match(xml, @"_name=""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            return "";
        }

        /// <summary>
        /// Applies the same two double-quoted attribute patterns as ParseOwnerUpid;
        /// LoadPlayerChests uses it to filter and label chests.
        /// </summary>
        internal static int ParseChestOwnerUpid(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return 0;
            var m = Regex.Match(xml, @"\b_?owningUserProfileId\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            m = Regex.Match(xml, @"\bownerUserProfileId\s*=\s*""(\d+)""", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// Uses the same patterns as ParseNameableName; LoadPlayerChests uses it for the chest
        /// display name.
        /// </summary>
        internal static string ParseChestName(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return "";
            var m = Regex.Match(
                xml,
                @"<Component[^>]*\bName\s*=\s*""NameableComponent""[^>]*\b_name\s*=\s*""([^""]+)""",
                RegexOptions.IgnoreCase
            );
            if (m.Success) return m.Groups[1].Value.Trim();

            m = Regex.Match(xml, @"\b_name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            return "";
        }

        internal static double ToDoubleOrZero(object? v)
        {
            // Null becomes 0; other values are converted with the invariant culture, so a string
            // "1.5" reads as 1.5 on any machine.
            return v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0d;
        }

        internal static long ToInt64OrZero(object? v)
        {
            // Null becomes 0; otherwise the value is converted with the invariant culture.
            return v != null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L;
        }

        /// <summary>
        /// Loads id, class and optional owning entity id for a batch of entities, keyed by id,
        /// using whatever names the entity table's columns actually have.
        /// </summary>
        private static Dictionary<long, EntityMini> LoadEntitiesMini(SqliteConnection conn, IEnumerable<long> ids)
        {
            // Ids of zero or less and duplicates are removed; an empty result skips both the
            // schema probe and the query.
            var list = ids.Distinct().Where(x => x > 0).ToList();
            if (list.Count == 0)
                return new Dictionary<long, EntityMini>();

            // Spalten robust ermitteln
            var cols = GetTableColumns(conn, "entity");
            // PickCol returns the column's real spelling; when no candidate exists the plain name
            // is used anyway.
            var idCol = PickCol(cols, "id", "entity_id") ?? "id";
            var clsCol = PickCol(cols, "class") ?? "class";

            // owner-id col optional
            var ownerCol = PickCol(cols, "owning_entity_id", "owningEntityId");

            string sql = ownerCol == null
                ? $"SELECT {idCol} as Id, {clsCol} as Class, NULL as OwningEntityId FROM entity WHERE {idCol} IN @ids;"
                : $"SELECT {idCol} as Id, {clsCol} as Class, {ownerCol} as OwningEntityId FROM entity WHERE {idCol} IN @ids;";

            // Dapper maps the Id, Class and OwningEntityId aliases onto EntityMini's init-only
            // properties.
            var rows = conn.Query<EntityMini>(sql, new { ids = list }).ToList();
            return rows.ToDictionary(x => x.Id, x => x);
        }

        // Nutzt prisoner_entity + prisoner, sonst item_entity.xml
        private int TryResolveUpidFromPrisonerEntity(SqliteConnection conn, long prisonerEntityId)
        {
            // 1) prisoner_entity + prisoner
            if (TableExists(conn, "prisoner_entity") && TableExists(conn, "prisoner"))
            {
                // Both tables are probed so the join can use whichever column spellings exist; if
                // any of the four columns is missing, this route is skipped.
                var peCols = GetTableColumns(conn, "prisoner_entity");
                var pCols = GetTableColumns(conn, "prisoner");

                var peEntityCol = PickCol(peCols, "entity_id", "entityId");
                var pePrisonerCol = PickCol(peCols, "prisoner_id");
                var pIdCol = PickCol(pCols, "id");
                var pUpidCol = PickCol(pCols, "user_profile_id", "userprofile_id");

                if (peEntityCol != null && pePrisonerCol != null && pIdCol != null && pUpidCol != null)
                {
                    var sql = $@"
                SELECT p.{pUpidCol}
                FROM prisoner_entity pe
                JOIN prisoner p ON p.{pIdCol} = pe.{pePrisonerCol}
                WHERE pe.{peEntityCol} = @eid
                ORDER BY p.{pIdCol} DESC
                LIMIT 1;";
                    // When several prisoner rows link to the entity, the highest prisoner id wins;
                    // a null or non-positive upid falls through to the XML route.
                    var v = conn.QueryFirstOrDefault<int?>(sql, new { eid = prisonerEntityId });
                    if (v.HasValue && v.Value > 0) return v.Value;
                }
            }

            // 2) item_entity xml: owningUserProfileId
            if (TableExists(conn, "item_entity"))
            {
                // Second route: the owner attribute in the entity's own item XML, tried when the
                // join found nothing or could not be built.
                var xml = conn.QueryFirstOrDefault<string>(@"
            SELECT xml FROM item_entity WHERE entity_id = @id LIMIT 1;", new { id = prisonerEntityId }) ?? "";

                if (!string.IsNullOrWhiteSpace(xml))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(xml, @"\b_?owningUserProfileId\s*=\s*""(\d+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // TryParse is used, so a digit string too large for int fails quietly and the
                    // next pattern is tried.
                    if (m.Success && int.TryParse(m.Groups[1].Value, out var upid)) return upid;

                    m = System.Text.RegularExpressions.Regex.Match(xml, @"\bownerUserProfileId\s*=\s*""(\d+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success && int.TryParse(m.Groups[1].Value, out upid)) return upid;
                }
            }

            // 0 means the owner could not be resolved by either route.
            return 0;
        }

        /// <summary>
        /// Fills HolderClass, HolderOwnerUpid and HolderOwnerName on each card by following
        /// owning_entity_id links upward from the card entity until a BP_Prisoner_ES entity or the
        /// end of the chain is reached, then resolving that prisoner's profile.
        /// </summary>
        private List<BankCardInfo> ResolveCardHolders(SqliteConnection conn, List<BankCardInfo> cards)
        {
            // The early returns hand back the input list unchanged, so holder fields keep the
            // values the cards already had.
            if (cards.Count == 0) return cards;
            if (!TableExists(conn, "entity")) return cards;

            var ids = cards
                .Select(c => c.CardEntityId ?? 0)
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0) return cards;

            // Cache
            var cache = new Dictionary<long, EntityMini>();
            // Holds names per upid so several cards held by the same prisoner cost one name query.
            var ownerNameCache = new Dictionary<int, string>();

            // Preload (1 Query)
            foreach (var kv in LoadEntitiesMini(conn, ids))
                cache[kv.Key] = kv.Value;

            // Returns the entity for an id from the cache, loading and caching it on a miss; null
            // means the id is not positive or has no entity row.
            EntityMini? Next(long id)
            {
                if (id <= 0) return null;
                if (cache.TryGetValue(id, out var v)) return v;

                // fallback (falls Parent außerhalb IDs-Liste liegt)
                var loaded = LoadEntitiesMini(conn, new[] { id });
                if (loaded.TryGetValue(id, out var e))
                {
                    cache[id] = e;
                    return e;
                }
                return null;
            }

            // A missing profile row or a null name gives "UPID #n"; the result is cached per upid,
            // including the placeholder.
            string OwnerName(int upid)
            {
                if (upid <= 0) return "";
                if (ownerNameCache.TryGetValue(upid, out var n)) return n;

                var nm = conn.QueryFirstOrDefault<string?>(
                    "SELECT name FROM user_profile WHERE id=@id LIMIT 1;", new { id = upid })
                    ?? $"UPID #{upid}";

                ownerNameCache[upid] = nm;
                return nm;
            }

            var enriched = new List<BankCardInfo>(cards.Count);

            foreach (var c in cards)
            {
                var rootId = c.CardEntityId ?? 0L;
                // A card without an entity id gets all three holder fields cleared.
                if (rootId <= 0)
                {
                    enriched.Add(c with { HolderClass = null, HolderOwnerUpid = null, HolderOwnerName = null });
                    continue;
                }

                // cur moves up the ownership chain, and holderClass keeps the class of the last
                // entity reached.
                long cur = rootId;
                string holderClass = "";
                int depth = 0;

                // Caps the walk at 50 steps so a cycle in the owner links cannot loop forever. For
                // example card, backpack, prisoner ends after three steps with cur on the
                // prisoner.
                while (depth++ < 50)
                {
                    var e = Next(cur);
                    // A missing entity ends the walk; holderClass keeps the last class found, or
                    // "" if even the card entity is missing.
                    if (e == null) break;

                    holderClass = e.Class ?? "";

                    // Prisoner-Root gefunden -> Stop + Nameable-Parent ist Target
                    if (string.Equals(holderClass, "BP_Prisoner_ES", StringComparison.OrdinalIgnoreCase))
                        break;

                    // owning_entity_id verwenden
                    if (e.OwningEntityId == null || e.OwningEntityId <= 0) break;

                    // Steps to the owning entity; the loop ends when the owner is null or not
                    // positive.
                    cur = e.OwningEntityId.Value;
                }

                int ownerUpid = 0;
                string ownerName = "";
                // An owner is looked up only when the walk stopped on a prisoner entity; a chain
                // that ends on any other class leaves the owner empty.
                if (string.Equals(holderClass, "BP_Prisoner_ES", StringComparison.OrdinalIgnoreCase))
                {
                    ownerUpid = TryResolveUpidFromPrisonerEntity(conn, cur);
                    if (ownerUpid > 0)
                        ownerName = OwnerName(ownerUpid);
                }

                // The with expression copies the record and replaces only the holder fields,
                // turning blank values into null.
                enriched.Add(c with
                {
                    HolderClass = string.IsNullOrWhiteSpace(holderClass) ? null : holderClass,
                    HolderOwnerUpid = ownerUpid > 0 ? ownerUpid : null,
                    HolderOwnerName = !string.IsNullOrWhiteSpace(ownerName) ? ownerName : null
                });
            }

            return enriched;
        }

        /// <summary>
        /// Lists base-building elements owned by any of ownerUpids whose asset name matches a
        /// container pattern, with a count of each child class held in the linked item entity.
        /// </summary>
        private List<ContainerInfo> LoadContainers(SqliteConnection conn, List<int> ownerUpids)
        {
            // Asset-Filter für Container
            var filters = new[]
            {
        "%wardrobe%", "%Cabinet_Large%", "%Kitchen_Element%", "%BP_Chest_%", "%storage%", "%shed%", "%chest%"
    };

            // Builds one LIKE term per pattern joined by OR, for example "lower(be.asset) LIKE @f0
            // OR lower(be.asset) LIKE @f1 ...", so an asset matching any single pattern qualifies.
            var whereAsset = string.Join(" OR ", filters.Select((_, i) => $"lower(be.asset) LIKE @f{i}"));

            var p = new DynamicParameters();
            // Dapper expands the list for "IN @ownerUpids"; each pattern is bound as a parameter
            // rather than written into the SQL.
            p.Add("ownerUpids", ownerUpids);
            for (int i = 0; i < filters.Length; i++)
                p.Add($"f{i}", filters[i]);

            // The inner join on base_element_item drops elements that have no linked item entity,
            // while the LEFT JOIN on item_entity keeps containers that have no XML, which are then
            // named "Container".
            var sql = $@"
                SELECT
                    be.element_id as ElementId,
                    be.asset as Asset,
                    be.owner_profile_id as OwnerUpid,
                    bei.item_entity_id as ContainerEntityId,
                    ie.xml as ContainerXml
                FROM base_element be
                JOIN base_element_item bei ON bei.element_id = be.element_id
                LEFT JOIN item_entity ie ON ie.entity_id = bei.item_entity_id
                WHERE be.owner_profile_id IN @ownerUpids
                AND ({whereAsset})
                ORDER BY be.element_id DESC;
            ";

            var rows = conn.Query(sql, p).ToList();
            // Returning early avoids an IN query with an empty id list.
            if (rows.Count == 0) return new List<ContainerInfo>();

            // Only positive, distinct container ids go into the contents query.
            var containerIds = rows.Select(c => (int)c.ContainerEntityId)
                                   .Distinct()
                                   .Where(x => x > 0)
                                   .ToList();

            // entity.class der Items je Container
            var itemRows = conn.Query(@"
                SELECT parent_entity_id as ContainerId, class as Class
                FROM entity
                WHERE parent_entity_id IN @ids
                  AND class IS NOT NULL AND class <> '';
            ", new { ids = containerIds }).ToList();

            // Maps each container entity id to the classes of its direct children, with duplicates
            // kept so they can be counted.
            var itemMap = new Dictionary<int, List<string>>();
            foreach (var r in itemRows)
            {
                int cid = (int)r.ContainerId;
                string cls = (string)(r.Class ?? "");
                // Re-checked in C# because the SQL filter does not apply to values that are null
                // in the dynamic row.
                if (cls == "") continue;

                if (!itemMap.TryGetValue(cid, out var lst))
                {
                    lst = new List<string>();
                    itemMap[cid] = lst;
                }
                lst.Add(cls);
            }

            var list = new List<ContainerInfo>();
            foreach (var r in rows)
            {
                int baseId = (int)r.ElementId;
                string asset = (string)r.Asset ?? "";
                int ownerUpid = (int)r.OwnerUpid;
                int cid = (int)r.ContainerEntityId;

                var xml = (string)(r.ContainerXml ?? "");
                // The name comes from the container's NameableComponent; when none is found the
                // literal "Container" is used.
                string name = PlayerInfoService.ReadContainerName(xml);
                if (string.IsNullOrWhiteSpace(name))
                    name = "Container";

                // A container without child rows gets an empty item list rather than null.
                itemMap.TryGetValue(cid, out var classes);
                classes ??= new List<string>();

                // Counts are grouped case-insensitively and sorted by class, as in
                // LoadEntityChestsAsContainers.
                var items = classes
                    .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new ContainerItem(g.Key, g.Count()))
                    .ToList();

                // The asset string and the base element's owner are stored as read, with no
                // parsing of XML for ownership.
                list.Add(new ContainerInfo(baseId, asset, ownerUpid, cid, name, items));
            }

            return list;
        }
        /// <summary>
        /// Counts sqlite_master rows of type 'table', so views do not count; the name comparison
        /// uses SQLite's default case-sensitive text equality.
        /// </summary>
        private static bool TableExists(SqliteConnection conn, string table)
        {
            var cnt = conn.QueryFirstOrDefault<int>(@"
        SELECT COUNT(1)
        FROM sqlite_master
        WHERE type='table' AND name=@t;", new { t = table });
            return cnt > 0;
        }

        private static bool ColumnExists(SqliteConnection conn, string table, string col)
        {
            foreach (var r in conn.Query($"PRAGMA table_info({table});"))
            {
                var d = (IDictionary<string, object>)r;
                var name = (string)d["name"];
                if (string.Equals(name, col, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the largest time_of_death text stored for the player's prisoner rows, or "" when
        /// the table, either column or any value is missing.
        /// </summary>
        private static string LoadLastDeathIso(SqliteConnection conn, int upid)
        {
            if (upid <= 0) return "";
            if (!TableExists(conn, "prisoner")) return "";

            // Spalten-Varianten absichern
            var upCol = ColumnExists(conn, "prisoner", "user_profile_id") ? "user_profile_id"
                      : ColumnExists(conn, "prisoner", "userprofile_id") ? "userprofile_id"
                      : null;

            var todCol = ColumnExists(conn, "prisoner", "time_of_death") ? "time_of_death"
                       : ColumnExists(conn, "prisoner", "timeOfDeath") ? "timeOfDeath"
                       : null;

            if (upCol == null || todCol == null) return "";

            var sql = $@"
        SELECT MAX({todCol}) AS last_death
        FROM prisoner
        WHERE {upCol} = @upid
          AND {todCol} IS NOT NULL
          AND {todCol} <> '';";

            // MAX over no rows returns one NULL row, which ?? turns into "".
            return conn.QueryFirstOrDefault<string>(sql, new { upid }) ?? "";
        }
        /// <summary>
        /// Counts the classes of entities attached to the player's latest prisoner row; every
        /// missing table, column or row gives an empty list rather than an error.
        /// </summary>
        private static List<ContainerItem> LoadEquippedItems(SqliteConnection conn, int upid)
        {
            if (upid <= 0) return new List<ContainerItem>();

            if (!TableExists(conn, "prisoner") ||
                !TableExists(conn, "prisoner_entity") ||
                !TableExists(conn, "entity"))
                return new List<ContainerItem>();

            // prisoner filter: user_profile_id ist hier i.d.R. der robustere Key
            var prisonerUpidCol = ColumnExists(conn, "prisoner", "user_profile_id") ? "user_profile_id"
                                : ColumnExists(conn, "prisoner", "userprofile_id") ? "userprofile_id"
                                : null;

            if (prisonerUpidCol == null)
                return new List<ContainerItem>();

            // Prisoner-ID ermitteln (höchste ID = aktueller Charakter)
            var prisonerId = conn.QueryFirstOrDefault<long>($@"
        SELECT id
        FROM prisoner
        WHERE {prisonerUpidCol} = @upid
        ORDER BY id DESC
        LIMIT 1;", new { upid });

            if (prisonerId <= 0)
                return new List<ContainerItem>();

            // Both prisoner_entity columns are needed to link the prisoner to its entity.
            var peEntityCol = ColumnExists(conn, "prisoner_entity", "entity_id") ? "entity_id"
                            : ColumnExists(conn, "prisoner_entity", "entityId") ? "entityId"
                            : null;

            var pePrisonerCol = ColumnExists(conn, "prisoner_entity", "prisoner_id") ? "prisoner_id" : null;

            if (peEntityCol == null || pePrisonerCol == null)
                return new List<ContainerItem>();

            var pClassCol = ColumnExists(conn, "entity", "class") ? "class" : null;
            if (pClassCol == null)
                return new List<ContainerItem>();

            // Mapping: prisoner_entity.entity_id -> entity (entity.owning_entity_id = entity_id ODER entity.id = entity_id)
            var entOwnerCol = ColumnExists(conn, "entity", "owning_entity_id") ? "owning_entity_id"
                            : ColumnExists(conn, "entity", "owningEntityId") ? "owningEntityId"
                            : null;

            // entity_id is preferred over id when the entity table has both columns.
            var entIdCol = ColumnExists(conn, "entity", "entity_id") ? "entity_id"
                         : ColumnExists(conn, "entity", "id") ? "id"
                         : null;

            var classes = new List<string>();

            // 1) ForeignKey Variante: entity.owning_entity_id → prisoner_entity.entity_id
            if (entOwnerCol != null)
            {
                // Selects entities whose owner is one of the prisoner's entities, which gives the
                // items attached to the character.
                var sql1 = $@"
            SELECT e.{pClassCol} AS cls
            FROM prisoner_entity pe
            JOIN entity e ON e.{entOwnerCol} = pe.{peEntityCol}
            WHERE pe.{pePrisonerCol} = @pid
              AND e.{pClassCol} IS NOT NULL
              AND e.{pClassCol} <> '';";

                classes = conn.Query<string>(sql1, new { pid = prisonerId })
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .ToList();
            }

            // 2) Fallback-Variante: prisoner_entity.entity_id == entity.entity_id (oder entity.id)
            if (classes.Count == 0 && entIdCol != null)
            {
                var sql2 = $@"
            SELECT e.{pClassCol} AS cls
            FROM prisoner_entity pe
            JOIN entity e ON e.{entIdCol} = pe.{peEntityCol}
            WHERE pe.{pePrisonerCol} = @pid
              AND e.{pClassCol} IS NOT NULL
              AND e.{pClassCol} <> '';";

                classes = conn.Query<string>(sql2, new { pid = prisonerId })
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .ToList();
            }

            // Both routes empty means no equipment is shown.
            if (classes.Count == 0) return new List<ContainerItem>();

            // Items are counted case-insensitively and sorted by class, in the same ContainerItem
            // shape the containers use.
            return classes
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ContainerItem(g.Key, g.Count()))
                .ToList();
        }

        /// <summary>
        /// Throws FileNotFoundException before any connection is opened when the local copy is
        /// missing. Read-only mode prevents writes, and with pooling off a disposed connection
        /// releases the file.
        /// </summary>
        private string ConnString()
        {
            var dbPath = AppPaths.LocalDbPath;
            if (!File.Exists(dbPath))
                throw new FileNotFoundException("Lokale SCUM.db nicht gefunden. Bitte zuerst \"DB laden\" ausführen.");
            return $"Data Source={dbPath};Mode=ReadOnly;Pooling=False;";
        }

        // -------- util schema ------
        private static List<string> GetTableColumns(SqliteConnection con, string table)
        {
            var cols = new List<string>();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info('{table}')";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
            return cols;
        }

        /// <summary>
        /// Candidate order wins over column order, and the column's own spelling is returned; for
        /// example with columns ["Id", "Class"], candidates ("id", "entity_id") give "Id".
        /// </summary>
        private static string? PickCol(List<string> cols, params string[] candidates)
        {
            foreach (var c in candidates)
                if (cols.Any(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)))
                    return cols.First(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase));
            return null;
        }
        /// <summary>
        /// Lists chests owned by the given upids with world coordinates and owner names, using the
        /// same XML owner pre-filter and GLOB class filter as LoadEntityChestsAsContainers.
        /// </summary>
        public List<ChestLocation> LoadPlayerChests(List<int> ownerUpids)
        {
            // Null becomes empty and non-positive or duplicate ids are removed; with no owners an
            // empty list is returned without opening the database.
            ownerUpids = (ownerUpids ?? new()).Where(x => x > 0).Distinct().ToList();
            if (ownerUpids.Count == 0) return new();

            using var conn = new SqliteConnection(ConnString());
            conn.Open();

            // OwningUserProfileId in item_entity.xml (unterstützt "_owningUserProfileId" und "owningUserProfileId")
            var p = new DynamicParameters();
            // Builds one LIKE term per owner; the quoted value keeps id 5 from matching 55.
            var parts = new List<string>();
            for (int i = 0; i < ownerUpids.Count; i++)
            {
                p.Add($"p{i}", $"%owningUserProfileId=\"{ownerUpids[i]}\"%");
                parts.Add($"ie.xml LIKE @p{i}");
            }
            var ownerWhere = string.Join(" OR ", parts);

            // CAST to REAL makes the coordinates numeric even when they are stored as text.
            var sql = $@"
SELECT
    e.id                AS ChestEntityId,
    e.class             AS Class,
    CAST(e.location_x AS REAL) AS X,
    CAST(e.location_y AS REAL) AS Y,
    CAST(e.location_z AS REAL) AS Z,
    e.parent_entity_id  AS ParentEntityId,
    ie.xml              AS Xml
FROM entity e
JOIN item_entity ie ON ie.entity_id = e.id
WHERE
    (e.class GLOB '*Chest*' OR e.class GLOB '*Chest_C*')
    AND e.class IS NOT NULL AND e.class <> ''
    AND ({ownerWhere});
";

            var raw = conn.Query(sql, p).ToList();
            // The set is used to reject rows whose XML owner, parsed exactly, is not requested,
            // since the LIKE pre-filter only matches text.
            var ownerSet = new HashSet<int>(ownerUpids);

            // UPID Namen holen
            var upidSet = new HashSet<int>();
            // A first pass collects the real owners so their names can be fetched with one query
            // before the result rows are built.
            foreach (var row in raw)
            {
                var d = (IDictionary<string, object>)row;
                var xml = d.TryGetValue("Xml", out var x) ? x?.ToString() ?? "" : "";
                int owner = PlayerInfoService.ParseChestOwnerUpid(xml);
                if (owner > 0 && ownerSet.Contains(owner)) upidSet.Add(owner);
            }

            // Names are loaded only for owners that actually own a matching chest.
            var upidNames = LoadUserProfileNames(conn, upidSet.ToList());

            var result = new List<ChestLocation>();
            foreach (var row in raw)
            {
                var d = (IDictionary<string, object>)row;

                var xml = d.TryGetValue("Xml", out var x) ? x?.ToString() ?? "" : "";
                int owner = PlayerInfoService.ParseChestOwnerUpid(xml);
                // The XML is parsed again per row, since the first pass kept only the owner set.
                if (owner <= 0 || !ownerSet.Contains(owner)) continue;

                // Null coordinates become 0, so a chest with no location also counts as being at
                // the origin.
                double x0 = ToDoubleOrZero(d["X"]);
                double y0 = ToDoubleOrZero(d["Y"]);
                double z0 = ToDoubleOrZero(d["Z"]);
                // Chests within 0.0001 of the origin on all three axes are skipped.
                if (Math.Abs(x0) < 0.0001 && Math.Abs(y0) < 0.0001 && Math.Abs(z0) < 0.0001)
                    continue;

                var cls = d["Class"]?.ToString() ?? "";
                // Falls back to "Chest" when no _name is found in the XML.
                var displayName = PlayerInfoService.ParseChestName(xml);
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = "Chest";

                // BaseId 0 marks a chest with no base element; the parsed owner fills both the
                // owner and element-owner fields.
                result.Add(new ChestLocation
                {
                    BaseId = 0,
                    ChestId = PlayerInfoService.ToInt64OrZero(d["ChestEntityId"]),
                    Asset = cls,

                    X = x0,
                    Y = y0,
                    Z = z0,

                    OwnerUpid = owner,
                    OwnerName = upidNames.GetValueOrDefault(owner, $"UPID #{owner}"),
                    ElementOwnerUpid = owner,
                    ElementOwnerName = upidNames.GetValueOrDefault(owner, $"UPID #{owner}"),

                    ChestName = displayName
                });
            }

            return result;
        }
        /// <summary>
        /// Searches cached *.log files for lines containing the SteamId or the player name as a
        /// whole word, newest files first, and returns at most min(limit, 5000) entries ordered
        /// newest first.
        /// </summary>
        public List<PlayerLogEntry> LoadPlayerLogs(string? playerName, string? steamId, int limit = 5000)
        {
            // The search reads only the top-level Logs folder; a missing folder returns an empty
            // list.
            var logDir = Path.Combine(AppPaths.CacheDir, "Logs");
            if (!Directory.Exists(logDir)) return new();

            string name = (playerName ?? "").Trim();
            string sid = (steamId ?? "").Trim();

            // The name is escaped and wrapped in word boundaries, so "Bob" matches "Bob:" but not
            // "Bobby". With neither a name nor a SteamId, no line matches and the result is empty.
            Regex? nameRegex = null;
            if (!string.IsNullOrWhiteSpace(name))
                nameRegex = new Regex(@"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // page size
            int take = Math.Min(limit, 5000);

            // We scan newest-first (by file time, whatever the channel) and stop when we have enough.
            var files = Directory.EnumerateFiles(logDir, "*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();

            // Capacity is set to the cap because the loop stops as soon as that many entries are
            // collected.
            var outp = new List<PlayerLogEntry>(take);
            bool done = false;

            // Files are visited by last write time, newest first, whatever their channel; reaching
            // the cap stops the scan, so older files may never be read.
            foreach (var file in files)
            {
                // The channel is the file name up to its first underscore.
                var channel = GuessChannelFromFile(file);

                IEnumerable<string> lines;
                try
                {
                    // Encoding.Unicode reads the files as UTF-16 little-endian; a file that throws
                    // while opening is skipped.
                    lines = File.ReadLines(file, Encoding.Unicode);
                }
                catch
                {
                    continue;
                }

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // A line matches when it contains the SteamId as a case-insensitive substring
                    // or contains the name as a whole word.
                    bool match =
                        (!string.IsNullOrWhiteSpace(sid) && line.Contains(sid, StringComparison.OrdinalIgnoreCase)) ||
                        (nameRegex != null && nameRegex.IsMatch(line));

                    if (!match) continue;

                    // Lines with no recognised leading timestamp take the file's last write time
                    // in local time, so they sort together with that file.
                    if (!TryParseTimestamp(line, out var ts))
                        ts = File.GetLastWriteTime(file);

                    outp.Add(new PlayerLogEntry
                    {
                        Timestamp = ts,
                        Channel = channel,
                        Message = line.Trim(),
                        SourceFile = Path.GetFileName(file)
                    });

                    // Once the cap is reached the current file is abandoned mid-way and the outer
                    // loop is stopped through done.
                    if (outp.Count >= take)
                    {
                        done = true;
                        break;
                    }
                }

                // The collected entries are then sorted by timestamp descending, ties broken by
                // file name, since the scan order follows files rather than line times.
                if (done) break;
            }

            // final ordering newest->oldest
            return outp
                .OrderByDescending(x => x.Timestamp)
                .ThenBy(x => x.SourceFile)
                .ToList();
        }
        /// <summary>
        /// Tries the three leading timestamp formats in order and returns false, with ts left as
        /// default, when none parses.
        /// </summary>
        private static bool TryParseTimestamp(string line, out DateTime ts)
        {
            // Set first because an out parameter must be assigned on every path.
            ts = default;

            // [2026-02-25 11:01:50]
            var m = RxTs1.Match(line);
            // DateTime.TryParse uses the current culture here, unlike the two exact invariant
            // parses below.
            if (m.Success && DateTime.TryParse(m.Groups["ts"].Value, out ts))
                return true;

            // 2026.02.25-10.18.03:918 (Admin.log etc.)
            m = RxTs2.Match(line);
            if (m.Success)
            {
                // The exact format requires two-digit fields separated as in RxTs2, for example
                // "yyyy.MM.dd-HH.mm.ss".
                if (DateTime.TryParseExact(m.Groups["ts"].Value, "yyyy.MM.dd-HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ts))
                    return true;
            }

            // 25.02.2026 10:18:03 (economy/trap style)
            m = RxTs3.Match(line);
            // Day comes before month, so this is parsed with an exact format rather than
            // culture-dependent TryParse.
            if (m.Success && DateTime.TryParseExact(m.Groups["ts"].Value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ts))
                return true;

            return false;
        }
        /// <summary>
        /// Liefert bis zu limit eindeutige Namen aus user_profile, die q enthalten (Präfix-Treffer zuerst, case-insensitive).
        /// </summary>
        public List<string> SuggestNames(string q, int limit = 20)
        {
            // Queries shorter than two characters return no suggestions, which avoids scanning for
            // one-letter prefixes.
            q = (q ?? "").Trim();
            if (q.Length < 2) return new();

            using var conn = new SqliteConnection(ConnString());
            conn.Open();

            // The query is lowercased in .NET to match the lower(name) applied in SQL.
            var qn = q.ToLowerInvariant(); // SQLite lower()

            // Prefix matches are fetched first with the caller's limit; "%" is appended after
            // escaping so it stays a wildcard.
            var prefix = conn.Query<string>(@"
        SELECT DISTINCT name
        FROM user_profile
        WHERE name IS NOT NULL AND name <> ''
          AND lower(name) LIKE @pat ESCAPE '\'
        ORDER BY name
        LIMIT @limit;", new { pat = EscapeLike(qn) + "%", limit }).ToList();

            // When prefix matches alone fill the limit, the substring query is skipped.
            if (prefix.Count >= limit)
                return prefix;

            // Substring matches are fetched with a fixed limit of 50 and include the prefix
            // matches again; the merge below removes those duplicates.
            var contains = conn.Query<string>(@"
        SELECT DISTINCT name
        FROM user_profile
        WHERE name IS NOT NULL AND name <> ''
          AND lower(name) LIKE @pat ESCAPE '\'
        ORDER BY name
        LIMIT @limit;", new { pat = "%" + EscapeLike(qn) + "%", limit = 50 }).ToList();

            // Duplicates are removed case-insensitively, so "Bob" and "BOB" from the DISTINCT
            // queries are reported once, with the first spelling seen.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outp = new List<string>();

            foreach (var x in prefix)
                if (seen.Add(x)) outp.Add(x);

            foreach (var x in contains)
            {
                // Substring matches fill only the room left after the prefix matches, so the
                // result never exceeds limit.
                if (outp.Count >= limit) break;
                if (seen.Add(x)) outp.Add(x);
            }

            return outp;
        }


        // -------- klein: channel guess ----------
        private static string GuessChannelFromFile(string path)
        {
            // CS_2026-02-25_10-18-03.log -> CS
            // Admin_2026-02-25_10-18-03.log -> Admin
            var name = Path.GetFileNameWithoutExtension(path) ?? "";
            // Everything before the first underscore is the channel.
            int i = name.IndexOf('_');
            // With no underscore, or one at position 0, the whole file name without extension is
            // returned; for example "_x" stays "_x".
            if (i <= 0) return name;
            return name.Substring(0, i);
        }

        // ---- Vehicle deep inventory (multi-level) ----
        // Returns containers grouped by level, including nested containers.
        public List<VehicleContainerInfo> LoadVehicleItemsTree(string vehicleEntityId)
        {
            // Surrounding whitespace is allowed; anything else that is not a positive 64-bit
            // integer returns empty.
            if (!long.TryParse((vehicleEntityId ?? "").Trim(), out var vid) || vid <= 0)
                return new List<VehicleContainerInfo>();

            using var con = new SqliteConnection(ConnString());
            con.Open();

            // 1) vehicle_entity -> item_container_entity_id
            var rootParentId = con.QueryFirstOrDefault<long?>(@"
        SELECT item_container_entity_id
        FROM vehicle_entity
        WHERE entity_id = @vid
        LIMIT 1;", new { vid });

            // Null covers both a missing vehicle row and a null container id; the walk starts from
            // this container, not from the vehicle entity.
            if (rootParentId == null || rootParentId <= 0)
                return new List<VehicleContainerInfo>();

            // 2) Walk: immediate children grouped by container class,
            // then find container sub-ids and recurse.
            return LoadContainerTreeFromParent(con, rootParentId.Value, maxDepth: 4);
        }

        // Generic recursive container reader.
        // - children are entities with parent_entity_id = parentId
        // - children that look like containers may have their own children (parent_entity_id = childId)
        private static List<VehicleContainerInfo> LoadContainerTreeFromParent(SqliteConnection con, long rootParentId, int maxDepth)
        {
            // visited guard prevents infinite loops
            var visited = new HashSet<long>();
            // Levels are added in depth-first, pre-order sequence, so each container appears
            // before its nested containers.
            var outList = new List<VehicleContainerInfo>();

            // Adds one level for parentId, then walks each child whose class looks like a
            // container. The root is depth 0, so with maxDepth 4 up to five levels are read.
            void Walk(long parentId, int depth, string title)
            {
                if (parentId <= 0) return;
                if (depth > maxDepth) return;
                // visited stops an entity from being read twice, which also breaks any cycle in
                // parent links.
                if (!visited.Add(parentId)) return;

                // read children entities
                var rows = con.Query<(long Id, string Class)>(@"
            SELECT id as Id, class as Class
            FROM entity
            WHERE parent_entity_id = @pid
              AND class IS NOT NULL AND class <> '';", new { pid = parentId }).ToList();

                // An entity with no children adds no level, which also skips its empty
                // sub-containers.
                if (rows.Count == 0) return;

                // split into "containers" vs "items" by class name
                var directClasses = new List<string>();
                // A sub-container is walked as its own level and is not counted as an item of this
                // level.
                var containerCandidates = new List<(long Id, string Class)>();

                foreach (var r in rows)
                {
                    // container-like names (Chest|Wardrobe|Cabinet|Backpack|Storage|Crate|Box) are walked as sub-containers,
                    // everything else counts as an item of this level
                    if (LooksLikeSubContainer(r.Class))
                        containerCandidates.Add(r);
                    else
                        directClasses.Add(r.Class);
                }

                // group direct classes
                var groupedDirect = directClasses
                    .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new ContainerItem(g.Key, g.Count()))
                    .ToList();

                // A level is recorded even when it holds only sub-containers; such empty levels
                // are removed after the walk.
                outList.Add(new VehicleContainerInfo(
                    parentId,
                    title,
                    groupedDirect
                ));

                // Now recurse into candidates to find their sub-containers and add them as separate levels
                foreach (var cand in containerCandidates)
                {
                    // A nested level's title is the class name of that container entity.
                    Walk(cand.Id, depth + 1, cand.Class);
                }
            }

            // The root level gets the fixed title "Fahrzeug-Inventar".
            Walk(rootParentId, depth: 0, title: "Fahrzeug-Inventar");

            // Filter out empty levels
            return outList.Where(x => x.Items.Count > 0).ToList();
        }
        /// <summary>
        /// Decides by case-insensitive substring match on the class name alone, so a class
        /// containing "Box" anywhere, such as one ending in "Box_C", counts as a container.
        /// </summary>
        private static bool LooksLikeSubContainer(string cls)
        {
            // A null class is treated as empty and matches nothing.
            cls = cls ?? "";
            // grobe Heuristik über den Klassennamen
            return cls.Contains("Chest", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Wardrobe", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Cabinet", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Backpack", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Storage", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Crate", StringComparison.OrdinalIgnoreCase)
                || cls.Contains("Box", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads one entity's item XML and returns its name: first a _name in a tag after
        /// NameableComponent, then any _name with a word boundary before it; "" when there is no
        /// XML or no match.
        /// </summary>
        private static string ExtractNameable(SqliteConnection con, long entityId)
        {
            var xml = con.QueryFirstOrDefault<string>(@"
        SELECT xml
        FROM item_entity
        WHERE entity_id = @id
        LIMIT 1;", new { id = entityId }) ?? "";

            if (string.IsNullOrWhiteSpace(xml)) return "";

            // Varianten wie ReadContainerName
            var m = Regex.Match(xml, @"NameableComponent[^>]*\s_name=""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            m = Regex.Match(xml, @"\b_name=""([^""]+)""", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            return "";
        }
        /// <summary>
        /// Reads the player's bank accounts, sums balances per currency type across them, and lists
        /// linked cards with holder details; missing tables or columns give zero totals and empty
        /// lists rather than errors.
        /// </summary>
        private (long wallet, long gold, List<BankAccountInfo> accounts, List<BankCardInfo> cards) LoadWallet(SqliteConnection conn, int upid)
        {
            if (!TableExists(conn, "bank_account_registry") ||
                !TableExists(conn, "bank_account_registry_currencies"))
                return (0L, 0L, new List<BankAccountInfo>(), new List<BankCardInfo>());

            // Column names are probed under several spellings; the account number column is
            // optional and every other picked column is required.
            var bankCols = GetTableColumns(conn, "bank_account_registry");
            var currCols = GetTableColumns(conn, "bank_account_registry_currencies");

            var upidCol = PickCol(bankCols, "account_owner_user_profile_id", "accountOwnerUserProfileId", "owner_user_profile_id");
            var accountIdCol = PickCol(bankCols, "id");
            var numberCol = PickCol(bankCols, "bank_account_number", "bankAccountNumber", "account_number");

            var currAccCol = PickCol(currCols, "bank_account_id", "bankAccountId");
            var typeCol = PickCol(currCols, "currency_type", "currencyType");
            var balCol = PickCol(currCols, "account_balance", "accountBalance", "balance");

            // The number column is absent from this check because COALESCE below turns a missing
            // column into "".
            if (upidCol == null || accountIdCol == null || currAccCol == null || typeCol == null || balCol == null)
                return (0L, 0L, new List<BankAccountInfo>(), new List<BankCardInfo>());

            // Konten dieses Spielers
            var accounts = conn.Query($@"
        SELECT
            {accountIdCol} as BankAccountId,
            COALESCE({numberCol ?? "NULL"}, '') as AccountNumber
        FROM bank_account_registry
        WHERE {upidCol} = @upid;", new { upid })
            .Select(r =>
            {
                // Each account row becomes a record of id and number, with a null number shown as
                // "".
                var d = (IDictionary<string, object>)r;
                long id = Convert.ToInt64(d["BankAccountId"]);
                var num = d["AccountNumber"]?.ToString() ?? "";
                return new BankAccountInfo(id, num);
            })
            .ToList();

            // A player without accounts skips the balance and card queries.
            if (accounts.Count == 0)
                return (0L, 0L, new List<BankAccountInfo>(), new List<BankCardInfo>());

            // The distinct account ids feed both the balance sum and the card query as IN lists.
            var accIds = accounts.Select(a => a.BankAccountId).Distinct().ToList();

            // Summen je currency_type
            var agg = conn.Query($@"
        SELECT
            {typeCol} as CurrencyType,
            SUM(CAST({balCol} AS INTEGER)) as Total
        FROM bank_account_registry_currencies
        WHERE {currAccCol} IN @ids
        GROUP BY {typeCol};", new { ids = accIds })
            .ToList();

            // Currency types other than 1 and 2 are read but ignored, and a type with no rows
            // keeps a total of 0.
            long gold = 0, wallet = 0;
            foreach (var row in agg)
            {
                var d = (IDictionary<string, object>)row;
                int type = Convert.ToInt32(d["CurrencyType"]); // 1=wallet, 2=gold
                // SUM returns NULL when every balance is NULL, which becomes 0. For example,
                // type-1 balances of 100 and 250 on two accounts give a wallet of 350.
                long total = d["Total"] == null ? 0 : Convert.ToInt64(d["Total"]);
                if (type == 1) wallet = total;
                else if (type == 2) gold = total;
            }

            // KK/BC Details
            var cards = new List<BankCardInfo>();
            // Cards are optional; without the cards table, or without any of its three required
            // columns, the card list stays empty.
            if (TableExists(conn, "bank_account_registry_cards"))
            {
                var ccols = GetTableColumns(conn, "bank_account_registry_cards");
                var cAcc = PickCol(ccols, "bank_account_id", "bankAccountId");
                var cEnt = PickCol(ccols, "card_entity_id", "cardEntityId");
                var cTyp = PickCol(ccols, "card_type", "cardType");

                if (cAcc != null && cTyp != null && cEnt != null)
                {
                    // optional mit entity join (nur wenn entity existiert)
                    var entHasPos = TableExists(conn, "entity");

                    // When the entity table exists, position and parent come from a LEFT JOIN, so
                    // a card whose entity row is missing is still listed with null coordinates.
                    var sql = entHasPos
                        ? $@"
SELECT
    c.{cAcc} as BankAccountId,
    c.{cTyp} as CardType,
    c.{cEnt} as CardEntityId,
    e.parent_entity_id as ParentEntityId,
    e.location_x as X,
    e.location_y as Y,
    e.location_z as Z
FROM bank_account_registry_cards c
LEFT JOIN entity e ON e.id = c.{cEnt}
WHERE c.{cAcc} IN @ids
  AND c.{cEnt} IS NOT NULL;"
                        : $@"
SELECT
    {cAcc} as BankAccountId,
    {cTyp} as CardType,
    {cEnt} as CardEntityId
FROM bank_account_registry_cards
WHERE {cAcc} IN @ids
  AND {cEnt} IS NOT NULL;";

                    // Both query variants filter out rows whose card entity id is NULL.
                    var rows = conn.Query(sql, new { ids = accIds }).ToList();

                    foreach (var r in rows)
                    {
                        var d = (IDictionary<string, object>)r;

                        var bankAccountId = Convert.ToInt64(d["BankAccountId"]);
                        var cardType = d["CardType"]?.ToString() ?? "";

                        long? cardEntityId = null;
                        // ContainsKey guards the second query variant, whose rows lack the entity
                        // columns; TryParse leaves the id null when the value is not an integer.
                        if (d.ContainsKey("CardEntityId") && d["CardEntityId"] != null && long.TryParse(d["CardEntityId"].ToString(), out var ce))
                            cardEntityId = ce;

                        long? parentEntityId = null;
                        if (d.ContainsKey("ParentEntityId") && d["ParentEntityId"] != null && long.TryParse(d["ParentEntityId"].ToString(), out var pe))
                            parentEntityId = pe;

                        double? x = null, y = null, z = null;
                        // Coordinates stay null when they are absent, rather than defaulting to
                        // the origin.
                        if (d.ContainsKey("X") && d["X"] != null) x = Convert.ToDouble(d["X"]);
                        if (d.ContainsKey("Y") && d["Y"] != null) y = Convert.ToDouble(d["Y"]);
                        if (d.ContainsKey("Z") && d["Z"] != null) z = Convert.ToDouble(d["Z"]);

                        cards.Add(new BankCardInfo(
                            bankAccountId,
                            cardType,
                            cardEntityId,
                            parentEntityId,
                            x, y, z
                        ));
                    }
                }
            }
            // Karteninhaber auflösen
            cards = ResolveCardHolders(conn, cards);

            // Before this return the card list passes through ResolveCardHolders, so each card
            // carries holder fields or has them cleared.
            return (wallet, gold, accounts, cards);
        }

        /// <summary>
        /// Minimal entity view used by the holder walk; OwningEntityId is null when the entity
        /// table has no owner column or the value is NULL.
        /// </summary>
        private sealed class EntityMini
        {
            public long Id { get; init; }
            public long? OwningEntityId { get; init; }
            public string Class { get; init; } = "";
        }
    }
}
