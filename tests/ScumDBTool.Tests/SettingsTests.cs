using System.Text.Json;
using ScumDBTool.Models;
using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// The start (settings file, language) and the settings page's stores.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void LoadOrCreate_writes_defaults_on_first_run_and_repairs_LogsKeepPerType()
    {
        File.Delete(AppPaths.SettingsFile);

        var first = SettingsService.LoadOrCreate();

        Assert.True(File.Exists(AppPaths.SettingsFile));
        Assert.Equal(TransferProtocol.Ftp, first.Protocol);
        Assert.Equal(10, first.LogsKeepPerType);

        File.WriteAllText(AppPaths.SettingsFile, "{\"FtpHost\":\"h\",\"LogsKeepPerType\":0}");
        var repaired = SettingsService.LoadOrCreate();

        Assert.Equal(10, repaired.LogsKeepPerType);
        Assert.Equal("h", repaired.FtpHost);
        Assert.Contains("\"LogsKeepPerType\": 10", File.ReadAllText(AppPaths.SettingsFile));
    }

    private static AppSettings FullSettings() => new AppSettings
    {
        Protocol = TransferProtocol.Sftp,
        FtpHost = "127.0.0.1",
        FtpPort = 2222,
        FtpUser = "scum",
        FtpPassword = "pw",
        RemoteDbPath = "/SCUM.db",
        RemoteServerSettingsPath = "/ServerSettings.ini",
        Language = "en",
        LogsKeepPerType = 3,
        ViolationRules = new ViolationRulesSettings
        {
            VehicleMode = VehicleRuleMode.PerPersonSimple,
            VehiclePerPersonLimits = new() { new VehiclePerPersonLimit { VehicleClass = "Vehicle:BPC_Rager", MaxPerPerson = 2 } },
            WardrobeSquadTiers = new() { new SquadTierLimit { SquadSize = 2, MaxValue = 4, Zones = "PvP; Händler" } },
            ZoneOverrides = new() { new ZoneRuleOverride { ZoneConfigName = "PvP" } },
            BasesWithoutFlags = 1,
            MaxFlagsSolo = 1,
            CabinetNeedles = new() { ["BP_Kitchen_Element"] = false }
        }
    };

    [Fact]
    public void Both_stores_keep_every_setting_across_save_and_load()
    {
        var expected = JsonSerializer.Serialize(FullSettings());

        AppSettingsStore.Save(FullSettings());
        Assert.Equal(expected, JsonSerializer.Serialize(AppSettingsStore.Load()));

        SettingsService.Save(FullSettings());
        Assert.Equal(expected, JsonSerializer.Serialize(SettingsService.LoadOrCreate()));
    }

    [Fact]
    public void Localization_reads_the_shipped_lang_files_and_falls_back_to_german()
    {
        var loc = LocalizationService.Instance;
        loc.Init("en");

        Assert.Equal("FTP (port 21)", loc["settings.protocol.ftpHint"]);
        Assert.Equal("FTP", loc["settings.protocol.ftp"]);
        Assert.Equal("[[no.such.key]]", loc["no.such.key"]);

        loc.SetLanguage("de");
        Assert.Equal("Einfach: Pro Person (pro Fahrzeugtyp)", loc["settings.rules.vehicleModeHint.simple"]);
    }
}
