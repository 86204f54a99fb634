/*
 * Checks free space on local fixed drives other than the system drive. Each ready drive is graded
 * by DiskSpaceThresholds and becomes a meter, and drives listed by AilingDisks get their model in
 * the caption and the ailing flag. The result is Ok when every drive grades Ok; otherwise it takes
 * the worst grade and lists the letters of all non-Ok drives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// Volné místo na lokálních datových (nesystémových) discích.
public sealed class DataDiskSpaceCheck : IHealthCheck
{
    public string Id => "data-disk-space";
    public HealthArea Area => HealthArea.Disk;
    public HealthResult Run()
    {
        var disks = new List<(string Letter, string Path, long Free, long Total, HealthSeverity Sev)>();
        try
        {
            foreach (var d in Drives.All())
            {
                var di = d.Info;
                // A failure on one drive skips only that drive, while a failure enumerating the
                // drives ends the check as Unknown.
                try
                {
                    if (d.Kind != Drives.Kind.Fixed)      continue; // jen lokální úložiště
                    if (d.IsSystem) continue; // systémový disk vynech
                    if (!di.IsReady)      continue;
                    string root = di.RootDirectory.FullName; // "D:\"
                    long free = di.AvailableFreeSpace, total = di.TotalSize;
                    var sev = DiskSpaceThresholds.Evaluate(free, total);
                    // The root "D:\" is kept as the meter path, while the trimmed "D:" is the key
                    // looked up in the case-insensitive AilingDisks map.
                    disks.Add((root.TrimEnd('\\'), root, free, total, sev));
                }
                catch { } // nepřístupná jednotka, prázdná čtečka karet apod.
            }
        }
        catch (Exception e) { return HealthResult.Unknown(Id, Area, Strings.DataDiskTitleNeutral, e.Message); }
        if (disks.Count == 0) return HealthResult.Unknown(Id, Area, Strings.DataDiskTitleNeutral, "žádný datový disk");
        // Nemocné disky dostanou v popisku název modelu a příznak
        // The ailing-disk sources (storage provider, event log) exist only on Windows.
        var ailing = OperatingSystem.IsWindows() ? AilingDisks.Load() : new Dictionary<string, string>();
        var meters = disks.Select(d => {
            bool isAiling = ailing.TryGetValue(d.Letter, out var model);
            string caption = (isAiling && !string.IsNullOrEmpty(model)) ? d.Letter + " · " + model : d.Letter;
            // Meters cover all drives, Ok ones included. The percentage falls back to 100 when the
            // total is 0; otherwise 50 GB free of 200 GB shows "25 %".
            return new HealthMeter(caption, HealthMeter.UsedFraction(d.Free, d.Total), Strings.MeterFree(Human(d.Free), (d.Total > 0 ? 100.0 * d.Free / d.Total : 100).ToString("0.#") + " %"), isAiling, d.Path);
        }).ToList();
        // Hlásí se jen disky, které nejsou Ok
        var problematic = disks.Where(d => d.Sev != HealthSeverity.Ok).ToList();
        if (problematic.Count == 0)
            return new HealthResult
            {
                Id = Id, Area = Area,
                Severity = HealthSeverity.Ok,
                Action = HealthAction.None,
                Title = Strings.DataDiskTitleNeutral,
                Finding = Strings.DataDiskFindingOk,
                Meters = meters,
            };
        // Sorts by highest severity value first and breaks ties by fewest free bytes; only the
        // winner's severity is used.
        var worst = problematic.OrderByDescending(d => d.Sev).ThenBy(d => d.Free).First();
        return new HealthResult
        {
            Id = Id, Area = Area,
            Severity = worst.Sev,
            Action = HealthAction.UserMustDo,
            Title = Strings.DataDiskTitleLow,
            Finding = Strings.DataDiskFindingLow(string.Join(", ", problematic.Select(d => d.Letter))),
            Advice = Strings.DataDiskAdvice,
            Meters = meters,
        };
    }
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, so 1,610,612,736 bytes
    /// becomes "1.5 GB" and anything larger than that scale stays in TB.
    /// </summary>
    private static string Human(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return $"{v:0.0} {units[u]}";
    }
}
