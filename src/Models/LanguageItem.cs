namespace ScumDBTool.Models;

/// <summary>
/// Eintrag der Sprachauswahl (Code + Anzeigename).
/// </summary>
public sealed class LanguageItem
{
    /// <summary>
    /// Both values default to empty and are never null unless set to null.
    /// </summary>
    public string Code { get; set; } = "";
    public string Display { get; set; } = "";
}
