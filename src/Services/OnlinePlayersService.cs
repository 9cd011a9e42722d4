using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ScumDBTool.Services
{
    public sealed class OnlinePlayersService
    {
        // Erwartet Steam IDs weltweit eindeutig, typischerweise: 7656119xxxxxxxxxx (17+ Ziffern)
        private static readonly Regex Re = new(
            @"\b(?<sid>7656119\d{10,})\b.*?\blogged\s+(?<act>in|out)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Liest NUR aus der neuesten login_*.log (innerhalb logsDir).
        /// Rückgabe: HashSet mit SteamIDs, die aktuell NICHT ausgeloggt sind.
        /// Hinweis: Die letzte Klammer im Log ist oft die UserProfileID (7-stellig) -> ignorieren wir hier.
        /// </summary>
        public HashSet<string> GetOnlineSteamIdsFromNewestLog(string logsDir)
        {
            // IDs are digit strings, so ordinal comparison is enough.
            var online = new HashSet<string>(StringComparer.Ordinal);

            if (string.IsNullOrWhiteSpace(logsDir)) return online;
            if (!Directory.Exists(logsDir)) return online;

            // Höchste/letzte Login-Datei (zeitlich neueste nach LastWriteTimeUtc)
            var newest = Directory.EnumerateFiles(logsDir, "login_*.log", SearchOption.TopDirectoryOnly)
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            // The newest file is chosen by last write time, not by name. The Exists check covers a
            // file removed after it was listed.
            if (newest == null || !newest.Exists)
                return online;

            var state = new Dictionary<string, bool>(StringComparer.Ordinal);

            // FileShare.ReadWrite allows opening a log that the server is still writing.
            using var fs = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // ScumLogger schreibt meist Unicode (UTF-16) -> in logs als Unicode/UTF-16 LE.
            using var sr = new StreamReader(fs, Encoding.Unicode, detectEncodingFromByteOrderMarks: true);

            string? line;
            // The lazy .*? ties each ID to the first "logged in/out" after it; \d{10,} requires at
            // least 17 digits.
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length == 0) continue;

                var m = Re.Match(line);
                if (!m.Success) continue;

                var sid = m.Groups["sid"].Value;
                var act = m.Groups["act"].Value;

                // The last line for an ID wins, so an ID whose latest entry is "logged in" counts
                // as online. IDs that appear only in older files are never reported.
                state[sid] = act.Equals("in", StringComparison.OrdinalIgnoreCase);
            }

            foreach (var kv in state)
                if (kv.Value) online.Add(kv.Key);

            return online;
        }
    }
}
