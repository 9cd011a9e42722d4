/*
 * Builds every local path under a per-user folder in LocalApplicationData, using a cache subfolder
 * for the downloaded database, the INI copies and the download-time file. Most members are
 * properties recomputed on each access. LocalServerSettingsPath, however, is a readonly field
 * computed once when the class is first used.
 */
using System.IO;

namespace ScumDBTool.Services;

public static class AppPaths
{
    // Local: %LOCALAPPDATA%\ScumDBTool
    public static string AppRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScumDBTool");

    public static string CacheDir => Path.Combine(AppRoot, "cache");
    public static string SettingsFile => Path.Combine(AppRoot, "settings.json");

    public static string LocalDbPath => Path.Combine(CacheDir, "SCUM.db");
    public static string DbInfoFile => Path.Combine(CacheDir, "dbinfo.json");
    /// <summary>
    /// Unlike its neighbours, this value is fixed at type initialization and is not recomputed.
    /// </summary>
    public static readonly string LocalServerSettingsPath = Path.Combine(CacheDir, "ServerSettings.ini");
    public static string LocalServerSettingsAdminUsersPath => Path.Combine(CacheDir, "ServerSettingsAdminUsers.ini");
    public static string LocalAdminUsersPath => Path.Combine(CacheDir, "AdminUsers.ini");
    // SFTP host keys per "host:port", remembered on first connect.
    public static string KnownHostsFile => Path.Combine(AppRoot, "known_hosts");
    

}
