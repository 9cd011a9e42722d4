/*
 * Loads and saves AppSettings as indented JSON in a settings.json file under the user's
 * application-data folder.
 */
using System.Text.Json;

namespace ScumDBTool.Models;

public static class AppSettingsStore
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ScumDBTool");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        // A missing file, any read or parse failure, or JSON that deserializes to null all give
        // default settings instead of an error.
        try
        {
            if (!File.Exists(FilePath))
                return new AppSettings();

            var json = File.ReadAllText(FilePath);
            var s = JsonSerializer.Deserialize<AppSettings>(json);
            return s ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        // The folder is created first because WriteAllText does not create directories; errors
        // here are not caught and reach the caller.
        Directory.CreateDirectory(Folder);

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(FilePath, json);
    }
}
