namespace Zalvoza.Core.Health;

/// <summary>
/// One plain meter a health card can show — "Windows drive used", "memory in use" — as
/// a name, a number, and a fill. Gauges are the weakest reader there is: they read by
/// angle, the least legible part of human vision, and their rings collide (Few,
/// <i>Practical Rules</i>, 2013). All three use these bars instead.
///
/// <para>
/// <see cref="Fraction"/> is the same number twice — as the bar's length and in
/// <see cref="Detail"/> — so nobody who cannot see the fill, or none at all, is robbed
/// of the reading.
/// </para>
/// </summary>
/// <param name="Label">What is being measured, in the fewest useful words.</param>
/// <param name="Fraction">How full it is, 0..1.</param>
/// <param name="Detail">The same information in words, e.g. "62% used".</param>
/// <param name="Ailing">True when this bar is the thing the card found wrong, so its own colour says so.</param>
public sealed record HealthMeter(
    string Label,
    double Fraction,
    string Detail,
    bool Ailing = false,
    string? Root = null)
{
    /// <summary>
    /// <see cref="HealthSeverity.Critical"/> at or past 95 %,
    /// <see cref="HealthSeverity.Warning"/> at or past 75 %. A bar may grade its colour
    /// for itself via <see cref="Ailing"/> instead. Localization-neutral: the severity
    /// reads as words where it is drawn.
    /// </summary>
    public HealthSeverity Severity => Fraction switch
    {
        >= 0.95 => HealthSeverity.Critical,
        >= 0.75 => HealthSeverity.Warning,
        _ => HealthSeverity.Ok,
    };

    /// <summary>Converts free and total bytes into how full it is. A reading with no total is empty, not broken.</summary>
    public static double UsedFraction(long free, long total)
    {
        // A zero or negative total means there is no reading. Without this, free / 0 would give
        // infinity or NaN, and NaN passes through Math.Clamp unchanged.
        if (total <= 0) return 0;
        // The clamp keeps a bad reading, with free above total or below zero, inside 0..1. E.g. 25
        // free of 100 gives 0.75, which Severity grades as Warning; 2 free of 100 gives 0.98,
        // Critical.
        return Math.Clamp(1.0 - (double)free / total, 0, 1);
    }

    /// <summary>
    /// What a <i>count</i> fills — the bar of which <i>part</i> used to get what the head
    /// line says. Names the middle bar in the memory card. Empty by default, for a
    /// <i>state</i> bar that needs none.
    /// </summary>
    public IReadOnlyList<MemorySlice> Slices { get; init; } = [];
}
