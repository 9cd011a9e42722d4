/*
 * Holds one SteamId's merged admin-rights view: which of the three sources list it, plus its
 * display tags.
 */
namespace ScumDBTool.Models;

public sealed class AdminRightsUnionRow
{
    public string SteamId { get; set; } = "";
    public string ScumName { get; set; } = "";

    public bool InServerSettings { get; set; }
    public bool InAdminUsers { get; set; }
    public bool InDb { get; set; }

    // z.B. ["Server Admin", "DB Admin"]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Shows a dash when there are no tags.
    /// </summary>
    public string TagsText => Tags.Count == 0 ? "—" : string.Join(", ", Tags);
}
