namespace Zalvoza.Core.Health;

/// <summary>Everything one nightly health pass found.</summary>
public sealed class HealthReport
{
    public List<HealthResult> Results { get; } = [];

    /// <summary>
    /// When the pass ran — taken when the report is created.
    /// </summary>
    public DateTimeOffset CheckedAt { get; } = DateTimeOffset.Now;

    /// <summary>
    /// 100 minus a charge per real finding, never below zero.
    /// </summary>
    public int Score
    {
        get
        {
            var score = 100;
            foreach (var result in Results)
            {
                // Unknown probes are not findings, and a pass that could not take a
                // reading cannot count against the machine for it.
                if (result.IsUnknown || result.ExcludeFromScore) continue;
                // Performance is advice the user takes or leaves, not a grade against the machine.
                if (HealthGroups.Of(result.Id) == HealthGroup.Performance) continue;
                // E.g. one Critical, two Warnings and one Info among Health checks: 100 - 40 - 30
                // - 3 = 27. Ok costs nothing.
                score -= result.Severity switch
                {
                    HealthSeverity.Critical => 40,
                    HealthSeverity.Warning => 15,
                    HealthSeverity.Info => 3,
                    _ => 0,
                };
            }
            // Three Criticals already reach -20; the floor holds the score at 0.
            return Math.Max(0, score);
        }
    }

    /// <summary>
    /// Unlike Score, these counts include Performance results and score-excluded ones.
    /// </summary>
    public int CriticalCount => Results.Count(r => r.Severity == HealthSeverity.Critical);
    public int WarningCount => Results.Count(r => r.Severity == HealthSeverity.Warning);

    /// <summary>
    /// The findings the nightly pass shows — every result but the unknown probes, which
    /// are reported apart.
    /// </summary>
    public IEnumerable<HealthResult> Visible => Results.Where(r => !r.IsUnknown);

    public IEnumerable<HealthResult> FixableByZalvoza => Results.Where(r => r.Action == HealthAction.ZalvozaCanFix);

    public IEnumerable<IGrouping<HealthArea, HealthResult>> ByArea() => Results.GroupBy(r => r.Area);
}
