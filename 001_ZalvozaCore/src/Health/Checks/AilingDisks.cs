using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Management;

namespace Zalvoza.Core.Health.Checks;

/// Disky, které OS hlásí jako nemocné – jejich písmena se nesmějí
/// schovat za klasifikátorem media.
[SupportedOSPlatform("windows")]
public static class AilingDisks
{
    /// <summary>
    /// One year of look-back, in days. The query turns it into milliseconds: 365 × 86,400,000 =
    /// 31,536,000,000, which exceeds int, so the product is built as long.
    /// </summary>
    private const int Days = 365; // 365 × 86 400 000 ms
    /// písmeno (bez lomítka) → název modelu
    public static Dictionary<string, string> Load()
    {
        // Keys are drive letters without a slash, matched case-insensitively. The first source to
        // claim a letter keeps its model, so event-log and ledger names win over Storage API
        // names.
        var caught = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // 1) teď špatný disk – Storage API, index sedí
        var ailing = new Dictionary<int, string>();
        try
        {
            foreach (var d in Wmi.Query(
                "SELECT DeviceId, FriendlyName, BusType, HealthStatus FROM MSFT_PhysicalDisk",
                "root\\Microsoft\\Windows\\Storage"))
            {
                if (Wmi.Get<ushort>(d, "HealthStatus") == 0) continue;    // health zdraví
                if (Wmi.Get<ushort>(d, "BusType") == 15) continue;        // virtuální disk
                // A non-numeric DeviceId is dropped. The number is the disk index later matched
                // against Win32_DiskDrive.Index and the unit catalog.
                if (int.TryParse(Wmi.Get<string>(d, "DeviceId"), out int index))
                    ailing[index] = (Wmi.Get<string>(d, "FriendlyName") ?? "").Trim();
            }
        }
        catch { }
        // 2) Event Log – chyby disku (událost 7) za poslední rok, přiřazené
        //    k písmenům podle deníku disků
        try
        {
            var ledger = DiskLedger.LoadAndUpdate();
            const long RecentMs = (long)Days * 24 * 3600 * 1000;
            string q = "*[System[Provider[@Name='disk'] and EventID=7 "
                + $"and TimeCreated[timediff(@SystemTime) <= {RecentMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, q));
            for (var ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
            {
                using (ev)
                {
                    // Only events whose text names HarddiskN can be tied to a disk. N is resolved
                    // with the event time (UTC, or now if missing).
                    var m = Regex.Match(ev.FormatDescription() ?? "", @"Harddisk(\d+)");
                    if (!m.Success) continue;
                    var modul = ledger.Attribute(
                        int.Parse(m.Groups[1].Value),
                        (ev.TimeCreated ?? DateTime.Now).ToUniversalTime());
                    if (!modul.Known) continue;
                    for (int i = 0; i < modul.Letters.Count; i++)
                        if (!caught.ContainsKey(modul.Letters[i]))
                            caught[modul.Letters[i]] = modul.Model;
                }
            }
        }
        catch { }
        // Deník: disky, které dnes vede jako nemocné
        try
        {
            // Each source has its own try, so a failure in one does not lose what the others
            // found.
            foreach (var sick in DiskLedger.LoadAndUpdate().MarodsToday())
            {
                for (int i = 0; i < sick.Letters.Count; i++)
                    if (!caught.ContainsKey(sick.Letters[i]))
                        caught[sick.Letters[i]] = sick.Model;
            }
        }
        catch { }
        // Nothing from the Storage API, so there are no names to fill and no letters to map.
        if (ailing.Count == 0) return caught; // jiným zdrojem pokryty
        // 3) prázdný název doplní Win32_DiskDrive, pak index → písmena
        //    z katalogu jednotek
        try
        {
            foreach (var w in Wmi.Query(
                "SELECT Index, Model FROM Win32_DiskDrive", "root\\cimv2"))
            {
                int index = (int)Wmi.Get<uint>(w, "Index");
                // Only empty FriendlyNames are replaced; a name the Storage API gave is kept.
                if (ailing.TryGetValue(index, out string? cur) && cur.Length == 0)
                    ailing[index] = (Wmi.Get<string>(w, "Model") ?? "").Trim();
            }
        }
        catch { }
        var catalog = DiskUnits.Load();
        foreach (var (index, model) in ailing)
        {
            // Ailing disks with no entry in the catalog have no letters to flag and are skipped.
            if (!catalog.TryGetValue(index, out var info)) continue;
            foreach (var letter in info.Letters)
                if (!caught.ContainsKey(letter)) caught[letter] = model;
        }
        return caught;
    }
}
