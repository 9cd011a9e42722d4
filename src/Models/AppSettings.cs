namespace ScumDBTool.Models;

/// <summary>
/// App-Einstellungen inkl. regelbasierter Violation-Erkennung.
/// </summary>
public class AppSettings
{
    // FTP
    public string? FtpHost { get; set; }
    /// <summary>
    /// 21 is the standard FTP control port.
    /// </summary>
    public int FtpPort { get; set; } = 21;
    public string? FtpUser { get; set; }
    public string? FtpPassword { get; set; }
    public string? RemoteDbPath { get; set; }

    // Übertragungsprotokoll
    public TransferProtocol Protocol { get; set; }

    // UI-Sprache (de/en); leer = Systemsprache.
    public string? Language { get; set; }

    // Log-Viewer: Anzahl der Dateien, die je Log-Typ behalten werden (z. B. 10).
    public int LogsKeepPerType { get; set; } = 10;

    // Lizenz (optional)
    public string LicenseServerUrl { get; set; } = "https://license.example";
    public string LicenseKey { get; set; } = "";

    /// <summary>
    /// Optionaler Cache: letzte erfolgreiche Lizenz-Antwort (UTC).
    /// </summary>
    public DateTime? LastLicenseOkUtc { get; set; }

    /// <summary>
    /// Optionaler fester Remote-Pfad für ServerSettings.ini.
    /// </summary>
    public string RemoteServerSettingsPath { get; set; } = "";

    /// <summary>
    /// Initialised so that new settings, and files without this key, start with the default rules.
    /// </summary>
    public ViolationRulesSettings ViolationRules { get; set; } = new ViolationRulesSettings();
}

/// <summary>
/// Regelwerk für Auto-Violation.
/// </summary>
public class ViolationRulesSettings
{
    /// <summary>Min. Zustand in % unter Grund-Schwelle = Verstoß (Punkt-Items).</summary>
    public int BaseMinConditionPercent { get; set; } = 50;

    /// <summary>
    /// Fahrzeug-Modus (Flach mit einem Limit oder gestaffelte Tiers).
    /// </summary>
    public VehicleRuleMode VehicleMode { get; set; } = VehicleRuleMode.ExpertTiers;

    /// <summary>
    /// Unlike the other lists this one has no initialiser, so it stays null when absent.
    /// </summary>
    public List<VehiclePerPersonLimit>? VehiclePerPersonLimits { get; set; }

    // ── Flat-Mode: ein Max-Wert pro Kategorie ──
    public int MaxVehiclesSolo { get; set; } = 2;
    public int MaxVehiclesSquad { get; set; } = 6;
    /// <summary>
    /// The -1 defaults follow the "-1 = off" convention documented on the limits below.
    /// </summary>
    public int MaxPlanesSolo { get; set; } = -1;
    public int MaxPlanesSquad { get; set; } = -1;
    public int MaxBoatsSolo { get; set; } = -1;
    public int MaxBoatsSquad { get; set; } = -1;
    public int MaxFlagsSolo { get; set; } = -1;
    public int MaxFlagsSquad { get; set; } = -1;

    /// <summary>Max. Kisten pro Basis-Claim (-1 = aus)</summary>
    public int MaxChestsPerBase { get; set; } = -1;

    /// <summary>
    /// Max. „Wardrobe“-Items pro Claim: Cabinet Large mit BP_Cabinet_Large_Wood, Improvised Wardrobe mit BP_Wardrobe_Improvised_Wood,
    /// Kitchen-Element mit BP_Kitchen_Element (nur Items des zugeordneten Claims, nicht die ganze Map). -1 = aus
    /// </summary>
    public int MaxWardrobesPerBase { get; set; } = -1;

    /// <summary>Basis-Teil-Claims (Claim_Area_Child_*) ohne Fahne im gleichen KO-Quadrat. -1 = Check aus.</summary>
    public int BasesWithoutFlags { get; set; } = FeatureMode.Off;

    // ── Squad-Tiers: Limits nach tatsächlicher Gruppengröße ──
    public List<SquadTierLimit> VehicleSquadTiers { get; set; } = new();

    /// <summary>Wardrobe-Squad-Tiers: Limits nach tatsächlicher Gruppengröße. Liste leer = Flat-Mode (MaxWardrobesPerBase).</summary>
    public List<SquadTierLimit> WardrobeSquadTiers { get; set; } = new();

    /// <summary>Overrides für einzelne (oder mehrere) Zonen-Konfig-Namen; überschreiben zusätzlich die Flat/Squad-Regeln.</summary>
    public List<ZoneRuleOverride> ZoneOverrides { get; set; } = new();

    /// <summary>
    /// Substring-Check (Kurzname von "BP_..._C") für Wardrobe: im Owner-String steckt der Full-Name, im FTP-JSON oft kein Prefix.
    /// </summary>
    public Dictionary<string, bool> CabinetNeedles { get; set; } = new()
    {
        ["BP_Cabinet_Large_Wood"] = true,
        ["BP_Wardrobe_Improvised_Wood"] = true,
        ["BP_Kitchen_Element"] = true
    };
}

/// <summary>
/// Ein Eintrag einer Squad-Größen-Staffelung: bis zu dieser Squad-Größe (>-1) darf
/// maximal MaxValue an Fahrzeugen/Wardrobe pro Claim stehen. -1 = Check deaktiviert.
/// </summary>
public class SquadTierLimit
{
    /// <summary>
    /// SquadSize is the largest squad size this tier covers. A MaxValue of -1 turns the check off.
    /// </summary>
    public int SquadSize { get; set; }
    public int MaxValue { get; set; }

    /// <summary>
    /// Optionale Zonen-Konfig-Namen, für die dieser Tier gilt (Komma/Semikolon-getrennt, case-insensitive).
    /// Leer = alle Zonen. Beispiel: "Händler, Trader".
    /// </summary>
    public string? Zones { get; set; }
}

/// <summary>
/// Übertragungsprotokoll für den DB-Download. Ftp steht zuerst, damit Settings ohne diesen Key FTP bleiben.
/// </summary>
public enum TransferProtocol
{
    Ftp,
    Sftp
}

/// <summary>
/// Fahrzeug-Modus: gestaffelte Tiers (Experte) oder einfaches Limit pro Person und Fahrzeugtyp.
/// </summary>
public enum VehicleRuleMode
{
    ExpertTiers,
    PerPersonSimple
}

/// <summary>
/// Werte für int-Schalter wie BasesWithoutFlags (-1 = aus).
/// </summary>
public static class FeatureMode
{
    public const int Off = -1;
}

/// <summary>
/// Max. Anzahl eines Fahrzeugtyps pro Person (z. B. "Vehicle:BPC_Rager").
/// </summary>
public class VehiclePerPersonLimit
{
    public string VehicleClass { get; set; } = "";
    public int MaxPerPerson { get; set; }
}

/// <summary>
/// Regel-Override für einen Zonen-Konfig-Namen.
/// </summary>
public class ZoneRuleOverride
{
    public string ZoneConfigName { get; set; } = "";
}
