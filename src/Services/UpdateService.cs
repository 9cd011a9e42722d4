using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using ScumDBTool.Models;

namespace ScumDBTool.Services;

/// <summary>
/// Update-Check gegen latest.json. Best effort: jeder Fehler ergibt null.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient _http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public static string GetCurrentVersion()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    public async Task<UpdateInfo?> GetLatestAsync(string url)
    {
        try
        {
            var json = await _http.GetStringAsync(url);
            return JsonSerializer.Deserialize<UpdateInfo>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// False for a missing or unparseable version, so a bad answer never shows the badge.
    /// </summary>
    public static bool IsNewer(string? version)
        => Version.TryParse(version, out var latest)
           && Version.TryParse(GetCurrentVersion(), out var current)
           && latest > current;
}
