using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Summary of startup-bloat: counts the enabled autorun entries and reports how many of them
/// can safely be disabled, how many are protected and how many are locked by policy. On Linux the
/// protected entries are parts of the desktop itself: only the others are counted, and the
/// protected ones get their own line of advice.
/// </summary>
public sealed class StartupBloatCheck : IHealthCheck
{
    private readonly StartupManager? _mgr;

    /// <summary>A null manager reads this machine's startup entries; tests pass their own.</summary>
    public StartupBloatCheck(StartupManager? mgr = null) => _mgr = mgr;

    public string Id => "startup-bloat";
    public HealthArea Area => HealthArea.Startup;

    public HealthResult Run()
    {
        try
        {
            var mgr = _mgr ?? new StartupManager();
            var linux = !OperatingSystem.IsWindows();

            // Disabled entries are dropped first, then entries are deduplicated by name ignoring
            // case, so one program registered in two places counts once.
            var entries = mgr.List()
                .Where(e => !e.Disabled)
                .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var counted = linux ? entries.Where(e => !e.Sensitive).ToList() : entries;
            int total = counted.Count;
            if (total == 0)
                return HealthResult.Ok(Id, Area, Strings.StartupBloatTitleNeutral,
                    linux ? Strings.StartupBloatFindingNoneLinux : Strings.StartupBloatFindingNone);

            int sensitive     = entries.Count(e => e.Sensitive);
            // An entry that is both sensitive and locked by policy is counted in both the
            // protected and the policy totals.
            int safeToDisable = entries.Count(e => !e.Sensitive && !e.ZalvozaCannotDisable);

            // 8 or more entries give Warning, 4 to 7 give Info, and 1 to 3 stay Ok.
            var severity = total >= 8 ? HealthSeverity.Warning : total >= 4 ? HealthSeverity.Info : HealthSeverity.Ok;

            var preview = string.Join(", ", counted.Take(5).Select(e => e.Name));
            // Only the first five names are listed. For example, 7 entries show five names plus a
            // suffix for 2 more.
            if (total > 5) preview += Strings.StartupBloatPreviewMore(total - 5);

            var advice = safeToDisable > 0 ? Strings.StartupBloatAdviceFixable(safeToDisable) : "";
            if (sensitive > 0)
                advice += linux ? Strings.StartupBloatAdviceProtectedLinux(sensitive) : Strings.StartupBloatAdviceProtected(sensitive);

            int policy = entries.Count(e => e.ZalvozaCannotDisable);
            if (policy > 0) advice += Strings.StartupBloatAdvicePolicy(policy);

            // Fixable needs at least one entry that is neither protected nor locked. The stronger
            // title needs more than 10 entries, so 8 to 10 entries warn under the milder title.
            return new HealthResult
            {
                Id = Id,
                Area = Area,
                Severity = severity,
                Action = safeToDisable > 0 ? HealthAction.ZalvozaCanFix : HealthAction.UserMustDo,
                Title = total > 10 ? Strings.StartupBloatTitle : Strings.StartupBloatTitleSome,
                Finding = linux ? Strings.StartupBloatFindingLinux(total, preview) : Strings.StartupBloatFinding(total, preview),
                Advice = advice.TrimEnd(),
            };
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.StartupBloatTitleNeutral, ex.Message);
        }
    }
}
