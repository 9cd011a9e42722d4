using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ScumDBTool.Services
{
    public static class ServerSettingsService
    {
        /// <summary>
        /// Matches a whole line such as "scum.BPC_ATVMaxAmount = 5", captures the type before the
        /// last "MaxAmount" and the number after it, and ignores case.
        /// </summary>
        private static readonly Regex MaxAmountRegex =
            new(@"^\s*scum\.(?<type>[A-Za-z0-9_]+)MaxAmount\s*=\s*(?<val>\d+)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns null when the file is missing or no line parsed, so callers can tell "no limits
        /// found" apart from a real total of zero.
        /// </summary>
        public static int? TryGetTotalMaxVehicles(string iniPath)
        {
            if (!File.Exists(iniPath)) return null;

            int sum = 0;
            bool any = false;

            foreach (var line0 in File.ReadAllLines(iniPath))
            {
                var line = line0.Trim();
                if (line.Length == 0) continue;
                // Comment and section-header lines are skipped before matching; the regex also
                // requires the whole line to be the setting.
                if (line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) continue;

                var m = MaxAmountRegex.Match(line);
                if (!m.Success) continue;

                // A value too large for int fails TryParse and is skipped rather than added.
                if (int.TryParse(m.Groups["val"].Value, out var v))
                {
                    sum += v;
                    any = true;
                }
            }

            return any ? sum : null;
        }

        /// <summary>
        /// Gives an empty map when the file is missing; keys ignore case, and if a type appears
        /// more than once the later line wins.
        /// </summary>
        public static Dictionary<string, int> GetMaxAmountByType(string iniPath)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(iniPath)) return result;

            foreach (var line0 in File.ReadAllLines(iniPath))
            {
                var line = line0.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) continue;

                var m = MaxAmountRegex.Match(line);
                if (!m.Success) continue;

                var type = m.Groups["type"].Value;  // z.B. BPC_ATV
                if (int.TryParse(m.Groups["val"].Value, out var v))
                    result[type] = v;
            }

            return result;
        }
    }
}
