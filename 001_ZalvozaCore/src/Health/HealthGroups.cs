namespace Zalvoza.Core.Health;

/// <summary>
/// Which card a check is shown under. A cheap, read-only probe belongs with the
/// hardware checks above it; the work Zalvoza does — what it speeds up and why — is a
/// <b>Performance</b>, presented on its own, never folded into a health grade.
///
/// It is derived from a result's id rather than set on it, so adding a check reads in
/// exactly one place: a probe not named here is health, which is where they want to be.
/// </summary>
public enum HealthGroup { Health, Performance }

/// <summary>Sorts checks into groups by their ids.</summary>
public static class HealthGroups
{
    // Order is the order the evidence reads in: what slowed the machine, what fills it,
    // then the one-tap levers, then how they are set. Being told which doors unlock next
    // — not which cards sort first — is how the interface directs the reader. Kept beside `Of` so a card added here
    // sorts by intent, not by its place in the check list.
    private static readonly string[] PerformanceOrder =
    [
        "startup-bloat", "memory-pressure", "system-disk", "ssd-trim", "memory-speed",
        "memory-channels", "cpu-speed", "power-plan",
    ];

    /// <summary>
    /// Built from PerformanceOrder so the group test and the sort order cannot disagree. Case is
    /// ignored, so "Power-Plan" is still Performance.
    /// </summary>
    private static readonly HashSet<string> PerformanceIds = new(PerformanceOrder, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Operational ids are not in PerformanceIds, so Of still puts them in Health and they count
    /// toward the score. IsOperational is a separate flag.
    /// </summary>
    private static readonly HashSet<string> OperationalIds = new(StringComparer.OrdinalIgnoreCase) { "quarantine-expiry" };

    /// <summary>Which group a check belongs to.</summary>
    public static HealthGroup Of(string id) => PerformanceIds.Contains(id) ? HealthGroup.Performance : HealthGroup.Health;

    /// <summary>Whether a check is one of the operational ones.</summary>
    public static bool IsOperational(string id) => OperationalIds.Contains(id);

    /// <summary>Where a Performance check sorts; an id not listed sorts last.</summary>
    public static int OrderOf(string id)
    {
        // Matched case-insensitively, as in PerformanceIds. E.g. "ssd-trim" gives 3. Every
        // unlisted id gets int.MaxValue, so unlisted ids tie with each other and sort after all
        // listed ones.
        var index = Array.FindIndex(PerformanceOrder, x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : int.MaxValue;
    }
}
