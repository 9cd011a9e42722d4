using ScumDBTool.Models;
using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "Fahrzeuge (Karte)", "Fahrzeugdetails" and the vehicle counts.
/// </summary>
public class VehicleTests
{
    public VehicleTests() => TestEnv.FreshCache();

    private static List<VehicleRow> ListAll(bool onlyEmpty = false, string q = "")
    {
        using var con = new ScumDbService().OpenConnectionReadOnly();
        return new ScumVehicleService().ListAllVehicles(con, onlyEmpty, q);
    }

    [Fact]
    public void ListAllVehicles_resolves_names_owners_and_positions()
    {
        var all = ListAll();

        Assert.Equal(9, all.Count);
        var first = all[0];
        Assert.Equal((5001L, "Rager", 4, "Charlie", false), (first.VehicleEntityId, first.VehicleName, first.OwnerUserProfileId, first.OwnerName, first.IsEmpty));
        Assert.Equal((10000d, 20000d), (first.X, first.Y));
        Assert.Null(all.Single(v => v.VehicleEntityId == 5008).X);
        Assert.Equal(new long[] { 5008, 5009 }, ListAll(onlyEmpty: true).Select(v => v.VehicleEntityId));
        Assert.Equal(new long[] { 5001, 5002, 5003 }, ListAll(q: "charlie").Select(v => v.VehicleEntityId));
    }

    [Fact]
    public void Vehicle_counts_of_db_and_server_settings()
    {
        using (var con = new ScumDbService().OpenConnectionReadOnly())
        {
            var svc = new ScumVehicleService();
            Assert.Equal(9, svc.TotalVehicleCount(con));
            Assert.Equal(new Dictionary<string, int> { ["Cruiser"] = 1, ["Dirtbike"] = 1, ["Laika"] = 3, ["MountainBike"] = 1, ["Rager"] = 3 },
                svc.VehicleTypeCounts(con));
        }

        var ini = Path.Combine(TestEnv.Stubs, "Config", "ServerSettings.ini");
        Assert.Equal(12, ServerSettingsService.TryGetTotalMaxVehicles(ini));
        Assert.Equal(5, ServerSettingsService.GetMaxAmountByType(ini)["Rager"]);

        var plain = Path.Combine(TestEnv.Temp, "plain.ini");
        File.WriteAllText(plain, "[World]\nscum.MaxAllowedZombies=64\n");
        Assert.Null(ServerSettingsService.TryGetTotalMaxVehicles(plain));
        Assert.Empty(ServerSettingsService.GetMaxAmountByType(plain));
    }

    [Fact]
    public void Detail_list_filters_by_type_text_and_empty_and_resets()
    {
        var vm = new VehiclesDetailListViewModel(ListAll());

        Assert.Equal(new[] { "Alle Fahrzeuge (9)", "Cruiser — 1", "Dirtbike — 1", "Laika — 3", "MountainBike — 1", "Rager — 3" }, vm.VehicleTypes);
        Assert.Equal(9, vm.FilteredCount);

        vm.SelectedVehicleType = "Laika — 3";
        vm.ApplyFiltersCommand.Execute(null);
        Assert.Equal(3, vm.FilteredCount);

        vm.Query = "charlie";
        vm.ApplyFiltersCommand.Execute(null);
        Assert.Equal(5003, Assert.Single(vm.Vehicles).VehicleEntityId);

        vm.ResetCommand.Execute(null);
        Assert.Equal((9, "Alle Fahrzeuge (9)", ""), (vm.FilteredCount, vm.SelectedVehicleType, vm.Query));

        vm.OnlyEmpty = true;
        vm.ApplyFiltersCommand.Execute(null);
        Assert.All(vm.Vehicles, v => Assert.True(v.IsEmpty));
        Assert.Equal(2, vm.FilteredCount);
    }

    [Fact]
    public void Copy_commands_need_a_selected_vehicle()
    {
        var vm = new VehiclesDetailListViewModel(ListAll());

        Assert.False(vm.CopyEntityIdCommand.CanExecute(null));
        Assert.False(vm.CopyDestroyCmdCommand.CanExecute(null));

        vm.SelectedVehicle = vm.Vehicles[0];
        Assert.True(vm.CopyEntityIdCommand.CanExecute(null));
        Assert.True(vm.CopyDestroyCmdCommand.CanExecute(null));
    }
}
