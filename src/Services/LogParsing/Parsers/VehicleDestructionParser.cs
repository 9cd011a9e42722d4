/*
 * Turns vehicle_destruction lines into VehicleDestruction events carrying the reason tag, vehicle
 * name, vehicle id, owner and X/Y/Z position.
 */
using System.Text.RegularExpressions;
using ScumDBTool.Models;

namespace ScumDBTool.Services.LogParsing.Parsers;

public sealed class VehicleDestructionParser : ILogParser
{
    public bool CanHandleChannel(string channel) => channel.Equals("vehicle_destruction", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the five bracketed tags listed are recognised; the vehicle name runs up to the first
    /// dot, so a name containing a dot does not match.
    /// </summary>
    private static readonly Regex Rx = new(
        @"\[(?<tag>Disappeared|Destroyed|VehicleInactiveTimerReached|Converted to item|Spawner removed - converted to item)\]\s+(?<veh>[^.]+)\.\s+VehicleId:\s*(?<vid>\d+)\.\s+Owner:\s*(?<sid>\d+)\s+\((?<upid>\d+),\s*(?<name>[^)]+)\)\.\s+Location:\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<LogEvent> ParseLine(string channel, string file, int lineIndex, string line)
    {
        if (!LogParseUtil.TryParseTimestamp(line, out var ts)) yield break;

        var m = Rx.Match(line);
        if (!m.Success) yield break;

        if (!LogParseUtil.TryParseXYZ(line, out var x, out var y, out var z)) yield break;

        var tag = m.Groups["tag"].Value.Trim();
        var veh = m.Groups["veh"].Value.Trim();
        // Null when the id overflows a long, which leaves the VehicleId in Details empty.
        long? eid = long.TryParse(m.Groups["vid"].Value, out var vid) ? vid : (long?)null;

        var sid = m.Groups["sid"].Value.Trim();
        var name = m.Groups["name"].Value.Trim();

        // Title joins tag and vehicle, so a line tagged [Destroyed] for BPC_Rager gives
        // "Destroyed: BPC_Rager".
        yield return new LogEvent
        {
            Timestamp = ts,
            Channel = channel,
            Type = LogEventType.VehicleDestruction,
            X = x, Y = y, Z = z,
            Title = $"{tag}: {veh}",
            Details = $"Owner: {name} ({sid}) | VehicleId: {eid}",
            SteamId = sid,
            PlayerName = name,
            EntityId = eid,
            SourceFile = Path.GetFileName(file),
            SourceLine = lineIndex,
            Raw = line
        };
    }
}
