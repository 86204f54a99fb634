using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// Zda plán napájení nebrzdí procesor:
/// - powercfg /q SCHEME_CURRENT ..   → PROCTHROTTLEMAX AC              – % výkonu
/// - powercfg /q SCHEME_CURRENT ..   → PERFBOOSTMODE      AC           – 0 = boost off
[SupportedOSPlatform("windows")]
public sealed class CpuSpeedCheck : IHealthCheck
{
    public string Id => "cpu-speed";
    public HealthArea Area => HealthArea.System;
    public HealthResult Run()
    {
        try
        {
            string name = "";
            // Uses the first processor that reports a non-empty name.
            foreach (var p in Wmi.Query("SELECT Name FROM Win32_Processor"))
            {
                name = (Wmi.Get<string>(p, "Name") ?? "").Trim();
                if (name.Length > 0) break;
            }
            if (name.Length == 0) name = Strings.CpuSpeedFallbackName;
            int? throttle = ReadPowerSettingAc("SUB_PROCESSOR", "PROCTHROTTLEMAX"); // percento
            int? boost    = ReadPowerSettingAc("SUB_PROCESSOR", "PERFBOOSTMODE");
            // Only a value strictly between 0 and 100 counts as a cap. Null, 0 and 100 or more do
            // not. Example: 80 means capped at 80 %.
            bool capped = throttle is > 0 and < 100;
            // An unreadable setting (null) is not treated as boost off.
            bool boostOff = boost == 0;
            // The cap outranks boost-off; only one finding is reported.
            if (capped) return Throttled(Strings.CpuSpeedFindingCapped(name, throttle!.Value));
            else if (boostOff) return Throttled(Strings.CpuSpeedFindingBoostOff(name));
            else
                return HealthResult.Ok(Id, Area, Strings.CpuSpeedTitleNeutral, Strings.CpuSpeedFindingOk(name));
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.CpuSpeedTitleNeutral, e.Message); }
    }
    private HealthResult Throttled(string finding) => new()
    {
        Id = Id, Area = Area,
        Severity = HealthSeverity.Warning,
        Action = HealthAction.UserMustDo,
        Title = Strings.CpuSpeedTitleThrottled,
        Finding = finding,
        Advice = Strings.CpuSpeedAdviceThrottled,
        LaunchLabel = Strings.PowerPlanLaunchLabel,
        LaunchCommand = "powercfg.cpl",
    };
    // Čte AC hodnotu konkrétního nastavení v aktuálním plánu.
    private static int? ReadPowerSettingAc(string subAlias, string settingAlias)
    {
        string output;
        try
        {
            var psi = new ProcessStartInfo("powercfg",
                "/q SCHEME_CURRENT " + subAlias + " " + settingAlias)
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var pc = Process.Start(psi)!;
            output = pc.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full pipe cannot block the child. The
            // wait is bounded at 5 s.
            pc.WaitForExit(5000);
            // The labels are in the system's language, so the values are found by position: the AC
            // index is the next-to-last hex value, the DC index the last. Output without them yields
            // null, which the caller treats as not throttled.
            var m = Regex.Matches(output, @"0x([0-9a-fA-F]+)");
            // Hex value. Example: 0x00000064 → 100.
            return m.Count >= 2 ? Convert.ToInt32(m[^2].Groups[1].Value, 16) : null;
        }
        catch { return null; }
    }
}
