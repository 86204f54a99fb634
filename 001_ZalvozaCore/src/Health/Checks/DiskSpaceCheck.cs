using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Warns while the system disk is filling, before it is actually full. It catches the amber window
/// early, because on a small SSD an application update can fill the disk between one browse and the
/// next and Windows then fails in the middle of the write.
/// </summary>
public sealed class DiskSpaceCheck : IHealthCheck
{
    public string Id => "disk-space";
    public HealthArea Area => HealthArea.Disk;

    public HealthResult Run()
    {
        // The system drive: C: on Windows; on Linux "/" is always mounted and is what space matters there.
        var probe = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\"
            : "/";
        DriveInfo info;
        long free, total;
        double pct;
        try
        {
            info = new DriveInfo(probe);
            // A drive that is not ready reports Unknown rather than a guessed fill level.
            if (!info.IsReady) return HealthResult.Unknown(Id, Area, Strings.DiskSpaceTitleNeutral, "disk není připraven");
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.DiskSpaceTitleNeutral, ex.Message);
        }

        // AvailableFreeSpace reflects the user's quota, which is what matters on a single-user box.
        free = info.AvailableFreeSpace;
        total = info.TotalSize;
        // A zero total reads as 100 % free, so a drive with no size report is never flagged as
        // full.
        pct = total > 0 ? 100.0 * free / total : 100;
        var freeText = Human(free);
        var letter = info.Name.TrimEnd('\\');
        // Example: 0.3 % prints "0.3 %", 12 prints "12 %".
        var pctText = pct.ToString("0.#") + " %";
        var sev = DiskSpaceThresholds.Evaluate(free, total);
        // The visual twin of Finding: how full the system disk is, drawn as a bar under the text.
        var meters = new[]
        {
            new HealthMeter(letter, HealthMeter.UsedFraction(free, total), Strings.MeterFree(freeText, pctText), false, info.Name)
        };

        // Warning and Critical share one low-space card; only the severity tells them apart.
        if (sev != HealthSeverity.Ok)
            return new HealthResult
            {
                Id = Id, Area = Area, Severity = sev, Action = HealthAction.ZalvozaCanFix,
                Title = Strings.DiskSpaceTitleLow,
                Finding = Strings.DiskSpaceFindingLow(letter),
                Advice = Strings.DiskSpaceAdvice,
                Meters = meters
            };

        return HealthResult.Ok(Id, Area,
            Strings.DiskSpaceTitleNeutral,
            Strings.DiskSpaceFindingOk(letter),
            meters);
    }

    static string Human(long bytes)
    {
        string[] unit = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int u = 0;
        // Divides by 1024 until below it or at TB: 1536 gives "1.5 KB", 5 PB stays "5120.0 TB".
        while (v >= 1024 && u < unit.Length - 1) { v /= 1024; u++; }
        return $"{v:0.0} {unit[u]}";
    }
}

/// <summary>
/// Pure classification of the system disk's free space — the graduated sibling of
/// <see cref="QuarantineCapacityThresholds"/>. An actually-full disk is an emergency (the Critical
/// tier); the Warning tier only nags while filling, because on a small SSD an application update
/// can fill the disk between one browse and the next and Windows fails in the middle of the write.
/// Thresholds are percent-based so the same reading fits a 64 GB tablet and a 2 TB workstation.
/// </summary>
public static class DiskSpaceThresholds
{
    /// <summary>
    /// Binary gigabytes, 2^30 bytes.
    /// </summary>
    const long GB = 1L << 30;
    /// <summary>Above this much free space the disk is Ok on free space alone, however small its percentage.</summary>
    const long KlidOd = 200 * GB;
    /// <summary>Emergency floor: under 5 % free the next issue becomes a setup failure. The absolute
    /// floors still apply on smaller disks — see <see cref="AbsolutniPlati"/>.</summary>
    const double KritickeProcento = 5;
    const double VarovneProcento = 12;

    /// <summary>
    /// Absolute floors that stay in force on disks too small for their percentage: 10 GB free on a
    /// 64 GB tablet is only 16 %, so the percentages alone would let it silently pass every morning
    /// while half as much space on a big disk shouts — exactly the setup failure the colours exist
    /// to prevent.
    /// </summary>
    const long KritickeVolno = 10 * GB;
    const double KritickeVolnoDoProcent = 20;
    const long VarovneVolno = 25 * GB;
    const double VarovneVolnoDoProcent = 30;

    /// <summary>
    /// A floor applies only when it is at most a quarter of the disk and the free share is under
    /// its ceiling. A 64 GB disk with 9 GB free (14 %) is Critical. On a 30 GB disk the 10 GB floor
    /// never applies.
    /// </summary>
    static bool AbsolutniPlati(long prah, double stropProcent, long free, long total, double pct) =>
        prah * 4 <= total && free < prah && pct < stropProcent;

    public static HealthSeverity Evaluate(long free, long total)
    {
        // Checked first: a 4 TB disk with 200 GB free is only 4.9 % free but still Ok.
        if (free >= KlidOd) return HealthSeverity.Ok;
        var pct = total > 0 ? 100.0 * free / total : 100;
        // Critical is tested before Warning, so the worse tier wins.
        if (pct < KritickeProcento || AbsolutniPlati(KritickeVolno, KritickeVolnoDoProcent, free, total, pct)) return HealthSeverity.Critical;
        // Example: 120 GB disk with 22 GB free is 18.3 %, above 12 %. But 25 GB × 4 ≤ 120 and 22 <
        // 25, so it is a Warning.
        if (pct < VarovneProcento || AbsolutniPlati(VarovneVolno, VarovneVolnoDoProcent, free, total, pct)) return HealthSeverity.Warning;
        return HealthSeverity.Ok;
    }
}
