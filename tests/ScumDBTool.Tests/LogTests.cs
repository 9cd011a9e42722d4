/*
 * Tests for LogEventService and the five log parsers, using the cached Logs folder and the sample
 * log files. LoadAllEvents must return events of every kind newest first and skip lines with a
 * missing or impossible timestamp. With a hard limit it must keep the events of the newest file.
 * The registry test hands each sample file's lines to the one parser that claims its channel and
 * checks the event kind and source position. The last tests pin the fields taken from single lines
 * and the three accepted timestamp forms.
 */
using ScumDBTool.Models;
using ScumDBTool.Services;
using ScumDBTool.Services.LogParsing;
using ScumDBTool.Services.LogParsing.Parsers;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "Map Replay" (LogEventService over the cached logs) and the log parsers.
/// </summary>
public class LogTests
{
    private static readonly string Logs = Path.Combine(AppPaths.CacheDir, "Logs");

    [Fact]
    public void LoadAllEvents_reads_all_five_log_kinds_newest_first()
    {
        TestEnv.FreshCache(withDb: false);
        TestEnv.CopySampleLogs(Logs);

        var events = new LogEventService().LoadAllEvents();

        // Eleven events across five kinds, two of them vehicle destructions.
        Assert.Equal(11, events.Count);
        Assert.Equal(
            new[] { LogEventType.Login, LogEventType.VehicleDestruction, LogEventType.ChestOwnership, LogEventType.Violation, LogEventType.GameplayLockpick },
            events.Select(e => e.Type).Distinct().OrderBy(t => t));
        // Matching a descending sort proves the list comes back newest first.
        Assert.Equal(events.OrderByDescending(e => e.Timestamp).Select(e => e.Timestamp), events.Select(e => e.Timestamp));
        var newest = events[0];
        Assert.Equal((LogEventType.GameplayLockpick, "LockpickingMinigame_C (No)", 111000d, 95500d),
            (newest.Type, newest.Title, newest.X, newest.Y));
        Assert.Equal(new DateTime(2026, 12, 10, 15, 0, 0), newest.Timestamp);
        Assert.Equal(2, events.Count(e => e.Type == LogEventType.VehicleDestruction));
    }

    [Fact]
    public void LoadAllEvents_skips_bad_timestamps_and_stops_at_the_hard_limit()
    {
        TestEnv.FreshCache(withDb: false);
        Directory.CreateDirectory(Logs);
        // Of these four lines, the first has no timestamp and the second has month 13, so only the
        // login and the logout count.
        TestEnv.WriteLog(Path.Combine(Logs, "login_2026.12.11-10.00.00.log"), new[]
        {
            "'127.0.0.1 76561198000000001:Alpha(1)' logged in at: X=1.0 Y=2.0 Z=3.0",
            "2026.13.40-10.00.00: '127.0.0.1 76561198000000001:Alpha(1)' logged in at: X=1.0 Y=2.0 Z=3.0",
            "2026.12.11-10.00.00: '127.0.0.1 76561198000000001:Alpha(1)' logged in at: X=1.0 Y=2.0 Z=3.0",
            "2026.12.11-11.00.00: '127.0.0.1 76561198000000001:Alpha(1)' logged out at: X=4.0 Y=5.0 Z=6.0"
        });

        // An older file of a channel whose name sorts after "login".
        TestEnv.WriteLog(Path.Combine(Logs, "violations_2026.12.01-10.00.00.log"), new[]
        {
            "2026.12.01-10.00.00: [Violation Kick] Teleport. ServerLocation: X=1.0 Y=2.0 Z=3.0, ClientLocation: X=1.0 Y=2.0 Z=3.0, Distance: 0.0 m, User: Alpha (1, 76561198000000001)"
        });

        var all = new LogEventService().LoadAllEvents();
        // The 11:00 logout comes before the 10:00 login, then the violation from the older file.
        // With hardLimit 1 the single result is the login, not the newer logout, so the limit cuts
        // while reading, before the sort by time.
        Assert.Equal(new[] { "Logout", "Login", "Violation Kick" }, all.Select(e => e.Title));
        Assert.Equal(4d, all[0].X);

        // The limit keeps the events of the newest file.
        Assert.Equal("Login", Assert.Single(new LogEventService().LoadAllEvents(hardLimit: 1)).Title);
    }

    /// <summary>
    /// One instance of each of the five parsers.
    /// </summary>
    private static LogParserRegistry Registry() => new(new ILogParser[]
    {
        new LoginParser(), new ChestOwnershipParser(), new VehicleDestructionParser(), new ViolationsParser(), new GameplayParser()
    });

    [Theory]
    [InlineData("login", typeof(LoginParser), LogEventType.Login)]
    [InlineData("chest_ownership", typeof(ChestOwnershipParser), LogEventType.ChestOwnership)]
    [InlineData("vehicle_destruction", typeof(VehicleDestructionParser), LogEventType.VehicleDestruction)]
    [InlineData("violations", typeof(ViolationsParser), LogEventType.Violation)]
    [InlineData("gameplay", typeof(GameplayParser), LogEventType.GameplayLockpick)]
    public void Registry_hands_each_log_line_to_its_parser(string channel, Type parserType, LogEventType type)
    {
        // Exactly one sample file per channel is expected, and its name must give the channel
        // back.
        var file = Directory.GetFiles(Path.Combine(TestEnv.Stubs, "Logs"), channel + "_*.log").Single();
        Assert.Equal(channel, LogParseUtil.GuessChannelFromFile(file));

        // Exactly one parser must claim each channel.
        var parser = Assert.Single(Registry().GetParsers(channel));
        Assert.IsType(parserType, parser);

        var lines = File.ReadAllLines(file);
        var events = lines.SelectMany((l, i) => parser.ParseLine(channel, file, i, l)).ToList();

        // The header line and the last line do not match the kind's pattern.
        Assert.Equal(lines.Length - 2, events.Count);
        Assert.All(events, e => Assert.Equal(type, e.Type));
        // If the non-matching header is the first line, events[1] comes from index 2. So
        // SourceLine is the index passed in, and SourceFile holds only the file name.
        Assert.Equal((2, Path.GetFileName(file)), (events[1].SourceLine, events[1].SourceFile));
    }

    [Fact]
    public void Parsers_read_the_fields_of_their_line()
    {
        var chest = new ChestOwnershipParser().ParseLine("chest_ownership", "c.log", 0,
            "2026.12.10-12.00.00: Chest (entity id: 8002) ownership changed. Old owner: 76561198000000001 (1, Alpha) -> New owner: 76561198000000003 (3, Alpha Wolf). Location: X=108000.0 Y=94000.0 Z=50.0").Single();
        // Player name and SteamId come from the new-owner side of the line. The entity id is
        // parsed as a long.
        Assert.Equal(("Chest owner changed", "Alpha Wolf", "76561198000000003", 8002L, 108000d),
            (chest.Title, chest.PlayerName, chest.SteamId, chest.EntityId, chest.X));

        var login = new LoginParser().ParseLine("login", "l.log", 0,
            "2026.12.10-10.00.05: '127.0.0.1 76561198000000001:Alpha(1)' logged out at: X=-1.5 Y=2 Z=3").Single();
        // Negative and integer coordinates are both accepted. The title carries the action and
        // name, and the details carry SteamId then IP.
        Assert.Equal(("Logout: Alpha", "SteamId: 76561198000000001 | IP: 127.0.0.1", -1.5, 2d, 3d),
            (login.Title, login.Details, login.X, login.Y, login.Z));

        var violation = new ViolationsParser().ParseLine("violations", "v.log", 0,
            "2026.12.10-10.20.00: [Violation Punishment] Speedhack. ServerLocation: X=5000.0, Y=6000.0, Z=100.0 User: Bravo (2, 76561198000000002)").Single();
        // This violation line separates the coordinates with commas, and the violations parser
        // still reads all three.
        Assert.Equal(("Violation Punishment: Bravo", 5000d, 6000d, 100d), (violation.Title, violation.X, violation.Y, violation.Z));

        // A channel that no parser claims gets an empty list.
        Assert.Empty(Registry().GetParsers("economy"));
    }

    [Fact]
    public void Timestamps_in_all_three_forms_and_positions_are_required()
    {
        var parser = new GameplayParser();
        const string rest = " [LogMinigame] [LockpickingMinigame_C] User: Alpha (1, 76561198000000001). Success: Yes. Location: X=1 Y=2 Z=3";

        // Three timestamp layouts must all give the same moment.
        Assert.Equal(new DateTime(2026, 12, 10, 10, 40, 0), parser.ParseLine("gameplay", "g.log", 0, "2026.12.10-10.40.00:" + rest).Single().Timestamp);
        Assert.Equal(new DateTime(2026, 12, 10, 10, 40, 0), parser.ParseLine("gameplay", "g.log", 0, "[2026-12-10 10:40:00]" + rest).Single().Timestamp);
        Assert.Equal(new DateTime(2026, 12, 10, 10, 40, 0), parser.ParseLine("gameplay", "g.log", 0, "10.12.2026 10:40:00" + rest).Single().Timestamp);
        // An impossible month drops the line instead of throwing.
        Assert.Empty(parser.ParseLine("gameplay", "g.log", 0, "2026.13.10-10.40.00:" + rest));
        // The gameplay parser needs space-separated coordinates. With commas the line gives no
        // event at all.
        Assert.Empty(parser.ParseLine("gameplay", "g.log", 0, "2026.12.10-10.40.00:" + rest.Replace("X=1 Y=2 Z=3", "X=1, Y=2, Z=3")));
    }
}
