using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Whether the active power plan is Power saver, which holds the processor back all the time.
/// powercfg /getactivescheme prints "Power Scheme GUID: &lt;guid&gt;  (&lt;name&gt;)"; the GUID
/// decides (the name is translated), the name is shown.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PowerPlanCheck : IHealthCheck
{
    /// <summary>The built-in Power saver scheme (SCHEME_MAX).</summary>
    private const string PowerSaver = "a1841308-3541-4fab-bc81-f71556f20b4a";

    public string Id => "power-plan";
    public HealthArea Area => HealthArea.System;

    public HealthResult Run()
    {
        try
        {
            var r = Proc.Run("powercfg", "/getactivescheme");
            var m = Regex.Match(r.Out, @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*(?:\((.*)\))?");
            if (!r.Ok || !m.Success)
                return HealthResult.Unknown(Id, Area, Strings.PowerPlanTitleNeutral, Strings.PowerPlanUnknownNoData);
            if (string.Equals(m.Groups[1].Value, PowerSaver, StringComparison.OrdinalIgnoreCase))
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.PowerPlanTitleSaver,
                    Finding = Strings.PowerPlanFindingSaver,
                    Advice = Strings.PowerPlanAdviceSaver,
                    LaunchLabel = Strings.PowerPlanLaunchLabel,
                    LaunchCommand = "powercfg.cpl",
                };
            // A plan without a printed name is named by its GUID.
            var name = m.Groups[2].Value.Trim();
            return HealthResult.Ok(Id, Area, Strings.PowerPlanTitleNeutral,
                Strings.PowerPlanFindingOk(name.Length > 0 ? name : m.Groups[1].Value));
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.PowerPlanTitleNeutral, e.Message); }
    }
}
