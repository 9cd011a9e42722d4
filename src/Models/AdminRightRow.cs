namespace ScumDBTool.Models;

/// <summary>
/// Display row. Every text field defaults to empty, and only Extra may be null.
/// </summary>
public sealed class AdminRightRow
{
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";     // DB | ServerSettings | AdminUsers
    public string LevelOrRole { get; set; } = ""; // Access Level / Role Name
    public string? Extra { get; set; }           // optional (tags etc.)
}
