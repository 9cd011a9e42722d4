/*
 * Builds vehicle listings and counts from a SCUM SQLite save database. ListAllVehicles reads
 * spawner rows joined to their entities and takes each owner's id from the item XML. It then looks
 * up all owner names in one batch query before it filters. VehicleTypeCounts and AssetToName turn
 * raw asset ids into readable names, so both views use the same labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using ScumDBTool.Models;

namespace ScumDBTool.Services
{
    public class ScumVehicleService
    {
        /// <summary>
        /// Matches an attribute such as owningUserProfileId="123", with or without a leading
        /// underscore, and captures only the quoted digits.
        /// </summary>
        private static readonly Regex OwnerRegex =
            new Regex(@"\b_?owningUserProfileId\s*=\s*""(\d+)""",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only the first match in the XML counts; a missing attribute, a value of zero or digits
        /// too large for int all give null, which callers treat as no owner.
        /// </summary>
        private static int? ExtractOwnerUpid(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            var m = OwnerRegex.Match(xml);
            if (!m.Success) return null;

            return int.TryParse(m.Groups[1].Value, out var v) && v > 0 ? v : null;
        }

        /// <summary>
        /// Strips the prefix anywhere in the string, ignoring case, so "Vehicle:BPC_Quad" gives
        /// "Quad"; if nothing is left it falls back to the raw asset, and null or blank input gives
        /// "Unknown".
        /// </summary>
        private static string AssetToName(string asset)
        {
            var cleaned = (asset ?? "").Replace("Vehicle:BPC_", "", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(cleaned)) cleaned = asset ?? "";
            if (string.IsNullOrWhiteSpace(cleaned)) cleaned = "Unknown";
            return cleaned;
        }

        /// <summary>
        /// Handles long, int and any other value that converts to a positive long by treating it as
        /// Unix seconds shown in local time; null, zero, negative or unparsable values give the
        /// "Unbekannt" placeholder.
        /// </summary>
        private static string FormatUnixTs(object? ts)
        {
            if (ts == null) return "Unbekannt";

            // Meistens sind vehicle_last_access_time Unix-Sekunden (int64)
            if (ts is long l && l > 0)
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(l).ToLocalTime();
                return dt.ToString("dd.MM.yyyy HH:mm");
            }

            if (ts is int i && i > 0)
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(i).ToLocalTime();
                return dt.ToString("dd.MM.yyyy HH:mm");
            }

            // Falls mal etwas anderes zurückkommt, nicht crashen
            var s = Convert.ToString(ts, CultureInfo.InvariantCulture) ?? "";
            if (long.TryParse(s, out var v) && v > 0)
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(v).ToLocalTime();
                return dt.ToString("dd.MM.yyyy HH:mm");
            }

            return "Unbekannt";
        }

        private static Dictionary<int, string> GetUserProfileNamesByIds(SqliteConnection conn, IEnumerable<int> ids)
        {
            var idList = ids.Distinct().Where(x => x > 0).ToArray();
            if (idList.Length == 0) return new Dictionary<int, string>();

            // Tabelle „user_profile“ ist korrekt (kein user_profiles)
            var rows = conn.Query<(int id, string name)>(
                "SELECT id, name FROM user_profile WHERE id IN @Ids;",
                new { Ids = idList });

            var dict = new Dictionary<int, string>();
            foreach (var r in rows)
                dict[r.id] = string.IsNullOrWhiteSpace(r.name) ? $"UPID #{r.id}" : r.name;

            return dict;
        }

        /// <summary>
        /// Echtzeit aus: vehicle_spawner + Koordinaten aus entity.
        /// Owner wird aus item_entity.xml extrahiert (_owningUserProfileId) und via user_profile aufgelöst.
        /// </summary>
        public List<VehicleRow> ListAllVehicles(SqliteConnection conn, bool onlyEmpty = false, string q = "")
        {
            // The inner joins drop spawners that have no vehicle_entity or item_entity row, while
            // the LEFT JOIN keeps vehicles without an entity row and leaves their coordinates
            // null; rows come newest access first.
            const string sql = @"
    SELECT
        vs.vehicle_asset_id        AS VehicleAssetId,
        vs.vehicle_entity_id       AS VehicleEntityId,
        vs.vehicle_last_access_time AS VehicleLastAccess,
        ie.xml                     AS XmlBlob,

        e.location_x               AS X,
        e.location_y               AS Y,
        e.location_z               AS Z
    FROM vehicle_spawner vs
    JOIN vehicle_entity ve ON vs.vehicle_entity_id = ve.entity_id
    JOIN item_entity   ie ON ve.item_container_entity_id = ie.entity_id
    LEFT JOIN entity e ON e.id = vs.vehicle_entity_id
    ORDER BY vs.vehicle_last_access_time DESC;
";

            var raw = conn.Query(sql).ToList();

            var result = new List<VehicleRow>(raw.Count);
            var ownerIds = new List<int>();

            foreach (var r in raw)
            {
                var asset = (string)r.VehicleAssetId ?? "";
                var vehicleEntityId = (long)r.VehicleEntityId;
                var xml = (string?)r.XmlBlob ?? "";

                var ownerUpid = ExtractOwnerUpid(xml);
                if (ownerUpid.HasValue) ownerIds.Add(ownerUpid.Value);

                // OwnerName stays null here and is filled in by the batch lookup after the loop.
                var row = new VehicleRow
                {
                    VehicleAssetId = asset,
                    VehicleEntityId = vehicleEntityId,

                    VehicleName = AssetToName(asset),

                    OwnerUserProfileId = ownerUpid,
                    OwnerName = null,
                    IsEmpty = !ownerUpid.HasValue,

                    LastAccess = FormatUnixTs(r.VehicleLastAccess),

                    X = (double?)r.X,
                    Y = (double?)r.Y,
                    Z = (double?)r.Z
                };

                result.Add(row);
            }

            // Owner-Namen auflösen
            var ownerNames = GetUserProfileNamesByIds(conn, ownerIds);
            // An owner id with no user_profile row still gets a label in the "UPID #id" form, so
            // every owned vehicle ends up with a non-null OwnerName.
            foreach (var row in result)
            {
                if (row.OwnerUserProfileId.HasValue && row.OwnerUserProfileId.Value > 0)
                {
                    if (ownerNames.TryGetValue(row.OwnerUserProfileId.Value, out var name))
                        row.OwnerName = name;
                    else
                        row.OwnerName = $"UPID #{row.OwnerUserProfileId.Value}";
                }
            }

            // Filter (Vorbereitung)
            if (onlyEmpty)
                result = result.Where(v => v.IsEmpty).ToList();

            // The search is a case-insensitive substring over name, asset, entity id, owner name
            // and owner id joined by spaces; a null owner adds only an empty slot, so " ATV "
            // matches any row containing "atv".
            q = (q ?? "").Trim();
            if (q.Length > 0)
            {
                var qq = q.ToLowerInvariant();
                result = result.Where(v =>
                    $"{v.VehicleName} {v.VehicleAssetId} {v.VehicleEntityId} {v.OwnerName} {v.OwnerUserProfileId}"
                        .ToLowerInvariant()
                        .Contains(qq)
                ).ToList();
            }

            return result;
        }

        public int TotalVehicleCount(SqliteConnection conn)
        {
            // Counts every spawner row, including those that ListAllVehicles drops through its
            // inner joins.
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM vehicle_spawner;");
        }

        public Dictionary<string, int> VehicleTypeCounts(SqliteConnection conn)
        {
            // (asset -> count)
            const string sql = @"
                SELECT vehicle_asset_id, COUNT(*) AS cnt
                FROM vehicle_spawner
                GROUP BY vehicle_asset_id
                ORDER BY cnt DESC;
            ";

            var rows = conn.Query<(string asset, long cnt)>(sql).ToList();

            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                var name = AssetToName(r.asset);
                // Different asset ids that map to the same name (case-insensitively) are added
                // together into one entry.
                dict[name] = dict.TryGetValue(name, out var existing) ? existing + (int)r.cnt : (int)r.cnt;
            }

            // Rebuilds the map in name order so the result is listed alphabetically instead of by
            // count.
            return dict
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
