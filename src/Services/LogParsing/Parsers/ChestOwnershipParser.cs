/*
 * Turns chest_ownership log lines into ChestOwnership events that record the chest entity id, the
 * current owner and the position. A line lacking a timestamp, the claimed/changed pattern or X/Y/Z
 * coordinates yields no event.
 */
using System.Text.RegularExpressions;
using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing.Parsers;

public sealed class ChestOwnershipParser : ILogParser
{
    public bool CanHandleChannel(string channel) => channel.Equals("chest_ownership", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Owner clause and the Old owner -&gt; New owner clause are both optional, so a line with
    /// just the entity id, action and Location still matches.
    /// </summary>
    private static readonly Regex Rx = new(
        @"Chest\s+\(entity id:\s*(?<eid>\d+)\)\s+ownership\s+(?<action>claimed|changed)\.\s+(Owner:\s*(?<sid>\d+)\s+\((?<upid>\d+),\s*(?<name>[^)]+)\)\.)?(\s*Old owner:\s*(?<oldsid>\d+)[^>]*->\s*New owner:\s*(?<newsid>\d+)\s+\((?<newupid>\d+),\s*(?<newname>[^)]+)\)\.)?.*Location:\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line)
    {
        if (!LogParseUtil.TryParseTimestamp(line, out var ts)) yield break;

        var m = Rx.Match(line);
        if (!m.Success) yield break;

        if (!LogParseUtil.TryParseXYZ(line, out var x, out var y, out var z)) yield break;

        // Stays null if the digits overflow a long, which leaves the entity id in Details empty.
        long? eid = long.TryParse(m.Groups["eid"].Value, out var e) ? e : null;

        // prefer NewOwner if present (changed), else owner
        var name = m.Groups["newname"].Success ? m.Groups["newname"].Value.Trim() : m.Groups["name"].Value.Trim();
        // For a change the new owner wins; if neither clause matched, name and sid are empty and
        // end up null on the event.
        var sid = m.Groups["newsid"].Success ? m.Groups["newsid"].Value.Trim() : m.Groups["sid"].Value.Trim();

        var action = m.Groups["action"].Value.Trim();
        // Any action other than changed, that is claimed, gets the claim title.
        var title = action.Equals("changed", StringComparison.OrdinalIgnoreCase)
            ? "Chest owner changed"
            : "Chest claimed";

        yield return new LogEvent
        {
            Timestamp = ts,
            Channel = channel,
            Type = LogEventType.ChestOwnership,
            X = x,
            Y = y,
            Z = z,
            Title = title,
            Details = $"ChestEntity: {eid} | Owner: {name} ({sid})",
            SteamId = string.IsNullOrWhiteSpace(sid) ? null : sid,
            PlayerName = string.IsNullOrWhiteSpace(name) ? null : name,
            EntityId = eid,
            SourceFile = Path.GetFileName(file),
            SourceLine = lineIndex,
            Raw = line
        };
    }
}
