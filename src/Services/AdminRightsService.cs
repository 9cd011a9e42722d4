using Dapper;
using Microsoft.Data.Sqlite;
using ScumDBTool.Models;
using System.Globalization;
using System.IO;
using System.Text;

namespace ScumDBTool.Services;

public sealed class AdminRightsService
{
    private readonly ScumDbService _db;

    public AdminRightsService(ScumDbService db)
    {
        _db = db;
    }

    /// <summary>
    /// Duplicates are kept: an ID listed in all three sources gives three rows, and repeated lines
    /// in one file each give a row. Blank IDs are dropped, and the rest are sorted by Id, then
    /// Source, ignoring case.
    /// </summary>
    public List<AdminRightRow> LoadAll()
    {
        var rows = new List<AdminRightRow>();

        // A missing file contributes nothing rather than failing. The source label passed here
        // becomes the row's Source value.
        rows.AddRange(ReadIniLikeAdmins(AppPaths.LocalServerSettingsAdminUsersPath, "ServerSettingsAdminUsers.ini"));
        rows.AddRange(ReadIniLikeAdmins(AppPaths.LocalAdminUsersPath, "AdminUsers.ini"));
        rows.AddRange(ReadElevatedUsersFromDb());

        // Pro Quelle eine eigene Zeile (keine Zusammenführung von Duplikaten)
        return rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Id))
            .OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Source, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---------------------------
    // INI-LIKE PARSING
    // ---------------------------
    private static IEnumerable<AdminRightRow> ReadIniLikeAdmins(string path, string sourceName)
    {
        // This is an iterator, so the existence check and the file reading only run when the
        // result is enumerated.
        if (!File.Exists(path))
            yield break;

        foreach (var rawLine in File.ReadLines(path))
        {
            var line = (rawLine ?? "").Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("//")) continue;
            // Section names are not recorded, so entries from every section are read as one list.
            if (line.StartsWith("[") && line.EndsWith("]")) continue; // Section-Header

            // Formate:
            // SteamId=Level
            // SteamId Level
            // SteamId[Tag]...
            var eq = line.IndexOf('=');
            // eq > 0 excludes a line starting with '='; such a line falls through to the
            // whitespace split below. Example: "123=2" gives Id "123" and level "2", and "123="
            // gives level "true".
            if (eq > 0)
            {
                var left = line[..eq].Trim();
                var right = line[(eq + 1)..].Trim();

                if (left.Length > 0)
                {
                    var parsed = ParseIdAndTags(left);
                    // A key that starts with '[' has an empty ID, so the line is skipped entirely
                    // instead of being retried as space-separated.
                    if (string.IsNullOrWhiteSpace(parsed.Id))
                        continue;

                    yield return new AdminRightRow
                    {
                        Id = parsed.Id,
                        Source = sourceName,
                        LevelOrRole = right.Length > 0 ? right : "true",
                        Extra = parsed.Tags.Count == 0 ? null : string.Join(",", parsed.Tags)
                    };

                    // Prevents a key=value line from also being parsed by the whitespace branch.
                    continue;
                }
            }

            // Platz-getrennt: "SteamId Level"
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Everything after the first token is rejoined as the level, e.g. "123 2 x" gives
            // level "2 x". A space before tags ("123 [Tag]") makes the tag part of the level
            // rather than Extra.
            if (parts.Length >= 2)
            {
                var parsedIdTags = ParseIdAndTags(parts[0]);
                if (!string.IsNullOrWhiteSpace(parsedIdTags.Id))
                {
                    yield return new AdminRightRow
                    {
                        Id = parsedIdTags.Id,
                        Source = sourceName,
                        LevelOrRole = string.Join(" ", parts.Skip(1)),
                        Extra = parsedIdTags.Tags.Count == 0 ? null : string.Join(",", parsedIdTags.Tags)
                    };
                }
            }
            else
            {
                // nur ID im INI:
                var p = ParseIdAndTags(line);
                if (!string.IsNullOrWhiteSpace(p.Id))
                {
                    yield return new AdminRightRow
                    {
                        Id = p.Id,
                        Source = sourceName,
                        LevelOrRole = "true",
                        Extra = p.Tags.Count == 0 ? null : string.Join(",", p.Tags)
                    };
                }
            }
        }
    }

    /// <summary>
    /// Parst eine raw ID, die eventuell Tags enthält.
    /// Plain IDs ohne Tags → Tags = leer.
    /// </summary>
    private static (string Id, List<string> Tags) ParseIdAndTags(string raw)
    {
        // Example: "123[2][MustHave]" gives ("123", ["2", "MustHave"]). The ID is everything
        // before the first '[', so input starting with '[' yields an empty ID, which callers treat
        // as a line to skip.
        raw = (raw ?? "").Trim();
        if (raw.Length == 0)
            return ("", new List<string>());

        var tags = new List<string>();

        var firstBracket = raw.IndexOf('[');
        if (firstBracket < 0)
        {
            // Keine Tags -> nur ID
            return (raw, tags);
        }

        var idPart = raw.Substring(0, firstBracket).Trim();
        var tagPart = raw.Substring(firstBracket); // ab der ersten [

        // Tags einsammeln: [..], [..], [MustHave]
        int index = 0;
        while (index < tagPart.Length)
        {
            // Characters outside brackets are skipped, so separators between tags are ignored and
            // text after the last tag is lost.
            if (tagPart[index] != '[')
            {
                index++;
                continue;
            }

            var end = tagPart.IndexOf(']', index + 1);
            // An unclosed '[' ends the scan; tags already found are kept and the unclosed one is
            // dropped.
            if (end < 0)
                break;

            var tagContent = tagPart.Substring(index + 1, end - (index + 1)).Trim();
            // Empty or blank tags such as "[]" are not added.
            if (!string.IsNullOrWhiteSpace(tagContent))
                tags.Add(tagContent);

            index = end + 1;
        }

        return (idPart, tags);
    }

    // ---------------------------
    // SCUM.DB (REAL COLUMNS)
    // ---------------------------
    private Dictionary<string, string> LoadScumNamesBySteamIds(HashSet<string> steamIds)
    {
        // Keys are matched ignoring case. The result is empty when no IDs are given, user_profile
        // does not exist, or neither an ID column nor a name column is found. ID columns are tried
        // in the order user_id, steamid, platform_id, and name columns in the order name,
        // username.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (steamIds.Count == 0) return dict;

        using var con = _db.OpenConnectionReadOnly();


        // user_profile hat bei dir: id,user_id,name,...
        if (!TableExists(con, "user_profile"))
            return dict;

        var cols = GetColumns(con, "user_profile");
        var steamCol =
            cols.FirstOrDefault(c => c.Equals("user_id", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("steamid", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("platform_id", StringComparison.OrdinalIgnoreCase))
            ?? "";

        var nameCol =
            cols.FirstOrDefault(c => c.Equals("name", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("username", StringComparison.OrdinalIgnoreCase))
            ?? "";

        if (string.IsNullOrWhiteSpace(steamCol) || string.IsNullOrWhiteSpace(nameCol))
            return dict;

        // SQLite Param-Limit beachten -> chunk
        foreach (var chunk in steamIds.Chunk(400))
        {
            // Each chunk gets a fresh command whose parameter names restart at $p0. For example,
            // 1000 IDs run as three queries of 400, 400 and 200 parameters.
            using var cmd = con.CreateCommand();
            var ppNames = new List<string>();
            int i = 0;
            foreach (var id in chunk)
            {
                var pn = $"$p{i++}";
                ppNames.Add(pn);
                cmd.Parameters.AddWithValue(pn, id);
            }

            cmd.CommandText = $@"
SELECT {EscapeIdent(steamCol)}, {EscapeIdent(nameCol)}
FROM user_profile
WHERE {EscapeIdent(steamCol)} IN ({string.Join(",", ppNames)})";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var sid = r.IsDBNull(0) ? "" : r.GetString(0);
                var name = r.IsDBNull(1) ? "" : r.GetString(1);
                // If several profiles share an ID, the first one read wins. A NULL name is stored
                // as "", which LoadUnion later shows as a dash.
                if (!string.IsNullOrWhiteSpace(sid) && !dict.ContainsKey(sid))
                    dict[sid] = name ?? "";
            }
        }

        return dict;
    }

    private IEnumerable<AdminRightRow> ReadElevatedUsersFromDb()
    {
        // The rows are copied into a list before returning because the reader and connection are
        // disposed when the method exits.
        using var con = _db.OpenConnectionReadOnly();


        if (!TableExists(con, "elevated_users"))
            return Enumerable.Empty<AdminRightRow>();

        // The ID column is tried in the order steam_id, steamid, user_id, platform_id, and the
        // role column in the order level, permission_level, role. The role column is optional.
        var cols = GetColumns(con, "elevated_users");

        // deine Tabelle laut DBeaver: user_id ... → wir suchen flexibel
        var steamCol =
            cols.FirstOrDefault(c => c.Equals("steam_id", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("steamid", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("user_id", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("platform_id", StringComparison.OrdinalIgnoreCase))
            ?? "";

        var roleCol =
            cols.FirstOrDefault(c => c.Equals("level", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("permission_level", StringComparison.OrdinalIgnoreCase))
            ?? cols.FirstOrDefault(c => c.Equals("role", StringComparison.OrdinalIgnoreCase))
            ?? "";

        // Without a role column only the ID is selected, and every row then gets the level "true".
        if (string.IsNullOrWhiteSpace(steamCol))
            return Enumerable.Empty<AdminRightRow>();

        var selectCols = $"SELECT {EscapeIdent(steamCol)}" +
                         (string.IsNullOrWhiteSpace(roleCol) ? "" : $", {EscapeIdent(roleCol)}") +
                         " FROM elevated_users";

        using var cmd = con.CreateCommand();

        cmd.CommandText = selectCols;
        using var r = cmd.ExecuteReader();

        var list = new List<AdminRightRow>();
        while (r.Read())
        {
            // IMMER als string lesen -> wenn ID als INTEGER gespeichert wurde, klappt GetString() nicht.
            var idObj = r.IsDBNull(0) ? null : r.GetValue(0);
            // A NULL ID becomes "", and callers filter such rows out.
            var id = idObj == null ? "" : Convert.ToString(idObj, CultureInfo.InvariantCulture) ?? "";

            string role = "";
            if (!string.IsNullOrWhiteSpace(roleCol))
            {
                // Column index 1 exists only when the role column was selected, hence the guard.
                var roleObj = r.IsDBNull(1) ? null : r.GetValue(1);
                role = roleObj == null ? "" : (Convert.ToString(roleObj, CultureInfo.InvariantCulture) ?? "");
            }

            list.Add(new AdminRightRow
            {
                Id = id.Trim(),
                Source = "SCUM.db:elevated_users",
                LevelOrRole = string.IsNullOrWhiteSpace(role) ? "true" : role.Trim()
            });
        }

        return list;
    }

    private static bool TableExists(SqliteConnection con, string table)
    {
        // Only real tables match (type='table'), and the name is bound as a parameter.
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t LIMIT 1";
        cmd.Parameters.AddWithValue("$t", table);
        var v = cmd.ExecuteScalar();
        return v != null && v != DBNull.Value;
    }

    private static List<string> GetColumns(SqliteConnection con, string table)
    {
        using var cmd = con.CreateCommand();
        // The table name is embedded as a quoted identifier rather than a bound parameter. Callers
        // check TableExists before calling this.
        cmd.CommandText = $"PRAGMA table_info({EscapeIdent(table)})";
        using var r = cmd.ExecuteReader();

        var cols = new List<string>();
        while (r.Read())
        {
            // PRAGMA table_info: cid, name, type, notnull, dflt_value, pk
            if (!r.IsDBNull(1))
                cols.Add(r.GetString(1));
        }
        return cols;
    }

    private static string EscapeIdent(string ident)
    {
        // SQLite double-quote escaping
        ident = (ident ?? "").Replace("\"", "\"\"");
        return $"\"{ident}\"";
    }

    public List<AdminRightsUnionRow> LoadUnion()
    {
        // Each source is read again independently of LoadAll. The server-settings file contributes
        // only IDs; its levels and tags are discarded.
        var serverAdmins = ReadIniLikeAdmins(AppPaths.LocalServerSettingsAdminUsersPath, "ServerSettingsAdminUsers.ini")
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var adminUsersRows = ReadIniLikeAdmins(AppPaths.LocalAdminUsersPath, "AdminUsers.ini")
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .ToList();

        var adminUsers = adminUsersRows
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Extra enthält die Tags, z.B. "MustHave" oder "2,MustHave"
        var adminUsersTags = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Tags are collected only from AdminUsers.ini. They are merged across repeated lines for
        // the same ID without duplicates, ignoring case.
        foreach (var row in adminUsersRows)
        {
            if (string.IsNullOrWhiteSpace(row.Extra))
                continue;

            var tags = row.Extra
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (tags.Length == 0)
                continue;

            if (!adminUsersTags.TryGetValue(row.Id, out var list))
                adminUsersTags[row.Id] = list = new List<string>();

            foreach (var t in tags)
            {
                if (!list.Contains(t, StringComparer.OrdinalIgnoreCase))
                    list.Add(t);
            }
        }

        var dbUsers = ReadElevatedUsersFromDb()
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When IDs differ only in case, Union keeps the first spelling it sees. The list is then
        // sorted ignoring case, and that order becomes the result order.
        var allIds = serverAdmins.Union(adminUsers, StringComparer.OrdinalIgnoreCase).Union(dbUsers, StringComparer.OrdinalIgnoreCase).ToList();
        allIds.Sort(StringComparer.OrdinalIgnoreCase);

        var allIdSet = allIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names come from a separate read-only connection, queried in chunks.
        var namesBySid = LoadScumNamesBySteamIds(allIdSet);

        var result = new List<AdminRightsUnionRow>();
        foreach (var sid in allIds)
        {
            // name stays null when the ID has no profile; the row then shows "—".
            namesBySid.TryGetValue(sid, out var name);

            result.Add(new AdminRightsUnionRow
            {
                SteamId = sid,
                ScumName = !string.IsNullOrWhiteSpace(name) ? name : "—",
                InServerSettings = serverAdmins.Contains(sid),
                InAdminUsers = adminUsers.Contains(sid),
                InDb = dbUsers.Contains(sid),
                Tags = adminUsersTags.TryGetValue(sid, out var tags) ? tags : new List<string>()
            });
        }

        return result;
    }
}
