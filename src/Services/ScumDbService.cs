using Microsoft.Data.Sqlite;

namespace ScumDBTool.Services;

/// <summary>
/// Öffnet die lokal gecachte SCUM.db (AppPaths.LocalDbPath) nur lesend.
/// </summary>
public sealed class ScumDbService
{
    /// <summary>
    /// The caller owns the returned, already opened connection. A missing cache file throws, so
    /// every page that catches it shows the hint to load the DB first.
    /// </summary>
    public SqliteConnection OpenConnectionReadOnly()
    {
        var path = AppPaths.LocalDbPath;
        if (!File.Exists(path))
            throw new FileNotFoundException("Lokale SCUM.db nicht gefunden. Bitte zuerst \"DB laden\" ausführen.", path);

        var con = new SqliteConnection($"Data Source={path};Mode=ReadOnly;");
        con.Open();
        return con;
    }
}
