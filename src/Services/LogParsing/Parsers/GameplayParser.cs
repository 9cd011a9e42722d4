/*
 * Turns LogMinigame lines of the gameplay channel into lockpick events with the user name,
 * SteamId, success flag and X/Y/Z position.
 */
using System.Text.RegularExpressions;
using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing.Parsers;

public sealed class GameplayParser : ILogParser
{
    public bool CanHandleChannel(string channel) => channel.Equals("gameplay", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name may contain no parentheses; of the two numbers in the parentheses after it, the
    /// second is taken as the SteamId.
    /// </summary>
    private static readonly Regex Rx = new(
        @"\[LogMinigame\].*User:\s*(?<name>[^()]+)\s*\((?<upid>\d+),\s*(?<sid>\d+)\)\.\s*Success:\s*(?<ok>Yes|No).*Location:\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line)
    {
        if (!LogParseUtil.TryParseTimestamp(line, out var ts)) yield break;

        var m = Rx.Match(line);
        if (!m.Success) yield break;

        if (!LogParseUtil.TryParseXYZ(line, out var x, out var y, out var z)) yield break;

        var name = m.Groups["name"].Value.Trim();
        var sid = m.Groups["sid"].Value.Trim();
        // Only Yes, in any letter case, counts as success; No gives a fail title.
        var success = m.Groups["ok"].Value.Equals("Yes", StringComparison.OrdinalIgnoreCase);

        // Details holds the whole raw line, as no summary is built.
        yield return new LogEvent
        {
            Timestamp = ts,
            Channel = channel,
            Type = LogEventType.GameplayLockpick,
            X = x, Y = y, Z = z,
            Title = success ? $"Lockpick Success: {name}" : $"Lockpick Fail: {name}",
            Details = line,
            SteamId = sid,
            PlayerName = name,
            SourceFile = Path.GetFileName(file),
            SourceLine = lineIndex,
            Raw = line
        };
    }
}
