using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml.Linq;

namespace Zalvoza.Core.Health.Checks;

/// Which disk each drive letter belonged to on every boot Zalvoza has observed -
/// the provenance that survives an unplug.
///
/// A ledger of (Number, serial) captured per boot is the record of which disk
/// a number meant at a given moment. A boot with no observation of a number
/// is Unknown, not evidence of innocence.
[SupportedOSPlatform("windows")]
public sealed class DiskLedger
{
    public sealed record Disk(
        int Number,
        string Model,
        string Serial,
        long SizeBytes,
        List<string> Letters);

    public sealed record Boot(DateTime BootUtc, List<Disk> Disks);

    public sealed class LedgerData
    {
        public List<Boot> Boots { get; set; } = new();
        public List<Marod> Marods { get; set; } = new();
    }

    private const int MaxBoots = 60;

    private const int WindowsLogDays = 400;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly object Gate = new();

    /// Shared across a run: the ledger is loaded and updated once.
    private static DiskLedger? _cached;

    /// Boot times vary by a second or two between reads, so "same boot" is
    /// decided within a window rather than by an exact DateTime comparison:
    /// a boot merged with a slightly-off key would sit in the list twice and
    /// present the same disk space twice to every per-disk count.
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(5);

    private readonly string _path;

    // Windows' own record of every disk assignment, read once per run.
    private List<Assignment>? _assignments;

    private DiskLedger(LedgerData data, DateTime currentBootUtc, List<Disk> today, string path)
    {
        _data = data;
        CurrentBootUtc = currentBootUtc;
        _today = today;
        _path = path;
    }

    public DateTime CurrentBootUtc { get; }

    public List<Boot> Boots => _data.Boots;

    public List<Marod> Marods => _data.Marods;
    private readonly LedgerData _data;

    private readonly List<Disk> _today;

    /// Loads the ledger and records the current boot. The first load ever
    /// attempted this run also writes the current boot's disk map to disk, so
    /// every later run can attribute an event to a disk whose hardware is gone.
    public static DiskLedger LoadAndUpdate()
    {
        lock (Gate)
        {
            // Later calls return the first instance even if it recorded nothing. The boot time and
            // today's disks are fixed for the run.
            if (_cached != null) return _cached;
            var path = DefaultPath;
            var data = LoadFrom(path);
            var bootUtc = ReadBootUtc();

            List<Disk> today;
            try { today = Snapshot(); }
            catch { today = new(); }   // never fail the run at the disk query

            // An empty snapshot (failed or blocked query) is not recorded. Recording it would make
            // a boot with no disks shadow the real map for every event after it.
            if (today.Count > 0)
            {
                try
                {
                    // Any stored boot within SameBootTolerance of this boot is the same boot, so
                    // it is replaced rather than duplicated. Re-running within one boot refreshes
                    // that boot's disk map.
                    data.Boots.RemoveAll(b => (b.BootUtc - bootUtc).Duration() <= SameBootTolerance);
                    data.Boots.Add(new Boot(bootUtc, today));
                    // Sorting oldest first makes the trim below drop the oldest boots. With 61
                    // boots, RemoveRange(0, 1) keeps the newest 60.
                    data.Boots.Sort((a, b) => a.BootUtc.CompareTo(b.BootUtc));
                    if (data.Boots.Count > MaxBoots)
                        data.Boots.RemoveRange(0, data.Boots.Count - MaxBoots);
                    SaveTo(path, data);
                }
                catch { /* recording the boot is an optimisation, never a failure */ }
            }

            return _cached = new DiskLedger(data, bootUtc, today, path);
        }
    }

    /// Attributes one disk event: first from this ledger's per-boot snapshots,
    /// then, where they know nothing of the number at that instant, from
    /// Windows' own log of disk assignments.
    public Attribution Attribute(int number, DateTime eventUtc)
    {
        var fromSnapshots = Attribute(_data.Boots, _today, number, eventUtc);
        // A snapshot result is taken only when it is Known. An Unknown falls through to the
        // Windows log, and if that also yields nothing, the Unknown snapshot result is returned.
        if (fromSnapshots.Known) return fromSnapshots;
        var winner = ResolveAssignments(WindowsAssignments(), number, eventUtc);
        return winner != null ? ToAttribution(winner) : fromSnapshots;
    }

    /// Pure overload for the tests: snapshots in, attribution out, no I/O.
    public static Attribution Attribute(
        List<Boot> boots, List<Disk> today, int number, DateTime eventUtc)
    {
        var identity = Resolve(boots, number, eventUtc);
        if (identity == null)
            return new Attribution("", "", 0, Array.Empty<string>(), Known: false);
        var match = MatchToday(today, identity);
        return match != null
            ? new Attribution(match.Model, match.Serial, match.SizeBytes, match.Letters, Known: true)
            : new Attribution(identity.Model, identity.Serial, identity.SizeBytes, Array.Empty<string>(), Known: true);
    }

    /// The boot whose disk map was in force at an instant: the latest boot that
    /// started at or before it.
    public static Disk? Resolve(List<Boot> boots, int number, DateTime eventUtc)
    {
        // Boots that started after the event are excluded. An event before the earliest recorded
        // boot resolves to null, which means Unknown.
        var boot = boots.Where(b => b.BootUtc <= eventUtc)
                        .OrderBy(b => b.BootUtc).LastOrDefault();
        return boot?.Disks.FirstOrDefault(d => d.Number == number);
    }

    /// The physical disk behind a disk number at an instant: the latest
    /// assignment of THAT number at or before it - Windows' own record, in
    /// force from that log entry until the next one for the same number.
    public static Disk? ResolveAssignments(List<Assignment> assignments, int number, DateTime eventUtc)
    {
        // Only entries for the same number count, so a later assignment of a different number
        // never overrides this one.
        var a = assignments.Where(a => a.Number == number && a.TimeUtc <= eventUtc)
                           .OrderBy(a => a.TimeUtc).LastOrDefault();
        // An assignment lacking a serial or a positive size is treated as no answer. In that case
        // the caller keeps the snapshot result rather than an identity that could not be matched
        // today.
        return a is { Serial.Length: > 0, SizeBytes: > 0 }
            ? new Disk(number, a.Model, a.Serial, a.SizeBytes, new())
            : null;
    }

    /// A disk matches by serial, falling back to model + exact size where the
    /// adapter reported no serial.
    public static Disk? MatchToday(List<Disk> today, Disk identity) =>
        identity.Serial.Length > 0
            ? today.FirstOrDefault(d => string.Equals(d.Serial, identity.Serial, StringComparison.OrdinalIgnoreCase))
            : today.FirstOrDefault(d => d.Model == identity.Model
                                     && d.SizeBytes == identity.SizeBytes);

    /// <summary>
    /// A null id counts as not virtual.
    /// </summary>
    public static bool IsVirtualPnp(string? pnpDeviceId) =>
        pnpDeviceId?.Contains("PROD_VIRTUAL_DISK", StringComparison.OrdinalIgnoreCase) == true;

    private Attribution ToAttribution(Disk identity)
    {
        var match = MatchToday(_today, identity);
        return match != null
            ? new Attribution(match.Model, match.Serial, match.SizeBytes, match.Letters, Known: true)
            : new Attribution(identity.Model, identity.Serial, identity.SizeBytes, Array.Empty<string>(), Known: true);
    }

    /// Folds this run's failure locations into the ledger and persists it, so
    /// a later run can show which catalogued disks are absent today.
    public void RecordMarods(IEnumerable<Marod> incoming)
    {
        lock (Gate)
        {
            // The merge happens under Gate so concurrent callers do not interleave the clear and
            // refill of the shared list.
            var merged = MergeMarods(_data.Marods, incoming);
            _data.Marods.Clear();
            _data.Marods.AddRange(merged);
            try { SaveTo(_path, _data); }
            catch { /* recording is an optimisation, never a failure */ }
        }
    }

    /// Union by serial, preferring the incoming model and letters where present,
    /// the higher failure count and the widest time span.
    public static List<Marod> MergeMarods(
        List<Marod> existing, IEnumerable<Marod> incoming)
    {
        // Marods with an empty serial are dropped on both sides, because serial is the only key.
        // Duplicate serials in existing would make ToDictionary throw, and that exception is not
        // caught in RecordMarods.
        var bySerial = existing.Where(m => m.Serial.Length > 0)
            .ToDictionary(m => m.Serial, m => m, StringComparer.OrdinalIgnoreCase);
        foreach (var m in incoming)
        {
            if (m.Serial.Length == 0) continue;
            // Count takes the maximum rather than the sum, so folding the same run's totals in
            // twice does not inflate them.
            if (bySerial.TryGetValue(m.Serial, out var old))
                bySerial[m.Serial] = new Marod(
                    old.Serial,
                    m.Model.Length > 0 ? m.Model : old.Model,
                    m.Letters.Count > 0 ? m.Letters : old.Letters,
                    Math.Max(old.Count, m.Count),
                    old.FirstUtc <= m.FirstUtc ? old.FirstUtc : m.FirstUtc,
                    old.LastUtc >= m.LastUtc ? old.LastUtc : m.LastUtc);
            else
                bySerial[m.Serial] = m;
        }
        // Most recent failure first.
        return bySerial.Values.OrderByDescending(m => m.LastUtc).ToList();
    }

    /// Ledger failure locations whose serial is attached RIGHT NOW - the disks
    /// this machine has logged errors on and still has.
    public List<MarodToday> MarodsToday() => MarodsIn(_data.Marods, _today);

    public static List<MarodToday> MarodsIn(List<Marod> marods, List<Disk> today)
    {
        var present = new List<MarodToday>();
        foreach (var m in marods)
        {
            var disk = today.FirstOrDefault(t =>
                string.Equals(t.Serial, m.Serial, StringComparison.OrdinalIgnoreCase));
            if (disk != null)
                present.Add(new MarodToday(disk.Model, disk.SizeBytes,
                    disk.Letters, m.Count, m.LastUtc));
        }
        return present;
    }

    public static LedgerData LoadFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            var text = File.ReadAllText(path).TrimStart();
            // A file that begins with '[' holds only boots and yields no Marods. The next save
            // rewrites it as LedgerData.
            if (text.StartsWith('['))   // a bare boot array: the interim format
                return new() { Boots = JsonSerializer.Deserialize<List<Boot>>(text, JsonOpts) ?? new() };
            return JsonSerializer.Deserialize<LedgerData>(text, JsonOpts) ?? new();
        }
        catch { return new(); }   // a corrupt ledger is an empty ledger, not a failure
    }

    public static void SaveTo(string path, LedgerData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOpts));
    }

    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zalvoza", "disk-ledger.json");

    private static DateTime ReadBootUtc()
    {
        try
        {
            foreach (ManagementBaseObject o in Wmi.Query(
                "SELECT LastBootUpTime FROM Win32_OperatingSystem", "root\\cimv2"))
            {
                var s = Wmi.Get<string>(o, "LastBootUpTime");
                if (s != null) return ManagementDateTimeConverter.ToDateTime(s).ToUniversalTime();
            }
        }
        catch { }
        // Fallback: now minus uptime. It may differ by a few seconds from the WMI value, and
        // SameBootTolerance absorbs that.
        return DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    private static List<Disk> Snapshot()
    {
        var letters = DiskUnits.Load();
        var disks = new List<Disk>();
        foreach (ManagementBaseObject o in Wmi.Query(
            "SELECT Index, Model, SerialNumber, Size, PNPDeviceID FROM Win32_DiskDrive", "root\\cimv2"))
        {
            // Virtual disks (PROD_VIRTUAL_DISK) are not hardware, so none
            // belongs in a hardware ledger.
            if (IsVirtualPnp(Wmi.Get<string>(o, "PNPDeviceID"))) continue;
            // The Index becomes Number, the same key used for DiskUnits letters and for event disk
            // numbers.
            var number = (int)Wmi.Get<uint>(o, "Index");
            var letterList = letters.TryGetValue(number, out var info)
                ? new List<string>(info.Letters)
                : new List<string>();
            disks.Add(new Disk(
                number,
                CleanModel(Wmi.Get<string>(o, "Model")),
                (Wmi.Get<string>(o, "SerialNumber") ?? "").Trim(),
                (long)Wmi.Get<ulong>(o, "Size"),
                letterList));
        }
        return disks;
    }

    /// WMI's Win32_DiskDrive.Model carries a " SCSI Disk Device" suffix on some
    /// devices. It is removed once, here, from the ledger's Model, so the
    /// matcher's serial-or-(Model, SizeBytes) fallback sees the same string on
    /// every boot.
    private static string CleanModel(string? model)
    {
        var s = (model ?? "").Trim();
        const string suffix = " SCSI Disk Device";
        // Only a trailing suffix is removed, once. Comparison ignores case.
        return s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? s[..^suffix.Length].Trim()
            : s;
    }

    private List<Assignment> WindowsAssignments()
    {
        // The log is read at most once per instance. An empty result is cached as well, so a
        // failed read is not retried.
        if (_assignments != null) return _assignments;
        var list = new List<Assignment>();
        try
        {
            // timediff() works in milliseconds.
            const long lookbackMs = WindowsLogDays * 86400000L;
            // The window covers WindowsLogDays days, e.g. 400 × 86,400,000 = 34,560,000,000 ms.
            // The long literal keeps the product from overflowing int.
            var query = $"*[System[EventID=1006 and TimeCreated[timediff(@SystemTime) <= {lookbackMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery(
                "Microsoft-Windows-Partition/Diagnostic", PathType.LogName, query));
            for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                using (rec)
                {
                    var a = ParseAssignment(rec);
                    if (a != null) list.Add(a);
                }
        }
        catch { /* an unreadable log yields no assignments */ }
        // Sorted by time. Resolution reorders anyway, so this order is not relied on for
        // correctness.
        list.Sort((x, y) => x.TimeUtc.CompareTo(y.TimeUtc));
        return _assignments = list;
    }

    private static DiskLedger.Assignment? ParseAssignment(EventRecord rec)
    {
        try
        {
            // One local-name walk finds every Data element whether or not its
            // XML is namespaced.
            var el = XDocument.Parse(rec.ToXml()).Descendants()
                .Where(e => e.Name.LocalName == "Data")
                .ToDictionary(e => (string?)e.Attribute("Name") ?? "",
                              e => e.Value, StringComparer.Ordinal);
            if (!el.TryGetValue("DiskNumber", out var n) || !int.TryParse(n, out var number))
                return null;
            var serial = (el.GetValueOrDefault("SerialNumber") ?? "").Trim();
            // A literal "NULL" serial is normalised to empty. This keeps it from matching other
            // "NULL" disks by serial and sends matching to the model-and-size fallback.
            if (serial.Equals("NULL", StringComparison.OrdinalIgnoreCase)) serial = "";
            // Manufacturer and model are joined with a space. The outer Trim removes that space
            // when either part is empty.
            var model = ((el.GetValueOrDefault("Manufacturer") ?? "").Trim() + " "
                       + (el.GetValueOrDefault("Model") ?? "").Trim()).Trim();
            var size = long.TryParse(el.GetValueOrDefault("Capacity"), out var c) ? c : 0;
            // A record with no TimeCreated is stamped with the current local time before
            // conversion. That places it as the newest assignment.
            return new Assignment((rec.TimeCreated ?? DateTime.Now).ToUniversalTime(),
                number, serial, model, size);
        }
        catch { return null; }
    }

    public sealed record Assignment(
        DateTime TimeUtc, int Number, string Serial, string Model, long SizeBytes);

    /// A disk this machine has seen fail, keyed by serial and accumulated
    /// across runs in the ledger.
    public sealed record Marod(string Serial, string Model, List<string> Letters,
                               int Count, DateTime FirstUtc, DateTime LastUtc);

    public sealed record MarodToday(string Model, long SizeBytes, IReadOnlyList<string> Letters,
                                    int Count, DateTime LastUtc);

    public sealed record Attribution(string Model, string Serial, long SizeBytes,
                                     IReadOnlyList<string> Letters, bool Known);
}
