namespace Zalvoza.Core.Health;

/// <summary>
/// Runs a fixed list of checks in order.
/// </summary>
public sealed class HealthChecker
{
    private readonly IReadOnlyList<IHealthCheck> _checks;

    /// <summary>
    /// The checks are copied into a list once, so Default() builds its check objects only once per
    /// checker. Passing null means the shipped set.
    /// </summary>
    public HealthChecker(IEnumerable<IHealthCheck>? checks = null) => _checks = [.. checks ?? Default()];

    /// <summary>The checks shipped with the tool, for the system it runs on.</summary>
    public static IEnumerable<IHealthCheck> Default()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Linux has no WMI, event log or powercfg; its own sources are /proc, systemctl and
            // the package caches.
            yield return new Zalvoza.Core.Health.Checks.DiskSpaceCheck();
            yield return new Zalvoza.Core.Health.Checks.DataDiskSpaceCheck();
            yield return new Zalvoza.Core.Health.Checks.MemoryPressureCheck();
            yield return new Zalvoza.Core.Health.Checks.FailedUnitsCheck();
            yield return new Zalvoza.Core.Health.Checks.SystemLeftoversCheck();
            yield return new Zalvoza.Core.Health.Checks.StartupBloatCheck();
            yield return new Zalvoza.Core.Health.Checks.QuarantineExpiryCheck();
            yield break;
        }
        // This order is both run order and the order results land in the report. HealthGroups, not
        // this list, decides how Performance cards sort.
        yield return new Zalvoza.Core.Health.Checks.DiskSpaceCheck();
        yield return new Zalvoza.Core.Health.Checks.DataDiskSpaceCheck();
        yield return new Zalvoza.Core.Health.Checks.DiskSmartCheck();
        yield return new Zalvoza.Core.Health.Checks.DiskErrorsCheck();
        yield return new Zalvoza.Core.Health.Checks.SystemDiskCheck();
        yield return new Zalvoza.Core.Health.Checks.TrimCheck();
        yield return new Zalvoza.Core.Health.Checks.MemorySpeedCheck();
        yield return new Zalvoza.Core.Health.Checks.MemoryChannelsCheck();
        yield return new Zalvoza.Core.Health.Checks.MemoryDiagnosticCheck();
        yield return new Zalvoza.Core.Health.Checks.MemoryPressureCheck();
        yield return new Zalvoza.Core.Health.Checks.UnexpectedShutdownCheck();
        yield return new Zalvoza.Core.Health.Checks.WheaCheck();
        yield return new Zalvoza.Core.Health.Checks.CpuSpeedCheck();
        yield return new Zalvoza.Core.Health.Checks.PowerPlanCheck();
        yield return new Zalvoza.Core.Health.Checks.BiosAgeCheck();
        yield return new Zalvoza.Core.Health.Checks.StartupBloatCheck();
        yield return new Zalvoza.Core.Health.Checks.QuarantineExpiryCheck();
    }

    /// <summary>
    /// Runs every check. <paramref name="progress"/>, if given, marks each check's id
    /// before it starts, so the card that is currently being looked at is highlighted.
    /// First breath after install MUST NOT silently fail on a half-configured dump —
    /// so probe failures surface as <see cref="HealthSeverity.Info"/>, not exceptions.
    /// </summary>
    public HealthReport Run(IProgress<string>? progress = null)
    {
        var report = new HealthReport();
        foreach (var check in _checks)
        {
            progress?.Report(check.Id);
            try
            {
                report.Results.Add(check.Run());
            }
            catch (Exception ex)
            {
                // Any exception from a check becomes an Unknown result under that check's id,
                // which also stands in as its title. The pass goes on with the next check, and the
                // failure weighs zero in the score.
                report.Results.Add(HealthResult.Unknown(check.Id, check.Area, title: check.Id, reason: ex.Message));
            }
        }
        return report;
    }
}
