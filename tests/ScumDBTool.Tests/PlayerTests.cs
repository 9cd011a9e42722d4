using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "Spieler" and "Spielerliste" on the sample database.
/// </summary>
public class PlayerTests
{
    public PlayerTests() => TestEnv.FreshCache();

    [Fact]
    public void LoadByName_loads_a_unique_player_with_assets()
    {
        var res = new PlayerInfoService().LoadByName("Alpha", includeSquadAssets: false);

        Assert.Equal("ok", res.Reason);
        var p = res.Profile!;
        Assert.Equal((1, "76561198000000001", 15000L, 25L), (p.Upid, p.SteamId, p.Scummies, p.Gold));
        Assert.Equal("2026-12-05T18:00:00Z", res.LastDeathIso);
        Assert.Equal(("Wolves", 2), (res.Squad!.Name, res.Squad.Count));
        Assert.Equal("Cruiser", Assert.Single(res.Vehicles).VehicleName);
        Assert.Equal(new[] { "Vorratskiste", "Kleiderschrank" }, res.Containers.Select(c => c.ContainerName));
        Assert.Contains(res.Containers[0].Items, i => i.Class == "Nails" && i.Count == 2);
        Assert.Contains(res.EquippedItems, i => i.Class == "Jacket_Leather");
        Assert.Equal(10, Convert.ToInt32(res.SurvivalStats!["kills"]));

        // The gold card is held by Alpha's prisoner, the classic one lies on the map.
        var gold = res.BankCards.Single(c => c.CardType == "Gold");
        Assert.Equal(("BP_Prisoner_ES", 1, "Alpha"), (gold.HolderClass, gold.HolderOwnerUpid, gold.HolderOwnerName));
        var classic = res.BankCards.Single(c => c.CardType == "Classic");
        Assert.Equal((50000d, 60000d), (classic.X, classic.Y));
        Assert.Null(classic.HolderOwnerName);
    }

    [Fact]
    public void LoadByName_gives_candidates_no_match_or_squad_assets()
    {
        var svc = new PlayerInfoService();

        var multiple = svc.LoadByName("Alph", false);
        Assert.Equal("multiple", multiple.Reason);
        Assert.Equal(new[] { "Alpha Wolf", "Alpha" }, multiple.Candidates.Select(c => c.Name));

        Assert.Equal("no_match", svc.LoadByName("Zulu", false).Reason);
        Assert.Equal("Charlie", svc.LoadByName("76561198000000004", false).Profile!.Name);

        var withSquad = svc.LoadByName("Alpha", includeSquadAssets: true);
        Assert.Equal(new[] { 1, 3 }, withSquad.OwnerUpids.OrderBy(x => x));
        Assert.Contains(withSquad.Containers, c => c.ContainerName == "Werkzeugkiste");
    }

    [Fact]
    public void Chests_and_vehicle_contents_are_read_from_the_entities()
    {
        var svc = new PlayerInfoService();

        var chests = svc.LoadPlayerChests(new List<int> { 1, 3 });
        Assert.Equal(new long[] { 8001, 8002 }, chests.Select(c => c.ChestId).OrderBy(x => x));
        var own = chests.Single(c => c.ChestId == 8001);
        Assert.Equal(("Vorratskiste", "Alpha", 112000d, 96000d), (own.ChestName, own.OwnerName, own.X, own.Y));

        var tree = svc.LoadVehicleItemsTree("5001");
        Assert.Equal(new[] { "Fahrzeug-Inventar", "BP_Backpack_Small" }, tree.Select(c => c.ContainerName));
        Assert.Equal(("Water_Bottle", 2), (tree[0].Items[0].Class, tree[0].Items[0].Count));
        Assert.Equal("Apple", Assert.Single(tree[1].Items).Class);
        Assert.Empty(svc.LoadVehicleItemsTree("5002"));
    }

    [Fact]
    public void Player_list_has_squad_death_base_zone_and_currencies()
    {
        var svc = new PlayerListService(new ZoneQueryService(new ScumDbService()));

        var rows = svc.LoadAllPlayers(100);

        Assert.Equal(5, rows.Count);
        var alpha = rows.Single(r => r.Upid == 1);
        Assert.Equal(("76561198000000001", "Wolves", "2026-12-05T18:00:00Z", "2026-12-10 10:00:05"),
            (alpha.SteamId, alpha.SquadName, alpha.LastDeath, alpha.LastLogin));
        Assert.Equal((110000d, 95000d, "PvP", 15000L, 25L), (alpha.BaseX, alpha.BaseY, alpha.BaseZone, alpha.Scummies, alpha.Gold));
        Assert.Equal("Händler", rows.Single(r => r.Name == "Charlie").BaseZone);
        var bravo = rows.Single(r => r.Name == "Bravo");
        Assert.Equal(("", 300L), (bravo.BaseZone, bravo.Scummies));
        var delta = rows.Single(r => r.Name == "Delta");
        Assert.Equal(("Bears", "", (double?)null, 0L), (delta.SquadName, delta.LastDeath, delta.BaseX, delta.Gold));

        Assert.Equal(2, svc.LoadAllPlayers(2).Count);
    }

    [Fact]
    public void Online_players_come_from_the_newest_login_log()
    {
        var logs = Path.Combine(AppPaths.CacheDir, "Logs");
        TestEnv.CopySampleLogs(logs);

        var online = new OnlinePlayersService().GetOnlineSteamIdsFromNewestLog(logs);

        Assert.Equal(new[] { "76561198000000001" }, online);
    }

    [Fact]
    public void Pages_without_a_cached_db_get_the_load_first_message()
    {
        TestEnv.FreshCache(withDb: false);

        var ex = Assert.Throws<FileNotFoundException>(() => new ScumDbService().OpenConnectionReadOnly());
        Assert.Contains("DB laden", ex.Message);
        Assert.Throws<FileNotFoundException>(() => new PlayerListService(new ZoneQueryService(new ScumDbService())).LoadAllPlayers(10));
        Assert.Contains("DB laden", Assert.Throws<FileNotFoundException>(() => new PlayerInfoService().LoadByName("Alpha", false)).Message);
    }
}
