using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Services that systemd tried to start and that failed, in the system and in the user's own
/// session. Zalvoza does not restart anything; the card names the units and the command that
/// tells why each one failed.
/// </summary>
public sealed class FailedUnitsCheck : IHealthCheck
{
    public string Id => "linux-failed-units";
    public HealthArea Area => HealthArea.System;

    /// <summary>True = user scope. Returns the unit lines, "" when none failed, null when systemctl
    /// cannot answer.</summary>
    private readonly Func<bool, string?> _listFailed;

    public FailedUnitsCheck(Func<bool, string?> listFailed) => _listFailed = listFailed;

    /// <summary>Asks the real systemctl; without systemd (or a user bus) that scope has no
    /// answer.</summary>
    public FailedUnitsCheck() : this(user => Proc.OnPath("systemctl")
        ? (Proc.Run("systemctl", user ? ["--user", "--failed", "--no-legend", "--no-pager"] : ["--failed", "--no-legend", "--no-pager"])
            is { Ok: true } r ? r.Out : null)
        : null)
    { }

    public HealthResult Run()
    {
        try
        {
            var system = _listFailed(false);
            var user = _listFailed(true);
            // One scope answering is enough; a session without a user bus still has the system's.
            if (system is null && user is null)
                return HealthResult.Unknown(Id, Area, Strings.FailedUnitsTitleNeutral, "systemctl --failed");
            var systemUnits = Units(system);
            var userUnits = Units(user);
            var all = systemUnits.Concat(userUnits).ToList();
            if (all.Count == 0)
                return HealthResult.Ok(Id, Area, Strings.FailedUnitsTitleNeutral, Strings.FailedUnitsFindingOk);
            // systemctl status takes several units at once; user units need the --user scope.
            var how = string.Join("; ", new[]
            {
                systemUnits.Count > 0 ? "systemctl status " + string.Join(' ', systemUnits) : null,
                userUnits.Count > 0 ? "systemctl --user status " + string.Join(' ', userUnits) : null,
            }.OfType<string>());
            return new HealthResult
            {
                Id = Id, Area = Area, Severity = HealthSeverity.Info, Action = HealthAction.UserMustDo,
                Title = Strings.FailedUnitsTitle,
                Finding = Strings.FailedUnitsFinding(all.Count, string.Join(", ", all)),
                Advice = Strings.FailedUnitsAdvice(how),
                CopyText = how,
                Facts = new Dictionary<string, string> { ["units"] = string.Join(",", all) },
            };
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.FailedUnitsTitleNeutral, ex.Message);
        }
    }

    /// <summary>
    /// The first word of each line is the unit; systemctl may mark a failed one with a leading "●"
    /// ("*" outside UTF-8 locales), which is stripped.
    /// </summary>
    private static List<string> Units(string? output) =>
        (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().TrimStart('●', '*').Trim().Split(' ', 2)[0])
            .Where(u => u.Length > 0)
            .ToList();
}
