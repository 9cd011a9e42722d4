/*
 * Turns cached log files into LogEvent records for display. LoadAllEvents scans the Logs folder
 * under AppPaths.CacheDir, takes each file's channel from its name and reads lines as UTF-16. It
 * hands each line to TryParseLine, which strips the leading timestamp and dispatches by channel to
 * one regex parser per event kind. Lines that do not match, and channels without a parser, are
 * dropped silently. Reading stops at a cap on parsed events, and the result is sorted newest
 * first.
 */
using ScumDBTool.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ScumDBTool.Services;

public sealed class LogEventService
{
    /// <summary>
    /// Encoding.Unicode is UTF-16 little-endian; File.ReadLines still follows a byte order mark if
    /// a file starts with one.
    /// </summary>
    private static readonly Encoding LogEncoding = Encoding.Unicode;

    /// <summary>
    /// hardLimit caps parsed events, not lines or files. Because the check follows each Add, a
    /// limit of zero still returns one event if any line parses, and a negative limit throws when
    /// the list capacity is computed.
    /// </summary>
    public List<LogEvent> LoadAllEvents(int hardLimit = 20000)
    {
        string logsDir = Path.Combine(AppPaths.CacheDir, "Logs");
        // An absent folder yields an empty list; the folder is not created.
        if (!Directory.Exists(logsDir))
            return new List<LogEvent>();

        // Newest first by the timestamp after the channel in the file name (FTP names usually
        // include it), so the hard limit keeps the newest files of all channels.
        var files = Directory.EnumerateFiles(logsDir, "*.log", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => Path.GetFileName(f).Substring(GuessChannelFromFile(f).Length), StringComparer.Ordinal)
            .ToList();

        // Capacity stops at 5000 so a large limit does not preallocate the whole list; it grows
        // past that as needed.
        var results = new List<LogEvent>(capacity: Math.Min(hardLimit, 5000));

        // Sort key example: for login_<yyyy.MM.dd-HH.mm.ss>.log the key is the _<timestamp>.log
        // part. Because that timestamp is fixed-width and year-first, ordinal descending order
        // puts later files first across all channels.
        foreach (var file in files)
        {
            string channel = GuessChannelFromFile(file);

            IEnumerable<string> lines;
            try
            {
                // Only failures while opening the file are caught; the lines are read lazily in
                // the loop below, outside this try.
                lines = File.ReadLines(file, LogEncoding);
            }
            catch
            {
                continue;
            }

            foreach (var raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // SourceFile gets the bare file name, which also breaks ties between equal
                // timestamps in the final sort.
                if (!TryParseLine(raw, channel, src: Path.GetFileName(file), out var ev))
                    continue;

                results.Add(ev);

                // The limit counts parsed events across all files. Because files are taken newest
                // first, the limit keeps events from those files, and the last file may be cut
                // partway.
                if (results.Count >= hardLimit)
                    break;
            }

            // The inner break only leaves the current file; this check stops the remaining files.
            if (results.Count >= hardLimit)
                break;
        }

        // Default: newest first
        return results
            .OrderByDescending(x => x.Timestamp)
            .ThenBy(x => x.SourceFile, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ----------------- Parsing -----------------

    private static readonly Regex RxTs =
        new(@"^(?<ts>\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}):\s*(?<msg>.*)$", RegexOptions.Compiled);

    // vehicle_destruction
    private static readonly Regex RxVehicle = new(
        @"^\[(?<kind>[^\]]+)\]\s+(?<veh>[^.]+)\.\s+VehicleId:\s+(?<vid>\d+)\.\s+Owner:\s+(?<steam>\d+)\s+\((?<upid>\d+),\s*(?<name>[^)]+)\)\.\s+Location:\s+X=(?<x>-?\d+(\.\d+)?)\s+Y=(?<y>-?\d+(\.\d+)?)\s+Z=(?<z>-?\d+(\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // chest_ownership
    private static readonly Regex RxChest = new(
        @"^Chest\s+\(entity id:\s+(?<eid>\d+)\)\s+ownership\s+(?<kind>claimed|changed)\.\s+(Owner:\s+(?<steam>\d+)\s+\((?<upid>\d+),\s*(?<name>[^)]+)\)\.|Old owner:\s+(?<oldsteam>\d+)\s+\((?<oldupid>\d+),\s*(?<oldname>[^)]+)\)\s+->\s+New owner:\s+(?<steam2>\d+)\s+\((?<upid2>\d+),\s*(?<name2>[^)]+)\)\.)\s+Location:\s+X=(?<x>-?\d+(\.\d+)?)\s+Y=(?<y>-?\d+(\.\d+)?)\s+Z=(?<z>-?\d+(\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // login
    private static readonly Regex RxLogin = new(
        @"^'(?<ip>[^ ]+)\s+(?<steam>\d+):(?<name>[^()]+)\((?<upid>\d+)\)'\s+logged\s+(?<kind>in|out)\s+at:\s+X=(?<x>-?\d+(\.\d+)?)\s+Y=(?<y>-?\d+(\.\d+)?)\s+Z=(?<z>-?\d+(\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // violations
    private static readonly Regex RxViolation = new(
        @"^\[(?<kind>[^\]]+)\].*ServerLocation:\s+X=(?<sx>-?\d+(\.\d+)?)\s+Y=(?<sy>-?\d+(\.\d+)?)\s+Z=(?<sz>-?\d+(\.\d+)?)\s*,\s*ClientLocation:\s+X=(?<cx>-?\d+(\.\d+)?)\s+Y=(?<cy>-?\d+(\.\d+)?)\s+Z=(?<cz>-?\d+(\.\d+)?)\s*,\s*Distance:\s+(?<dist>-?\d+(\.\d+)?)\s+m,\s*User:\s*(?<uname>[^,]+)\s+\((?<upid>\d+),\s+(?<steam>\d+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // gameplay lockpick (minigame) - ok that we ignore others in that channel
    private static readonly Regex RxLockpick = new(
        @"^\[LogMinigame\]\s+\[(?<mini>[^\]]+)\]\s+User:\s+(?<name>[^ ]+)\s+\((?<upid>\d+),\s+(?<steam>\d+)\)\.\s+Success:\s+(?<succ>Yes|No)\.(.*?Location:\s+X=(?<x>-?\d+(\.\d+)?)\s+Y=(?<y>-?\d+(\.\d+)?)\s+Z=(?<z>-?\d+(\.\d+)?))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A line must be a timestamp, a colon and the message. RxTs only checks the digit layout, so
    /// the exact parse still rejects values such as month 13 or hour 25.
    /// </summary>
    private static bool TryParseLine(string line, string channel, string src, out LogEvent ev)
    {
        ev = null!;

        var m = RxTs.Match(line);
        if (!m.Success) return false;

        // timestamps appear as yyyy.MM.dd-HH.mm.ss
        if (!DateTime.TryParseExact(
                m.Groups["ts"].Value,
                "yyyy.MM.dd-HH.mm.ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var ts))
        {
            return false;
        }

        string msg = m.Groups["msg"].Value ?? "";

        // Channel names are compared case-sensitively, so a file named Login_... yields no events.
        // In the gameplay channel only lockpick minigame lines produce events.
        switch (channel)
        {
            case "vehicle_destruction":
                return TryVehicle(ts, msg, src, line, out ev);

            case "chest_ownership":
                return TryChest(ts, msg, src, line, out ev);

            case "login":
                return TryLogin(ts, msg, src, line, out ev);

            case "violations":
                return TryViolation(ts, msg, src, line, out ev);

            case "gameplay":
                return TryLockpick(ts, msg, src, line, out ev);

            default:
                return false;
        }
    }

    /// <summary>
    /// The first id after Owner: is matched but not used; details show the name and the bracketed
    /// number. Example: kind Destroyed and vehicle Quad give the title [Destroyed] Quad.
    /// </summary>
    private static bool TryVehicle(DateTime ts, string msg, string src, string raw, out LogEvent ev)
    {
        ev = null!;
        var m = RxVehicle.Match(msg);
        if (!m.Success) return false;

        string kind = m.Groups["kind"].Value;
        string veh = m.Groups["veh"].Value.Trim();
        string owner = m.Groups["name"].Value.Trim();

        ev = new LogEvent
        {
            Type = LogEventType.VehicleDestruction,
            Timestamp = ts,
            Title = $"[{kind}] {veh}",
            Details = $"Owner: {owner} (#{m.Groups["upid"].Value}) • VehicleId: {m.Groups["vid"].Value}",
            X = ParseD(m.Groups["x"].Value),
            Y = ParseD(m.Groups["y"].Value),
            Z = ParseD(m.Groups["z"].Value),
            SourceFile = src,
            Raw = raw
        };
        return true;
    }

    private static bool TryChest(DateTime ts, string msg, string src, string raw, out LogEvent ev)
    {
        ev = null!;
        var m = RxChest.Match(msg);
        if (!m.Success) return false;

        bool claimed = m.Groups["kind"].Value.Equals("claimed", StringComparison.OrdinalIgnoreCase);

        string title = claimed ? "Chest ownership claimed" : "Chest ownership changed";
        string details;

        // The claimed/changed word picks the branch. Each branch reads the groups of one regex
        // alternative: Owner: (name, upid) or Old owner -> New owner (oldname, name2). Groups of
        // the alternative that did not match are empty strings.
        if (claimed)
        {
            string owner = m.Groups["name"].Value.Trim();
            details = $"Owner: {owner} (#{m.Groups["upid"].Value}) • EntityId: {m.Groups["eid"].Value}";
        }
        else
        {
            string oldOwner = m.Groups["oldname"].Value.Trim();
            string newOwner = m.Groups["name2"].Value.Trim();
            details = $"Old: {oldOwner} -> New: {newOwner} • EntityId: {m.Groups["eid"].Value}";
        }

        ev = new LogEvent
        {
            Type = LogEventType.ChestOwnership,
            Timestamp = ts,
            Title = title,
            Details = details,
            X = ParseD(m.Groups["x"].Value),
            Y = ParseD(m.Groups["y"].Value),
            Z = ParseD(m.Groups["z"].Value),
            SourceFile = src,
            Raw = raw
        };
        return true;
    }

    private static bool TryLogin(DateTime ts, string msg, string src, string raw, out LogEvent ev)
    {
        ev = null!;
        var m = RxLogin.Match(msg);
        if (!m.Success) return false;

        // The regex ignores case, so the captured word is lowered before comparing; anything other
        // than "in" counts as a logout.
        string kind = m.Groups["kind"].Value.ToLowerInvariant();
        string name = m.Groups["name"].Value.Trim();

        ev = new LogEvent
        {
            Type = LogEventType.Login,
            Timestamp = ts,
            Title = kind == "in" ? "Login" : "Logout",
            Details = $"{name} (#{m.Groups["upid"].Value}) • IP: {m.Groups["ip"].Value}",
            X = ParseD(m.Groups["x"].Value),
            Y = ParseD(m.Groups["y"].Value),
            Z = ParseD(m.Groups["z"].Value),
            SourceFile = src,
            Raw = raw
        };
        return true;
    }

    private static bool TryViolation(DateTime ts, string msg, string src, string raw, out LogEvent ev)
    {
        ev = null!;
        var m = RxViolation.Match(msg);
        if (!m.Success) return false;

        string kind = m.Groups["kind"].Value.Trim();
        string user = m.Groups["uname"].Value.Trim();
        string dist = m.Groups["dist"].Value.Trim();

        // Coordinates come from ServerLocation; the ClientLocation values are matched but not
        // stored. The distance stays as logged text, so 12.5 shows as Dist: 12.5 m.
        ev = new LogEvent
        {
            Type = LogEventType.Violation,
            Timestamp = ts,
            Title = kind,
            Details = $"{user} (#{m.Groups["upid"].Value}) • Dist: {dist} m",
            X = ParseD(m.Groups["sx"].Value),
            Y = ParseD(m.Groups["sy"].Value),
            Z = ParseD(m.Groups["sz"].Value),
            SourceFile = src,
            Raw = raw
        };
        return true;
    }

    /// <summary>
    /// Only lines of the form [LogMinigame] [name] User: ... Success: Yes|No. are parsed. The user
    /// name may not contain a space, because that group stops at the first one.
    /// </summary>
    private static bool TryLockpick(DateTime ts, string msg, string src, string raw, out LogEvent ev)
    {
        ev = null!;
        var m = RxLockpick.Match(msg);
        if (!m.Success) return false;

        string user = m.Groups["name"].Value.Trim();
        string succ = m.Groups["succ"].Value.Trim();
        string mini = m.Groups["mini"].Value.Trim();

        double? x = null, y = null, z = null;
        // The location part of RxLockpick is optional, so X, Y and Z stay null when it is absent,
        // and such events are rejected below. All three are set together, so checking X and Y is
        // enough.
        if (m.Groups["x"].Success && m.Groups["y"].Success && m.Groups["z"].Success)
        {
            x = ParseD(m.Groups["x"].Value);
            y = ParseD(m.Groups["y"].Value);
            z = ParseD(m.Groups["z"].Value);
        }

        ev = new LogEvent
        {
            Type = LogEventType.GameplayLockpick,
            Timestamp = ts,
            Title = $"{mini} ({succ})",
            Details = $"{user} (#{m.Groups["upid"].Value})",
            X = x,
            Y = y,
            Z = z,
            SourceFile = src,
            Raw = raw
        };

        // If location missing, it cant be plotted -> skip it
        if (ev.X == null || ev.Y == null) return false;
        return true;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point even after TrySetCulture sets a culture
    /// such as de-DE. Every caller passes a regex group of the form -?digits(.digits).
    /// </summary>
    private static double ParseD(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    private static string GuessChannelFromFile(string path)
    {
        // "login_2026.01.30-19.11.37.log" -> "login", "vehicle_destruction_2026.01.30-19.11.37.log" -> "vehicle_destruction"
        var name = Path.GetFileNameWithoutExtension(path) ?? "";
        // The name is cut at the last underscore, since kinds such as chest_ownership contain one
        // themselves. A name without one, or one that starts with one, is returned whole.
        int i = name.LastIndexOf('_');
        // This prefix is also removed to build the sort key in LoadAllEvents.
        return i > 0 ? name.Substring(0, i) : name;
    }
}
