using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Whether the memory runs at the speed its modules are rated for. Win32_PhysicalMemory gives
/// both per module: Speed (rated) and ConfiguredClockSpeed (what the firmware set). A kit left
/// at its fallback speed — XMP/EXPO off in the BIOS — runs well below its rating.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemorySpeedCheck : IHealthCheck
{
    public string Id => "memory-speed";
    public HealthArea Area => HealthArea.Memory;

    public HealthResult Run()
    {
        try
        {
            uint rated = 0, configured = 0;
            foreach (var m in Wmi.Query("SELECT Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
            {
                // The slowest configured module sets the pace; the highest rating is what the kit
                // can do. Zero is a module that reports nothing.
                var r = Wmi.Get<uint>(m, "Speed");
                var c = Wmi.Get<uint>(m, "ConfiguredClockSpeed");
                if (r > rated) rated = r;
                if (c > 0 && (configured == 0 || c < configured)) configured = c;
            }
            if (rated == 0 || configured == 0)
                return HealthResult.Unknown(Id, Area, Strings.MemorySpeedTitleNeutral, Strings.MemorySpeedUnknownNoSpeed);
            // A tenth of slack: firmware rounds (2666 vs 2667, 3192 vs 3200); a fallback speed is
            // a third or more below the rating (2133 vs 3200).
            if (configured < rated * 0.9)
                return new HealthResult
                {
                    Id = Id, Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.MemorySpeedTitleSlow,
                    Finding = Strings.MemorySpeedFindingSlow(configured, rated),
                    Advice = Strings.MemorySpeedAdviceSlow,
                };
            return HealthResult.Ok(Id, Area, Strings.MemorySpeedTitleNeutral, Strings.MemorySpeedFindingOk(configured));
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.MemorySpeedTitleNeutral, e.Message); }
    }
}
