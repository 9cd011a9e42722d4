using ScumDBTool.Models;

namespace ScumDBTool.Services;

/// <summary>
/// Wählt aus einer Squad-Größen-Staffelung den Tier für eine Spielerzahl.
/// </summary>
public static class RuleTierHelper
{
    /// <summary>
    /// The tier with the smallest SquadSize at or above players wins; a squad bigger than every
    /// tier gets the largest one. No tiers give the fallback.
    /// </summary>
    public static int AllowedForPlayers(List<SquadTierLimit> tiers, int players, int fallback)
    {
        if (tiers == null || tiers.Count == 0)
            return fallback;

        var ordered = tiers.OrderBy(t => t.SquadSize).ToList();
        var tier = ordered.FirstOrDefault(t => t.SquadSize >= players) ?? ordered[^1];
        return tier.MaxValue;
    }

    /// <summary>
    /// Only tiers whose Zones is blank or names the zone count. -1 means the chosen tier turns the
    /// check off.
    /// </summary>
    public static int AllowedForPlayersInZoneOrDisabled(List<SquadTierLimit> tiers, int players, string? zoneName, int fallback)
    {
        var zone = (zoneName ?? "").Trim();
        var matching = (tiers ?? new List<SquadTierLimit>())
            .Where(t => string.IsNullOrWhiteSpace(t.Zones) ||
                        t.Zones.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Contains(zone, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (matching.Count == 0)
            return fallback;

        var allowed = AllowedForPlayers(matching, players, fallback);
        return allowed < 0 ? -1 : allowed;
    }
}
