/*
 * Turns violations channel lines into Violation events holding the bracketed tag, the user and the
 * ServerLocation coordinates.
 */
using System.Text.RegularExpressions;
using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing.Parsers;

public sealed class ViolationsParser : ILogParser
{
    public bool CanHandleChannel(string channel) => channel.Equals("violations", StringComparison.OrdinalIgnoreCase);

    // [Violation Punishment] ... ServerLocation: X=..., Y=..., Z=... ... User: Name (..., 700...)
    private static readonly Regex Rx = new(
        @"\[(?<tag>[^\]]+)\].*ServerLocation:\s*X\s*=\s*(?<x>-?\d+(\.\d+)?)[\s,]*Y\s*=\s*(?<y>-?\d+(\.\d+)?)[\s,]*Z\s*=\s*(?<z>-?\d+(\.\d+)?).*User:\s*(?<name>[^()]+)\s*\((?<upid>\d+),\s*(?<sid>\d+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line)
    {
        if (!LogParseUtil.TryParseTimestamp(line, out var ts)) yield break;

        var m = Rx.Match(line);
        if (!m.Success) yield break;

        // Coordinates come from this regex's own groups rather than LogParseUtil.TryParseXYZ,
        // because this pattern allows commas between values, as in "X=1.0, Y=2.0, Z=3.0", which
        // the shared pattern does not.
        if (!double.TryParse(m.Groups["x"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)) yield break;
        if (!double.TryParse(m.Groups["y"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)) yield break;
        if (!double.TryParse(m.Groups["z"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z)) yield break;

        // The tag is the first bracketed text from which the rest of the pattern matches, and the
        // SteamId is the second number in the parentheses after User.
        var tag = m.Groups["tag"].Value.Trim();
        var name = m.Groups["name"].Value.Trim();
        var sid = m.Groups["sid"].Value.Trim();

        // Title is "tag: name"; Details keeps the raw line.
        yield return new LogEvent
        {
            Timestamp = ts,
            Channel = channel,
            Type = LogEventType.Violation,
            X = x, Y = y, Z = z,
            Title = $"{tag}: {name}",
            Details = line,
            SteamId = sid,
            PlayerName = name,
            SourceFile = Path.GetFileName(file),
            SourceLine = lineIndex,
            Raw = line
        };
    }
}
