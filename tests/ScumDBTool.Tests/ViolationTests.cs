using ScumDBTool.Models;
using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "Verstöße": each list of ViolationQueryService on the sample database, and the rule helpers.
/// </summary>
public class ViolationTests
{
    private static readonly string[] Needles = { "BP_Cabinet_Large_Wood", "BP_Wardrobe_Improvised_Wood", "BP_Kitchen_Element" };

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; the flag test
    /// inserts a row that later tests must not see.
    /// </summary>
    public ViolationTests() => TestEnv.FreshCache();

    private static ViolationQueryService Service(ViolationRulesSettings rules)
    {
        var db = new ScumDbService();
        return new ViolationQueryService(db, new AppSettings { ViolationRules = rules }, new ZoneQueryService(db));
    }

    [Fact]
    public void Cabinets_over_the_zone_tier_carry_the_base_position()
    {
        // Base 100 (PvP, squad of 2): 4 cabinets, 3 allowed. Base 200 (no zone): 2 of 3.
        // Base 300 (Händler, solo): the zone-bound tier allows none, so its 1 cabinet is over.
        var rules = new ViolationRulesSettings
        {
            WardrobeSquadTiers = new()
            {
                new SquadTierLimit { SquadSize = 1, MaxValue = 0, Zones = "händler" },
                new SquadTierLimit { SquadSize = 2, MaxValue = 3 }
            }
        };

        var rows = Service(rules).LoadCabinetViolations(Needles).OrderBy(r => r.BaseId).ToList();

        Assert.Equal(new[] { 100, 300 }, rows.Select(r => r.BaseId));
        Assert.Equal((4, 3, 1, 2, "PvP", "Wolves"), (rows[0].Cabinets, rows[0].Allowed, rows[0].OverBy, rows[0].Players, rows[0].ZoneName, rows[0].SquadName));
        Assert.Equal((110000d, 95000d), (rows[0].BaseX, rows[0].BaseY));
        Assert.Equal(("Händler", 0), (rows[1].ZoneName, rows[1].Allowed));

        Assert.Empty(Service(rules).LoadCabinetViolations(Array.Empty<string>()));
        // A single size-5 tier also covers smaller squads, and -1 turns the limit off, so no base
        // is reported.
        var disabled = new ViolationRulesSettings { WardrobeSquadTiers = new() { new SquadTierLimit { SquadSize = 5, MaxValue = -1 } } };
        Assert.Empty(Service(disabled).LoadCabinetViolations(Needles));
        // Default rules have no tiers, so no cabinet limit applies.
        Assert.Empty(Service(new ViolationRulesSettings()).LoadCabinetViolations(Needles));
    }

    [Fact]
    public void Flag_groups_over_their_limit()
    {
        var row = Assert.Single(Service(new ViolationRulesSettings { MaxFlagsSolo = 1, MaxFlagsSquad = 1 }).LoadFlagViolations());
        Assert.Equal(("Solo: Charlie", 2, 1, 1), (row.GroupLabel, row.Flags, row.Allowed, row.OverBy));

        // Default flag limits report nobody.
        Assert.Empty(Service(new ViolationRulesSettings()).LoadFlagViolations());

        // A second Wolves member places a flag: the squad's flags are counted together.
        TestEnv.Exec(AppPaths.LocalDbPath, "INSERT INTO base_element VALUES (1008, 100, 'BP_Base_Flag_C', 3, 1.0);");
        var squad = Assert.Single(Service(new ViolationRulesSettings { MaxFlagsSquad = 1 }).LoadFlagViolations());
        Assert.Equal(("Squad: Wolves", 2, 1), (squad.GroupLabel, squad.Flags, squad.OverBy));
    }

    [Fact]
    public void Vehicle_owners_over_solo_and_squad_tier_limits()
    {
        var rules = new ViolationRulesSettings
        {
            VehicleMode = VehicleRuleMode.ExpertTiers,
            MaxVehiclesSolo = 2,
            VehicleSquadTiers = new() { new SquadTierLimit { SquadSize = 2, MaxValue = 2 } }
        };

        var rows = Service(rules).LoadVehicleViolations(rules).OrderBy(r => r.GroupLabel).ToList();

        Assert.Equal(new[] { "Solo: Charlie", "Squad: Bears" }, rows.Select(r => r.GroupLabel));
        Assert.Equal((3, 2, 1), (rows[0].BaseUsed, rows[0].BaseAllowed, rows[0].OverBy));
        Assert.Equal((3, 2, 2, 1), (rows[1].BaseUsed, rows[1].BaseAllowed, rows[1].Players, rows[1].OverBy));

        // -1 turns the solo limit off.
        rules.MaxVehiclesSolo = -1;
        // With the solo limit off, Charlie (3 of 2) is no longer reported.
        Assert.Equal("Squad: Bears", Assert.Single(Service(rules).LoadVehicleViolations(rules)).GroupLabel);
    }

    [Fact]
    public void Vehicle_owners_over_per_person_class_limits()
    {
        var rules = new ViolationRulesSettings
        {
            VehicleMode = VehicleRuleMode.PerPersonSimple,
            VehiclePerPersonLimits = new[] { "Rager", "Laika", "Dirtbike", "Cruiser" }
                .Select(c => new VehiclePerPersonLimit { VehicleClass = "Vehicle:BPC_" + c, MaxPerPerson = 1 })
                .ToList()
        };

        // Only the Rager class is exceeded (2 of 1), and the label appends the class after a dash.
        var row = Assert.Single(Service(rules).LoadVehicleViolations(rules));

        Assert.Equal(("Solo: Charlie — Vehicle:BPC_Rager", 2, 1, 1), (row.GroupLabel, row.BaseUsed, row.BaseAllowed, row.OverBy));
    }

    [Fact]
    public void Bases_below_the_minimum_condition_and_without_flag()
    {
        var svc = Service(new ViolationRulesSettings());

        // The threshold is a fraction, while AvgPct is a whole percent: 35 is below 0.5 but not
        // below 0.3.
        var weak = Assert.Single(svc.LoadBaseHealthViolations(0.5));
        Assert.Equal((200, 35, "Bears", -200000d, 50000d), (weak.BaseId, weak.AvgPct, weak.SquadName, weak.BaseX, weak.BaseY));
        Assert.Empty(svc.LoadBaseHealthViolations(0.3));

        // The owner is the highest element owner of the base.
        var noFlag = Assert.Single(svc.LoadBasesWithoutFlagViolations());
        Assert.Equal((200, 4, "Delta", -200000d), (noFlag.BaseId, noFlag.Elements, noFlag.OwnerName, noFlag.BaseX));
    }

    [Fact]
    public void Tier_helper_picks_the_covering_tier()
    {
        var tiers = new List<SquadTierLimit>
        {
            new() { SquadSize = 4, MaxValue = 8 },
            new() { SquadSize = 1, MaxValue = 2 },
            new() { SquadSize = 2, MaxValue = 4 }
        };

        // With no tiers, the fallback value is returned.
        Assert.Equal(7, RuleTierHelper.AllowedForPlayers(new List<SquadTierLimit>(), 3, 7));
        Assert.Equal(2, RuleTierHelper.AllowedForPlayers(tiers, 1, 7));
        // Tier order does not matter. Three players take the smallest tier at or above them, which
        // is size 4.
        Assert.Equal(8, RuleTierHelper.AllowedForPlayers(tiers, 3, 7));
        // Nine players exceed every tier and get the largest one.
        Assert.Equal(8, RuleTierHelper.AllowedForPlayers(tiers, 9, 7));
    }

    [Fact]
    public void Zone_tier_helper_filters_by_zone_and_reports_disabled()
    {
        var tiers = new List<SquadTierLimit>
        {
            new() { SquadSize = 2, MaxValue = 1, Zones = "PvP; Händler" },
            new() { SquadSize = 2, MaxValue = -1, Zones = "Outpost ,Trader" }
        };

        // Zone names match without regard to case, and both ';' and ',' separate them with
        // surrounding spaces trimmed.
        Assert.Equal(1, RuleTierHelper.AllowedForPlayersInZoneOrDisabled(tiers, 2, "händler", 10));
        // -1 is passed back as is, not replaced by the fallback, so callers can treat the rule as
        // off.
        Assert.Equal(-1, RuleTierHelper.AllowedForPlayersInZoneOrDisabled(tiers, 2, "TRADER", 10));
        // A zone named by no tier falls back to 10.
        Assert.Equal(10, RuleTierHelper.AllowedForPlayersInZoneOrDisabled(tiers, 2, "PvE", 10));
        Assert.Equal(10, RuleTierHelper.AllowedForPlayersInZoneOrDisabled(tiers, 2, null, 10));
        // A blank Zones list applies everywhere, even to a point with no zone, and size 3 covers
        // two players.
        tiers.Add(new SquadTierLimit { SquadSize = 3, MaxValue = 5, Zones = " " });
        Assert.Equal(5, RuleTierHelper.AllowedForPlayersInZoneOrDisabled(tiers, 2, null, 10));
    }

    [Fact]
    public void Zone_name_for_a_point_inside_and_outside_a_region()
    {
        var zones = new ZoneQueryService(new ScumDbService());

        Assert.Equal("PvP", zones.GetZoneConfigNameForWorldPos(110000, 95000));
        Assert.Equal("Händler", zones.GetZoneConfigNameForWorldPos(-300000, -295000));
        // Base 200 lies outside every region, matching its "no zone" case above.
        Assert.Null(zones.GetZoneConfigNameForWorldPos(-200000, 50000));
        Assert.Equal(new[] { "Händler", "PvP" }, zones.LoadZoneConfigNames(mapId: 1));
    }
}
