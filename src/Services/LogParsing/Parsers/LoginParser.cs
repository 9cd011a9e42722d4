/*
 * Turns login channel lines into Login events that record login or logout, the player name,
 * SteamId, IP text and X/Y/Z position.
 */
using System.Text.RegularExpressions;
using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing.Parsers;

public sealed class LoginParser : ILogParser
{
    public bool CanHandleChannel(string channel) => channel.Equals("login", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expects a quoted block of IP, then SteamId:Name(number); the IP is any text without spaces,
    /// and the name may contain no parentheses.
    /// </summary>
    private static readonly Regex Rx = new(
        @"'\s*(?<ip>[^ ]+)\s+(?<sid>\d+):(?<name>[^()]+)\((?<upid>\d+)\)'\s+logged\s+(?<state>in|out)\s+at:\s+(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line)
    {
        if (!LogParseUtil.TryParseTimestamp(line, out var ts)) yield break;

        var m = Rx.Match(line);
        if (!m.Success) yield break;

        // A line without X= Y= Z= coordinates is dropped even when the pattern matched.
        if (!LogParseUtil.TryParseXYZ(line, out var x, out var y, out var z)) yield break;

        // in maps to Login and out to Logout, in any letter case.
        var state = m.Groups["state"].Value.Equals("in", StringComparison.OrdinalIgnoreCase) ? "Login" : "Logout";
        var name = m.Groups["name"].Value.Trim();
        var sid = m.Groups["sid"].Value.Trim();
        var ip = m.Groups["ip"].Value.Trim();

        yield return new LogEvent
        {
            Timestamp = ts,
            Channel = channel,
            Type = LogEventType.Login,
            X = x, Y = y, Z = z,
            Title = $"{state}: {name}",
            Details = $"SteamId: {sid} | IP: {ip}",
            SteamId = sid,
            PlayerName = name,
            SourceFile = Path.GetFileName(file),
            SourceLine = lineIndex,
            Raw = line
        };
    }
}
