/*
 * Plain mutable data rows: one kind per rule violation, plus records for zone regions and zone
 * configurations. None of them hold logic or check consistency between fields. String properties
 * start as empty strings rather than null.
 */
namespace ScumDBTool.Models;

/// <summary>
/// Basis mit mehr Schränken, als der Wardrobe-Tier ihrer Zone erlaubt.
/// </summary>
public sealed class CabinetViolationRow
{
    public int BaseId { get; set; }
    public int OwnerUpid { get; set; }
    public string OwnerName { get; set; } = "";
    public int SquadId { get; set; }
    public string SquadName { get; set; } = "";
    public int Players { get; set; }
    public int Cabinets { get; set; }
    public int Allowed { get; set; }
    /// <summary>
    /// Cabinets, Allowed and OverBy are independent setters, and nothing here keeps OverBy in line
    /// with the other two. Whoever fills the row must set all three.
    /// </summary>
    public int OverBy { get; set; }
    public string ZoneName { get; set; } = "";
    /// <summary>
    /// BaseX and BaseY are doubles, like the LocationX/LocationY and SizeX/SizeY of ZoneRegion,
    /// which ZoneName relates to.
    /// </summary>
    public double BaseX { get; set; }
    public double BaseY { get; set; }
}

/// <summary>
/// Solo-Spieler oder Squad mit mehr Flaggen als erlaubt.
/// </summary>
public sealed class FlagViolationRow
{
    /// <summary>
    /// GroupKey and GroupType are free strings, not an enum, so any value set by the filler passes
    /// through unchecked.
    /// </summary>
    public string GroupKey { get; set; } = "";
    public string GroupType { get; set; } = "";
    public int SquadId { get; set; }
    public string SquadName { get; set; } = "";
    public int OwnerProfileId { get; set; }
    public string OwnerName { get; set; } = "";
    public string OwnerSteamId { get; set; } = "";
    public int Flags { get; set; }
    /// <summary>
    /// As in the cabinet row, Allowed and OverBy are stored as given and not derived from Flags.
    /// </summary>
    public int Allowed { get; set; }
    public int OverBy { get; set; }
    public string GroupLabel { get; set; } = "";
}

/// <summary>
/// Solo-Spieler oder Squad über dem Fahrzeug-Limit (Tiers oder pro Fahrzeugklasse).
/// </summary>
public sealed class VehicleViolationRow
{
    public string GroupKey { get; set; } = "";
    public string GroupLabel { get; set; } = "";
    public int SquadId { get; set; }
    public string SquadName { get; set; } = "";
    public int OwnerProfileId { get; set; }
    public string OwnerName { get; set; } = "";
    public int Players { get; set; }
    /// <summary>
    /// BaseUsed and BaseAllowed are the only usage and limit pair on this row. OverBy is stored
    /// separately and is not computed from them.
    /// </summary>
    public int BaseUsed { get; set; }
    public int BaseAllowed { get; set; }
    public int OverBy { get; set; }
}

/// <summary>
/// Basis, deren durchschnittlicher Element-Zustand unter der Mindestschwelle liegt.
/// </summary>
public sealed class BaseHealthViolationRow
{
    public int BaseId { get; set; }
    public int OwnerUpid { get; set; }
    public string OwnerName { get; set; } = "";
    public int SquadId { get; set; }
    public string SquadName { get; set; } = "";
    public int Elements { get; set; }
    /// <summary>
    /// AvgHealth and AvgPct are stored separately, and no conversion between them is enforced here.
    /// A filler must keep both in step.
    /// </summary>
    public double AvgHealth { get; set; }
    public int AvgPct { get; set; }
    public string ZoneName { get; set; } = "";
    public double BaseX { get; set; }
    public double BaseY { get; set; }
}

/// <summary>
/// Basis ohne BP_Base_Flag-Element.
/// </summary>
public sealed class BaseWithoutFlagViolationRow
{
    public int BaseId { get; set; }
    /// <summary>
    /// Elements, AvgHealth and AvgPct describe the base's elements, the same way as in
    /// BaseHealthViolationRow.
    /// </summary>
    public int Elements { get; set; }
    public int OwnerUpid { get; set; }
    public string OwnerName { get; set; } = "";
    public int SquadId { get; set; }
    public string SquadName { get; set; } = "";
    public double AvgHealth { get; set; }
    public int AvgPct { get; set; }
    public double BaseX { get; set; }
    public double BaseY { get; set; }
    public string ZoneName { get; set; } = "";
}

/// <summary>
/// Zone aus custom_zone_region. ConfigName wird über configuration_index + 1 aus custom_zone_configuration gesetzt.
/// </summary>
public sealed class ZoneRegion
{
    public int Id { get; set; }
    public int MapId { get; set; }
    public string Name { get; set; } = "";
    public double LocationX { get; set; }
    public double LocationY { get; set; }
    public double SizeX { get; set; }
    public double SizeY { get; set; }
    /// <summary>
    /// ConfigurationIndex is kept next to the resolved ConfigName, so the raw index stays visible
    /// when no configuration matched.
    /// </summary>
    public int ConfigurationIndex { get; set; }
    public string ConfigName { get; set; } = "";
    /// <summary>
    /// ConfigFallback is a separate string from ConfigName. This class does not decide which of the
    /// two is shown.
    /// </summary>
    public string ConfigFallback { get; set; } = "";
}

/// <summary>
/// Eintrag aus custom_zone_configuration.
/// </summary>
public sealed class ZoneConfig
{
    public int Id { get; set; }
    public int MapId { get; set; }
    public string Name { get; set; } = "";
}
