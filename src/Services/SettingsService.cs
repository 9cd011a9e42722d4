/*
 * Loads the app settings from a JSON file and creates the app folders and a default file on first
 * run. It also repairs a non-positive LogsKeepPerType to 10 and saves that change.
 */
using System.IO;
using System.Text.Json;
using ScumDBTool.Models;

namespace ScumDBTool.Services
{
    public static class SettingsService
    {
        private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

        /// <summary>
        /// Deserialization does not pass Opts, so it uses the default case-sensitive property
        /// matching; a JSON literal null falls back to fresh defaults.
        /// </summary>
        public static AppSettings LoadOrCreate()
        {
            Directory.CreateDirectory(AppPaths.AppRoot);
            Directory.CreateDirectory(AppPaths.CacheDir);

            if (!File.Exists(AppPaths.SettingsFile))
            {
                var s = new AppSettings();
                if (s.LogsKeepPerType <= 0) s.LogsKeepPerType = 10;
                File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(s, Opts));
                return s;
            }

            var json = File.ReadAllText(AppPaths.SettingsFile);
            var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();

            if (settings.LogsKeepPerType <= 0)
            {
                settings.LogsKeepPerType = 10;
                Save(settings);
            }

            return settings;
        }

        public static void Save(AppSettings settings)
        {
            // Only the app root is created here, so Save works even when LoadOrCreate has not run
            // first.
            Directory.CreateDirectory(AppPaths.AppRoot);
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, Opts));
        }
    }
}
