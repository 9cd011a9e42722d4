/*
 * Appends local-time-stamped lines to ftp_debug.log in the cache directory, and Clear empties it.
 * One lock serializes both methods, so writes from different worker threads do not interleave.
 */
using System;
using System.IO;
using System.Text;

namespace ScumDBTool.Services
{
    public static class FtpDebugLog
    {
        private static readonly object _lock = new();

        public static string LogPath => Path.Combine(AppPaths.CacheDir, "ftp_debug.log");

        public static void Clear()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(AppPaths.CacheDir);
                File.WriteAllText(LogPath, "");
            }
        }

        public static void Write(string msg)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(AppPaths.CacheDir);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}", Encoding.UTF8);
            }
        }
    }
}
