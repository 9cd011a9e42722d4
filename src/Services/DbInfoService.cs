/*
 * Saves and reads back the local time at which the database was downloaded, stored as indented
 * JSON in the cache folder's DbInfoFile.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ScumDBTool.Services;

public static class DbInfoService
{
    private class DbInfo
    {
        public DateTime DownloadedAt { get; set; }
    }

    public static DateTime? LoadDownloadedAt()
    {
        // null means no download time was ever saved.
        if (!File.Exists(AppPaths.DbInfoFile))
            return null;

        var json = File.ReadAllText(AppPaths.DbInfoFile);
        var obj = JsonSerializer.Deserialize<DbInfo>(json);

        // A JSON document of literal null deserializes to null, which also yields null here.
        return obj?.DownloadedAt;
    }
    public static void SaveNow()
    {
        // Creates the cache folder first, since writing the file would fail if the folder were
        // missing.
        Directory.CreateDirectory(AppPaths.CacheDir);

        var info = new DbInfo
        {
            DownloadedAt = DateTime.Now
        };

        var json = JsonSerializer.Serialize(info, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(AppPaths.DbInfoFile, json);
    }
}
