/*
 * Tests for the admin rights page and the elevated user editor. The admin tests copy two sample
 * INI files into a fresh cache. They then check the merged view with one row per SteamId, the raw
 * rows with one per source, and that IDs match regardless of case. The elevated user tests run
 * against a prepared server file tree reached over FTP. They step through the preflight checks
 * (backup present, backup recent, no WAL file), then load, insert and export the database. The
 * last test checks the FTP adapter's existence check and its overwrite of a local file.
 */
using ScumDBTool.Models;
using ScumDBTool.Services;
using ScumDBTool.ViewModels;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "Admin-Rechte" and "Elevated User".
/// </summary>
public class AdminTests
{
    /// <summary>
    /// Starting from FreshCache keeps INI files from an earlier test out of this one.
    /// </summary>
    private static void CacheSampleInis()
    {
        TestEnv.FreshCache();
        File.Copy(Path.Combine(TestEnv.Stubs, "Config", "ServerSettingsAdminUsers.ini"), AppPaths.LocalServerSettingsAdminUsersPath);
        File.Copy(Path.Combine(TestEnv.Stubs, "Config", "AdminUsers.ini"), AppPaths.LocalAdminUsersPath);
    }

    [Fact]
    public void Admin_page_unites_both_inis_and_the_db()
    {
        CacheSampleInis();

        var rows = new AdminRightsViewModel(new AdminRightsService(new ScumDbService())).UnionRows;

        // The expected IDs are in ascending order. The last ID appears in AdminUsers.ini and the
        // database but not in the server settings INI, as the check of rows[4] shows.
        Assert.Equal(new[] { "76561198000000001", "76561198000000002", "76561198000000004", "76561198000000005", "76561198000000099" },
            rows.Select(r => r.SteamId));
        var alpha = rows[0];
        // In the merged row, TagsText joins the tags with a comma and a space. LoadAll keeps the
        // raw comma list without spaces.
        Assert.Equal(("Alpha", true, true, true, "SetGodMode, RestartServer"),
            (alpha.ScumName, alpha.InServerSettings, alpha.InAdminUsers, alpha.InDb, alpha.TagsText));
        var unknown = rows[4];
        // A dash stands in for both a missing name and missing tags.
        Assert.Equal(("—", false, true, true, "—"), (unknown.ScumName, unknown.InServerSettings, unknown.InAdminUsers, unknown.InDb, unknown.TagsText));
    }

    [Fact]
    public void LoadAll_keeps_one_row_per_source_with_its_level()
    {
        CacheSampleInis();

        var rows = new AdminRightsService(new ScumDbService()).LoadAll();

        // Eight source rows collapse into the five merged rows of the test above. The first ID
        // alone gives three rows, one per source.
        Assert.Equal(8, rows.Count);
        Assert.Equal(3, rows.Count(r => r.Id == "76561198000000001"));
        Assert.Equal("3", rows.Single(r => r.Id == "76561198000000002").LevelOrRole);
        Assert.Equal("2", rows.Single(r => r.Id == "76561198000000005").LevelOrRole);
        var tagged = rows.Single(r => r.Id == "76561198000000001" && r.Source == "AdminUsers.ini");
        Assert.Equal(("true", "SetGodMode,RestartServer"), (tagged.LevelOrRole, tagged.Extra));
        Assert.Equal("true", rows.Single(r => r.Id == "76561198000000099" && r.Source == "SCUM.db:elevated_users").LevelOrRole);
    }

    [Fact]
    public void An_id_in_two_sources_with_other_casing_is_one_row()
    {
        TestEnv.FreshCache();
        // The two files differ only in casing. The merged row keeps the spelling from the server
        // settings INI and takes the tag from the brackets.
        File.WriteAllText(AppPaths.LocalServerSettingsAdminUsersPath, "admin01\n");
        File.WriteAllText(AppPaths.LocalAdminUsersPath, "ADMIN01[Moderator]\n");

        // The predicate picks the row that came from the INIs, so any rows the cached database
        // adds do not matter here.
        var row = Assert.Single(new AdminRightsService(new ScumDbService()).LoadUnion(), r => r.InServerSettings);

        Assert.Equal(("admin01", true, "Moderator"), (row.SteamId, row.InAdminUsers, row.TagsText));
    }

    private static ElevatedUserViewModel ViewModel(string tree)
        => new ElevatedUserViewModel(new ElevatedUserService(new FluentFtpServiceAdapter(TestEnv.FtpSettings(tree))));

    [Fact]
    public async Task Elevated_user_preflight_refuses_a_running_server_and_missing_or_old_backups()
    {
        var tree = TestEnv.NewServerTree();
        var save = Path.Combine(TestEnv.StubRoot, tree, "SCUM/Saved/SaveFiles");
        var vm = ViewModel(tree);

        // With no backup file beside SCUM.db, the first check stops the editor.
        await vm.InitializeAsync();
        Assert.StartsWith("❌ Kein Backup gefunden", vm.Status);

        var backup = Path.Combine(save, "SCUM_20261213100000.db-backup");
        File.Copy(Path.Combine(save, "SCUM.db"), backup);
        // A backup two hours old is rejected as too old.
        File.SetLastWriteTime(backup, DateTime.Now.AddHours(-2));
        await vm.InitializeAsync();
        Assert.StartsWith("❌ Backup ist zu alt", vm.Status);

        File.SetLastWriteTime(backup, DateTime.Now);
        // An empty SCUM.db-wal is enough to count the server as running, even with a fresh backup.
        // The database is then neither loaded nor editable.
        File.WriteAllText(Path.Combine(save, "SCUM.db-wal"), "");
        await vm.InitializeAsync();
        Assert.Equal("❌ Server läuft noch (SCUM.db-wal vorhanden). Bitte Server stoppen. SCUM.db wird nicht geladen.", vm.Status);
        Assert.False(vm.CanEdit);
        Assert.Null(vm.ElevatedUsers);
    }

    [Fact]
    public async Task Elevated_user_loads_the_db_adds_a_steam_id_and_exports()
    {
        var tree = TestEnv.NewServerTree();
        var save = Path.Combine(TestEnv.StubRoot, tree, "SCUM/Saved/SaveFiles");
        // A backup copied just now satisfies both backup checks, so loading goes ahead.
        File.Copy(Path.Combine(save, "SCUM.db"), Path.Combine(save, "SCUM_20261213120000.db-backup"));
        var vm = ViewModel(tree);

        await vm.InitializeAsync();

        Assert.True(vm.CanEdit, vm.Status);
        Assert.Equal(2, vm.ElevatedUsers!.Count);
        vm.NewSteamId = "76561198000000777";
        Assert.True(vm.AddSteamIdCommand.CanExecute(null));
        Assert.True(vm.SaveAndExportCommand.CanExecute(null));

        // AddSteamId and SaveAndExport show WPF message boxes, so their service calls are used here.
        var svc = new ElevatedUserService(new FluentFtpServiceAdapter(TestEnv.FtpSettings(tree)));
        svc.InsertElevatedUser(vm.LocalDbPath, vm.NewSteamId);
        // Inserting the same SteamId twice adds only one row: two users before plus one gives
        // three.
        svc.InsertElevatedUser(vm.LocalDbPath, vm.NewSteamId);
        Assert.Equal(3, svc.LoadElevatedUsers(vm.LocalDbPath).Count);

        var exported = svc.ExportToDownloads(vm.LocalDbPath);
        // The export lands in the Downloads folder under HOME and must be a byte-identical copy of
        // the local database.
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "SCUM.db"), exported);
        Assert.Equal(File.ReadAllBytes(vm.LocalDbPath), File.ReadAllBytes(exported));
    }

    [Fact]
    public async Task Ftp_adapter_tells_missing_files_and_replaces_an_older_local_copy()
    {
        var tree = TestEnv.NewServerTree();
        var ftp = new FluentFtpServiceAdapter(TestEnv.FtpSettings(tree));

        Assert.True(await ftp.FileExistsAsync("SCUM.db"));
        Assert.False(await ftp.FileExistsAsync("SCUM.db-wal"));

        var local = Path.Combine(TestEnv.Temp, "SCUM.db");
        // The local file has other content, so the download must overwrite it rather than keep it.
        File.WriteAllText(local, "older");
        await ftp.DownloadFileAsync("SCUM.db", local);
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnv.StubRoot, tree, "SCUM/Saved/SaveFiles/SCUM.db")), File.ReadAllBytes(local));
    }
}
