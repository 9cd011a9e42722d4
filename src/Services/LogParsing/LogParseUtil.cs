/*
 * Gives the log parsers shared helpers that pull a leading timestamp, an X/Y/Z world position and
 * a channel name from a log line or file path. Each Try method returns false and leaves its
 * outputs at default or zero when nothing matches.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ScumDBTool.Services.LogParsing;

/// <summary>
/// Einheitliche Utilities für Zeitstempel + Koordinaten.
/// </summary>
internal static class LogParseUtil
{
    /// <summary>
    /// All three timestamp patterns are anchored at the start of the line, so a timestamp later in
    /// the line is ignored.
    /// </summary>
    private static readonly Regex RxTsDot = new(
        @"^(?<ts>\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2})\s*:\s*",
        RegexOptions.Compiled);

    private static readonly Regex RxTsBracket = new(
        @"^\[(?<ts>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2})\]",
        RegexOptions.Compiled);

    private static readonly Regex RxTsDE = new(
        @"^(?<ts>\d{2}\.\d{2}\.\d{4}\s+\d{2}:\d{2}:\d{2})",
        RegexOptions.Compiled);

    internal static bool TryParseTimestamp(string line, out DateTime ts)
    {
        // Formats are tried in order: dotted yyyy.MM.dd-HH.mm.ss followed by a colon, then
        // bracketed yyyy-MM-dd HH:mm:ss, then dd.MM.yyyy HH:mm:ss; the first that both matches and
        // parses wins.
        ts = default;

        var m = RxTsDot.Match(line);
        if (m.Success && DateTime.TryParseExact(
                m.Groups["ts"].Value,
                "yyyy.MM.dd-HH.mm.ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out ts))
            return true;

        m = RxTsBracket.Match(line);
        // The bracketed form goes through the general DateTime.TryParse, not an exact format.
        if (m.Success && DateTime.TryParse(m.Groups["ts"].Value, out ts))
            return true;

        m = RxTsDE.Match(line);
        if (m.Success && DateTime.TryParseExact(
                m.Groups["ts"].Value,
                "dd.MM.yyyy HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out ts))
            return true;

        return false;
    }

    /// <summary>
    /// Values must be separated by whitespace and may have a minus sign and a decimal part but no
    /// exponent, so "X=1.5 Y=-2 Z=0" matches while comma-separated values do not.
    /// </summary>
    private static readonly Regex RxXYZ = new(
        @"\bX\s*=\s*(?<x>-?\d+(\.\d+)?)\s+Y\s*=\s*(?<y>-?\d+(\.\d+)?)\s+Z\s*=\s*(?<z>-?\d+(\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static bool TryParseXYZ(string line, out double x, out double y, out double z)
    {
        x = y = z = 0;

        var m = RxXYZ.Match(line);
        if (!m.Success) return false;

        if (!double.TryParse(m.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
        if (!double.TryParse(m.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
        if (!double.TryParse(m.Groups["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;

        return true;
    }

    /// <summary>
    /// The channel is the file name up to the last underscore, so "gameplay_01.log" gives
    /// "gameplay" and "chest_ownership_01.log" gives "chest_ownership". With no underscore, or one
    /// in first position, the whole name without its extension is used.
    /// </summary>
    internal static string GuessChannelFromFile(string path)
    {
        var fn = Path.GetFileNameWithoutExtension(path) ?? "";
        var idx = fn.LastIndexOf('_');
        if (idx <= 0) return fn;
        return fn.Substring(0, idx);
    }
}
