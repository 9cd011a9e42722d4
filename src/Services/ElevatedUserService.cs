/*
 * Works with the server's files through IFtpService. PreflightAsync checks the remote listing, and
 * DownloadScumDbAsync fetches SCUM.db to a local path. LoadElevatedUsers and InsertElevatedUser
 * read and add rows in that local copy's elevated_users table, and ExportToDownloads copies the
 * copy to the user's Downloads folder. None of these methods calls PreflightAsync or checks its
 * result.
 */
using ScumDBTool.Models;
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ScumDBTool.Services;

public sealed class ElevatedUserService
{
    private readonly IFtpService _ftp;

    public sealed class PreflightResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public FtpFileInfo? LatestBackup { get; set; }
    }

    public ElevatedUserService(IFtpService ftp)
    {
        _ftp = ftp;
    }

    public async Task<PreflightResult> PreflightAsync()
    {
        // Lists the FTP root (an empty path), where SCUM.db and its side files are expected.
        var files = await _ftp.ListFilesAsync("");

        bool hasWal = files.Any(f => string.Equals(f.Name, "SCUM.db-wal", StringComparison.OrdinalIgnoreCase));
        bool hasShm = files.Any(f => string.Equals(f.Name, "SCUM.db-shm", StringComparison.OrdinalIgnoreCase));

        // A -wal or -shm file next to SCUM.db is taken to mean the server is still running, and
        // the check stops here.
        if (hasWal || hasShm)
        {
            var which = (hasWal && hasShm) ? "SCUM.db-wal und SCUM.db-shm" : hasWal ? "SCUM.db-wal" : "SCUM.db-shm";
            return new PreflightResult
            {
                Ok = false,
                Message = $"❌ Server läuft noch ({which} vorhanden). Bitte Server stoppen. SCUM.db wird nicht geladen."
            };
        }

        // Backups named SCUM_*.db-backup are sorted newest first, so index 0 is the most recent.
        var backups = files
            .Where(f => f.Name.StartsWith("SCUM_", StringComparison.OrdinalIgnoreCase)
                     && f.Name.EndsWith(".db-backup", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastModified)
            .ToList();

        if (backups.Count == 0)
        {
            return new PreflightResult
            {
                Ok = false,
                Message = "❌ Kein Backup gefunden (SCUM_*.db-backup). Bitte Server nochmals starten um ein Backup zu haben."
            };
        }

        var latest = backups[0];
        var age = DateTime.Now - latest.LastModified;

        // The strict comparison lets exactly one hour pass. Example: a backup 90 minutes old
        // fails, and the message reports "90 Minuten".
        if (age > TimeSpan.FromHours(1))
        {
            return new PreflightResult
            {
                Ok = false,
                LatestBackup = latest,
                Message = $"❌ Backup ist zu alt ({Math.Floor(age.TotalMinutes)} Minuten). Bitte Server nochmals starten um ein frisches Backup zu haben."
            };
        }

        return new PreflightResult
        {
            Ok = true,
            LatestBackup = latest,
            Message = $"✅ Checks OK. Letztes Backup: {latest.Name} ({latest.LastModified:G})"
        };
    }

    public async Task DownloadScumDbAsync(string localPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        // sicherstellen, dass keine alte Datei gelockt ist / alte DB aus falschem Pfad
        if (File.Exists(localPath))
            File.Delete(localPath);

        // Downloads the remote SCUM.db from the FTP root to the local path.
        await _ftp.DownloadFileAsync("SCUM.db", localPath);
    }

    public DataView LoadElevatedUsers(string localDbPath)
    {
        // Mode=ReadWrite opens an existing file without creating one. Pooling=False releases the
        // file handle on close, so the file can be copied or deleted afterwards.
        using var cmd = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={localDbPath};Mode=ReadWrite;Pooling=False;");
        cmd.Open();

        using var select = cmd.CreateCommand();
        select.CommandText = "SELECT * FROM elevated_users ORDER BY user_id;";

        using var reader = select.ExecuteReader();

        var dt = new DataTable();
        // DataTable.Load copies all rows into memory, so the returned view remains usable after
        // the connection is disposed.
        dt.Load(reader);

        cmd.Close();
        return dt.DefaultView;
    }


    public void InsertElevatedUser(string localDbPath, string steamId)
    {
        using var con = new SqliteConnection($"Data Source={localDbPath};Mode=ReadWrite;Pooling=False;");
        con.Open();

        // Adding an ID that is already present does nothing, so repeated calls are harmless.
        using (var exists = con.CreateCommand())
        {
            exists.CommandText = "SELECT 1 FROM elevated_users WHERE user_id = $id LIMIT 1;";
            exists.Parameters.AddWithValue("$id", steamId);

            if (exists.ExecuteScalar() != null)
                return; // schon vorhanden
        }

        using var cmd = con.CreateCommand();
        // Only user_id is written; every other column takes its default.
        cmd.CommandText = "INSERT INTO elevated_users (user_id) VALUES ($id);";
        cmd.Parameters.AddWithValue("$id", steamId);
        cmd.ExecuteNonQuery();

        con.Close();
    }

    public string ExportToDownloads(string localDbPath)
    {
        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");

        Directory.CreateDirectory(downloads);

        var exportPath = Path.Combine(downloads, "SCUM.db");
        // An existing SCUM.db in Downloads is overwritten. The returned path tells the caller
        // where the copy went.
        File.Copy(localDbPath, exportPath, overwrite: true);

        return exportPath;
    }
}
