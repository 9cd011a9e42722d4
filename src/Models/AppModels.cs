/*
 * Declares plain data types with no behaviour: a log event kind and record, patch-note containers,
 * player rows and profiles, bank records and squad records. Non-null strings default to empty, and
 * nullable numbers or strings mark values that may be absent. LogEvent properties are init-only,
 * so an event is fixed once built, while the other classes stay settable and the records are
 * immutable positional types.
 */
namespace ScumDBTool.Models;

/// <summary>
/// With no explicit values, members number from zero in order, so Unknown is 15 rather than last;
/// reordering changes any stored or compared integer value.
/// </summary>
public enum LogEventType
{
    Received,
    Posted,
    Kill,
    Hit,
    KnockedOut,
    Death,
    BaseEmblem,
    SquadGathering,
    AssetAnchorSet,
    Heist,
    ExitToTitle,
    Joined,
    Login,
    SetName,
    Validation,
    Unknown,
    VehicleDestruction,
    ChestOwnership,
    Violation,
    GameplayLockpick
}

/// <summary>
/// Coordinates, SteamId, PlayerName and EntityId are nullable, so an event without them holds null
/// instead of zero or an empty string.
/// </summary>
public sealed class LogEvent
{
    public DateTime Timestamp { get; init; }
    public LogEventType Type { get; init; }
    public string Channel { get; init; } = "";
    public string Title { get; init; } = "";
    public string Details { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public int SourceLine { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? Z { get; init; }
    public string? SteamId { get; init; }
    public string? PlayerName { get; init; }
    public long? EntityId { get; init; }
    public string Raw { get; init; } = "";
}

/// <summary>
/// Both list properties start as empty lists, so iterating a fresh instance never meets null unless
/// null is assigned.
/// </summary>
public sealed class PatchNotesRoot
{
    public string latest { get; set; } = "";
    public List<PatchNote> notes { get; set; } = new();
}

public sealed class PatchNote
{
    public string version { get; set; } = "";
    public string date { get; set; } = "";
    public string title { get; set; } = "";
    public List<PatchChange> changes { get; set; } = new();
}

public sealed class PatchChange
{
    public string type { get; set; } = "";
    public string text { get; set; } = "";
}

public sealed class PlayerListRow
{
    public int Upid { get; set; }
    public string SteamId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsOnline { get; set; }
    public string LastLogin { get; set; } = "";
    public string SquadName { get; set; } = "";
    public string LastDeath { get; set; } = "";
    public string BaseZone { get; set; } = "";
    /// <summary>
    /// Base coordinates are nullable, apart from BaseZone, which defaults to empty.
    /// </summary>
    public double? BaseX { get; set; }
    public double? BaseY { get; set; }
    public long Scummies { get; set; }
    public long Gold { get; set; }
}

public sealed class PlayerLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Channel { get; set; } = "";
    public string Message { get; set; } = "";
    public string SourceFile { get; set; } = "";
}

public class PlayerCandidate
{
    public int Upid { get; set; }
    public string SteamId { get; set; } = "";
    public string Name { get; set; } = "";
    public double FamePoints { get; set; }
    public long PlayTime { get; set; }
}

public class PlayerProfile
{
    public int Upid { get; set; }
    public string SteamId { get; set; } = "";
    public double FamePoints { get; set; }
    public long PlayTime { get; set; }
    public long Scummies { get; set; }
    public long Gold { get; set; }
    public string Name { get; set; } = "";
}

public record BankAccountInfo(long BankAccountId, string AccountNumber);

/// <summary>
/// The last three parameters default to null, so callers may build a card without holder details.
/// </summary>
public record BankCardInfo(
    long BankAccountId,
    string CardType,
    long? CardEntityId,
    long? ParentEntityId,
    double? X,
    double? Y,
    double? Z,
    string? HolderClass = null,
    int? HolderOwnerUpid = null,
    string? HolderOwnerName = null);

public record SquadMember(int UserProfileId, string Name, int Rank, int Fame, int Playtime);

/// <summary>
/// Count and Fame are separate values, and nothing in the record keeps them in step with Members.
/// </summary>
public record SquadInfo(int SquadId, string Name, int Count, int Fame, List<SquadMember> Members);
