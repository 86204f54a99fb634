using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// How much memory is in use right now, as one bar split into the programs holding it. Little
/// available memory alone is not pressure: while swap (on Windows, the commit limit) still has
/// room, the system pages out and carries on. It warns only when both run short, or when the
/// memory runs short on a Linux machine with no swap at all.
/// </summary>
public sealed class MemoryPressureCheck : IHealthCheck
{
    public string Id => "memory-pressure";
    public HealthArea Area => HealthArea.Memory;

    /// <summary>Under this share available (memory, or swap/commit room) it counts as running
    /// short.</summary>
    private const double LowShare = 0.10;

    /// <summary>Null on Windows, which reads WMI instead of a meminfo file.</summary>
    private readonly string? _meminfoPath;

    public MemoryPressureCheck()
    {
        if (!OperatingSystem.IsWindows()) _meminfoPath = "/proc/meminfo";
    }

    /// <summary>Reads a file in the /proc/meminfo format.</summary>
    public MemoryPressureCheck(string meminfoPath) => _meminfoPath = meminfoPath;

    public HealthResult Run()
    {
        long total, avail, swapTotal, swapFree;
        try
        {
            (total, avail, swapTotal, swapFree) = _meminfoPath is { } path ? ReadMeminfo(path)
                : OperatingSystem.IsWindows() ? ReadWindows()
                : throw new PlatformNotSupportedException();
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.MemUseTitle, e.Message); }

        var used = total - avail;
        int usedPct = (int)Math.Round(100.0 * used / total);
        int swapPct = swapTotal > 0 ? (int)Math.Round(100.0 * (swapTotal - swapFree) / swapTotal) : 0;
        // Swap (commit) with a tenth still free takes the overflow, so low memory alone is no finding.
        bool low = avail < total * LowShare && (swapTotal <= 0 || swapFree < swapTotal * LowShare);
        string availText = DiskUnits.Human(avail), totalText = DiskUnits.Human(total);
        var meter = new HealthMeter(Strings.MemUseMeter, HealthMeter.UsedFraction(avail, total),
            Strings.MeterFree(availText, (100.0 * avail / total).ToString("0.#") + " %"), low)
        {
            Slices = MemoryBreakdown.Slices(used),
        };
        if (!low)
            return new HealthResult
            {
                Id = Id, Area = Area, Severity = HealthSeverity.Ok, Action = HealthAction.None,
                Title = Strings.MemUseTitle,
                Finding = Strings.MemUseFinding(availText, totalText, usedPct),
                Meters = [meter],
                // One moment's reading never grades the machine.
                ExcludeFromScore = true,
            };
        return new HealthResult
        {
            Id = Id, Area = Area, Severity = HealthSeverity.Warning, Action = HealthAction.UserMustDo,
            Title = Strings.MemUseTitleLow,
            // Windows' second figure is the commit charge; Linux names its swap, or its lack.
            Finding = _meminfoPath is null ? Strings.MemUseFindingLow(availText, totalText, usedPct, swapPct)
                : swapTotal > 0 ? Strings.MemUseFindingLowSwap(availText, totalText, usedPct, swapPct)
                : Strings.MemUseFindingLowNoSwap(availText, totalText, usedPct),
            Advice = Strings.MemUseAdvice + " " + Strings.MemUseAdviceSnapshot,
            Meters = [meter],
        };
    }

    /// <summary>
    /// Bytes from the kB figures of MemTotal, MemAvailable, SwapTotal and SwapFree. A file without
    /// a positive MemTotal or without MemAvailable cannot be read as memory and throws.
    /// </summary>
    private static (long Total, long Avail, long SwapTotal, long SwapFree) ReadMeminfo(string path)
    {
        var kb = new Dictionary<string, long>();
        foreach (var line in File.ReadLines(path))
        {
            // "MemTotal:       16777216 kB"
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && long.TryParse(parts[1].Trim().Split(' ')[0], out var v))
                kb[parts[0].Trim()] = v;
        }
        if (kb.GetValueOrDefault("MemTotal") <= 0 || !kb.TryGetValue("MemAvailable", out var avail))
            throw new InvalidDataException(path);
        return (kb["MemTotal"] * 1024, avail * 1024,
            kb.GetValueOrDefault("SwapTotal") * 1024, kb.GetValueOrDefault("SwapFree") * 1024);
    }

    /// <summary>
    /// Win32_OperatingSystem in kB: FreePhysicalMemory is the available memory (free plus standby),
    /// the virtual pair is the commit limit and what is left of it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (long Total, long Avail, long SwapTotal, long SwapFree) ReadWindows()
    {
        var rows = Wmi.Query("SELECT TotalVisibleMemorySize, FreePhysicalMemory, TotalVirtualMemorySize, FreeVirtualMemory FROM Win32_OperatingSystem");
        if (rows.Count == 0) throw new InvalidDataException("Win32_OperatingSystem");
        var os = rows[0];
        long total = (long)Wmi.Get<ulong>(os, "TotalVisibleMemorySize") * 1024;
        if (total <= 0) throw new InvalidDataException("Win32_OperatingSystem");
        return (total, (long)Wmi.Get<ulong>(os, "FreePhysicalMemory") * 1024,
            (long)Wmi.Get<ulong>(os, "TotalVirtualMemorySize") * 1024, (long)Wmi.Get<ulong>(os, "FreeVirtualMemory") * 1024);
    }
}
