using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// One memory module on a board with two or more slots runs in single channel, at half the
/// bandwidth a second module would give. Modules come from Win32_PhysicalMemory, the slot count
/// from Win32_PhysicalMemoryArray.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MemoryChannelsCheck : IHealthCheck
{
    public string Id => "memory-channels";
    public HealthArea Area => HealthArea.Memory;

    public HealthResult Run()
    {
        try
        {
            // An empty slot can be listed with no capacity; only filled ones are modules.
            int modules = Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory").Count(m => Wmi.Get<ulong>(m, "Capacity") > 0);
            if (modules == 0)
                return HealthResult.Unknown(Id, Area, Strings.MemChanTitleNeutral, Strings.MemChanUnknownNoData);
            if (modules > 1)
                return HealthResult.Ok(Id, Area, Strings.MemChanTitleNeutral, Strings.MemChanFindingMulti(modules));
            int slots = Wmi.Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(a => Wmi.Get<ushort>(a, "MemoryDevices"));
            // Without a slot count nobody can say whether a second module would fit.
            if (slots == 0)
                return HealthResult.Unknown(Id, Area, Strings.MemChanTitleNeutral, Strings.MemChanUnknownNoData);
            // A board with a single slot has no second one to fill: the fact, nothing to do.
            if (slots == 1)
                return HealthResult.Ok(Id, Area, Strings.MemChanTitleNeutral, Strings.MemChanFindingSingle(slots));
            return new HealthResult
            {
                Id = Id, Area = Area,
                Severity = HealthSeverity.Warning,
                Action = HealthAction.UserMustDo,
                Title = Strings.MemChanTitleSingle,
                Finding = Strings.MemChanFindingSingle(slots),
                Advice = Strings.MemChanAdviceSingle,
            };
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.MemChanTitleNeutral, e.Message); }
    }
}
