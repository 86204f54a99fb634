namespace Zalvoza.Core.Health;

/// <summary>One finding produced by a health check. Models read this — never raw tool output.</summary>
public sealed class HealthResult
{
    /// <summary>Stable identifier of the check that produced this.</summary>
    public required string Id { get; init; }

    /// <summary>Which area this finding is about. Drives grouping and the headline score.</summary>
    public required HealthArea Area { get; init; }

    /// <summary>How bad it is. Drives the headline score.</summary>
    public required HealthSeverity Severity { get; init; }

    /// <summary>What Zalvoza may do about it. This gates true vs. false promises.</summary>
    public required HealthAction Action { get; init; }

    /// <summary>Short heading the user sees, e.g. "Tire pressure on the C circuit".</summary>
    public required string Title { get; init; }

    /// <summary>Plain-English explanation of what was observed.</summary>
    public required string Finding { get; init; }

    /// <summary>
    /// What the user should do while the problem is open — plain-English advice with a
    /// safe starting point, e.g. naming the portable backup tool and the one safe first
    /// click. Empty by default. Shown on its own line in the UI so it weights separately
    /// from the observation, and persisted so the TUI states the same advice. Never models.
    /// </summary>
    public string Advice { get; init; } = "";

    /// <summary>
    /// The simple-meter picture — one bar per thing you can put a
    /// fraction on (how full a drive is, what share of memory is in use...). Shown by
    /// name AND number, so colour never carries the whole message; empty when nothing is quantifiable. The
    /// same bars are read aloud and drawn field by field, so the TUI carries them too.
    /// </summary>
    public IReadOnlyList<HealthMeter> Meters { get; init; } = [];

    /// <summary>Raw evidence for the technically curious. Never the only place a fact appears.</summary>
    public IReadOnlyDictionary<string, string> Facts { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Whether this finding counts toward the headline score. Unknown probes always
    /// weigh zero; a measurement Zalvoza knows is being taken away on purpose (such as
    /// the authoring host's refusal of a driver pin that would change the reading)
    /// weighs zero too. It is still shown.
    /// </summary>
    public bool ExcludeFromScore { get; init; }

    /// <summary>
    /// The button that does what Zalvoza's message names — "Install latest graphics
    /// drivers", "Optimize" — or null when there is no such button. A message promising
    /// an action without supplying one is the worst dead end the panel can have, so a
    /// check that can offer the button must say so rather than leave the sentence
    /// hanging. The button is the tab the message points at, never a modal.
    /// </summary>
    public string? LaunchLabel { get; init; }

    /// <summary>The command for <see cref="LaunchLabel"/>.</summary>
    public string? LaunchCommand { get; init; }

    /// <summary>
    /// Null unless a check sets it; neither Ok nor Unknown sets it, so results built by those
    /// factories never carry copy text.
    /// </summary>
    public string? CopyText { get; init; }

    /// <summary>
    /// Whether the check could not run at all tonight. Shown dimmer, never alarming,
    /// and it counts for zero against every score.
    /// </summary>
    public bool IsUnknown { get; init; }

    /// <summary>Builds a result that needs no attention.</summary>
    public static HealthResult Ok(string id, HealthArea area, string title, string finding, IReadOnlyList<HealthMeter>? meters = null) => new()
    {
        Id = id,
        Area = area,
        Severity = HealthSeverity.Ok,
        Action = HealthAction.None,
        Title = title,
        Finding = finding,
        Meters = meters ?? []
    };

    /// <summary>Builds a check that could not run on this machine tonight.</summary>
    public static HealthResult Unknown(string id, HealthArea area, string title, string reason) => new()
    {
        Id = id,
        Area = area,
        Severity = HealthSeverity.Info,
        Action = HealthAction.None,
        Title = title,
        Finding = Zalvoza.Core.Resources.Strings.CommonUnknownFinding(reason),
        IsUnknown = true
    };
}
