/*
 * Tests for FtpDbDownloadService.DownloadLatestAsync. Over FTP, a download fills the cache with
 * the database, the settings and admin INIs, and the download info, then syncs the logs. Only the
 * newest LogsKeepPerType files of each log kind stay. Over SFTP, the cache is filled but no logs
 * are fetched. The error test checks four failures: a blank host, a missing remote database, a
 * wrong SFTP password and an unexpected host key. Each must throw while the database already in
 * the cache stays as it was. Recorded progress must end at 1.0.
 */
using ScumDBTool.Models;
using ScumDBTool.Services;
using Xunit;

namespace ScumDBTool.Tests;

/// <summary>
/// "DB laden" / "Download testen": FtpDbDownloadService against the FTP and SFTP stand-ins.
/// </summary>
public class DownloadTests
{
    /// <summary>
    /// Every file a successful download must leave in the cache.
    /// </summary>
    private static readonly string[] CachedFiles =
    {
        AppPaths.LocalDbPath, AppPaths.LocalServerSettingsPath,
        AppPaths.LocalServerSettingsAdminUsersPath, AppPaths.LocalAdminUsersPath, AppPaths.DbInfoFile
    };

    [Fact]
    public async Task Ftp_download_fills_the_cache_and_syncs_and_cleans_the_logs()
    {
        TestEnv.FreshCache(withDb: false);
        var tree = TestEnv.NewServerTree();
        var logs = Path.Combine(TestEnv.StubRoot, tree, "SCUM/Saved/SaveFiles/Logs");
        var now = DateTime.UtcNow;
        // Two login logs and one gameplay log, last written 3, 1 and 2 hours ago. With
        // LogsKeepPerType = 1, only the login log from one hour ago and the single gameplay log
        // remain.
        foreach (var (name, hoursAgo) in new[] { ("login_2026.12.10-08.00.00.log", 3), ("login_2026.12.10-10.00.00.log", 1), ("gameplay_2026.12.10-09.00.00.log", 2) })
        {
            TestEnv.WriteLog(Path.Combine(logs, name), new[] { "2026.12.10-10.00.00: line" });
            File.SetLastWriteTimeUtc(Path.Combine(logs, name), now.AddHours(-hoursAgo));
        }
        // An older log of the same kind already in the cache is cleaned up as well.
        var localLogs = Directory.CreateDirectory(Path.Combine(AppPaths.CacheDir, "Logs")).FullName;
        TestEnv.WriteLog(Path.Combine(localLogs, "login_2026.01.01-00.00.00.log"), new[] { "old" });
        // Thirty days old and absent on the server, so only the cleanup can remove it.
        File.SetLastWriteTimeUtc(Path.Combine(localLogs, "login_2026.01.01-00.00.00.log"), now.AddDays(-30));

        var settings = TestEnv.FtpSettings(tree);
        settings.LogsKeepPerType = 1;
        var progress = new Recorder<double>();

        await new FtpDbDownloadService().DownloadLatestAsync(settings, progress);

        Assert.All(CachedFiles, f => Assert.True(File.Exists(f), f));
        Assert.NotNull(DbInfoService.LoadDownloadedAt());
        Assert.Equal(new[] { "gameplay_2026.12.10-09.00.00.log", "login_2026.12.10-10.00.00.log" },
            Directory.GetFiles(localLogs).Select(Path.GetFileName).OrderBy(n => n));
        // Only the final progress report is checked, not the steps before it.
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public async Task Sftp_download_fills_the_cache_without_logs()
    {
        TestEnv.FreshCache(withDb: false);
        var tree = TestEnv.NewServerTree();
        TestEnv.CopySampleLogs(Path.Combine(TestEnv.StubRoot, tree, "SCUM/Saved/SaveFiles/Logs"));
        var progress = new Recorder<double>();

        await new FtpDbDownloadService().DownloadLatestAsync(TestEnv.SftpSettings(tree), progress);

        Assert.All(CachedFiles, f => Assert.True(File.Exists(f), f));
        // The Logs folder is not even created over SFTP.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.CacheDir, "Logs")));
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public async Task Download_errors_leave_the_cache_as_it_was()
    {
        TestEnv.FreshCache(withDb: false);
        File.WriteAllText(AppPaths.LocalDbPath, "previous");
        var tree = TestEnv.NewServerTree();

        var noHost = TestEnv.FtpSettings(tree);
        // A host of only whitespace counts as missing.
        noHost.FtpHost = " ";
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => new FtpDbDownloadService().DownloadLatestAsync(noHost));
        Assert.Equal("Host fehlt.", ex.Message);

        var missing = TestEnv.FtpSettings(tree);
        missing.RemoteDbPath = $"/{tree}/nothing/SCUM.db";
        await Assert.ThrowsAnyAsync<Exception>(() => new FtpDbDownloadService().DownloadLatestAsync(missing));
        // The failed download must neither replace the old database nor leave a settings file
        // behind.
        Assert.Equal("previous", File.ReadAllText(AppPaths.LocalDbPath));
        Assert.False(File.Exists(AppPaths.LocalServerSettingsPath));

        var wrongPassword = TestEnv.SftpSettings(tree);
        wrongPassword.FtpPassword = "wrong";
        // A login failure must arrive as UserMessageException with a readable message.
        var userEx = await Assert.ThrowsAsync<FtpDbDownloadService.UserMessageException>(
            () => new FtpDbDownloadService().DownloadLatestAsync(wrongPassword));
        Assert.Equal("SFTP Login fehlgeschlagen (User/Passwort falsch).", userEx.Message);
        Assert.Equal("previous", File.ReadAllText(AppPaths.LocalDbPath));

        // A host key other than the one remembered for host and port is refused.
        var knownHosts = Path.Combine(AppPaths.AppRoot, "known_hosts");
        // The entry is keyed by host and port and holds a different key from the server's, so the
        // connection is refused.
        File.WriteAllText(knownHosts, "127.0.0.1:2222 ssh-ed25519 AAAAothersHostKeyFingerprint\n");
        await Assert.ThrowsAsync<FtpDbDownloadService.UserMessageException>(
            () => new FtpDbDownloadService().DownloadLatestAsync(TestEnv.SftpSettings(tree)));
        // Removed so the remembered key does not reach later SFTP tests.
        File.Delete(knownHosts);
        Assert.Equal("previous", File.ReadAllText(AppPaths.LocalDbPath));
    }
}
