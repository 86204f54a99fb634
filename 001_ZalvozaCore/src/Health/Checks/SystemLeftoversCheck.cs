/*
 * Measures four kinds of Linux leftovers under a configurable root: cached .deb packages, journal
 * size, kernels other than the running one and the newest remaining one, and disabled snap
 * revisions. Run probes each source in turn and collects an Item with bytes, count and a cleanup
 * command. Any exception turns the whole result into Unknown. Totals and per-kind values go into
 * Facts, and the combined commands are offered for copying only once the total reaches
 * ShowFromBytes. Constructor arguments let tests replace the root, snap listing, running kernel
 * and disk-usage probe.
 */
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Zbytky, které se v systému hromadí samy od sebe: stažené balíčky, velký deník žurnálu,
/// staré kernely a vypnuté snapy. Kontrola jen počítá a nabízí příkazy k ručnímu úklidu.
/// </summary>
public sealed class SystemLeftoversCheck : IHealthCheck
{
    public string Id => "linux-leftovers";
    public HealthArea Area => HealthArea.System;

    /// <summary>
    /// 500 MiB, or 524,288,000 bytes, compared against the summed total. The journal threshold
    /// reuses it, so a journal that qualifies alone already makes the result big.
    /// </summary>
    public const long ShowFromBytes = 500L * 1024 * 1024;
    /// <summary>
    /// Caches under 50 MiB are left out of both the items and the total.
    /// </summary>
    private const long AptFromBytes = 50L * 1024 * 1024;
    private const long JournalFromBytes = ShowFromBytes;

    private readonly string _root;
    private readonly Func<string?> _snapList;
    private readonly string? _runningKernel;
    private readonly Func<string, long?> _allocated;

    public SystemLeftoversCheck(string root = "/", Func<string?>? snapList = null,
        string? runningKernel = null, Func<string, long?>? allocated = null)
    {
        // The default counts allocated blocks via du. When the probe returns null, Run falls back
        // to summing file lengths.
        _allocated = allocated ?? DuAllocated;
        _root = root;
        // The default yields null when snap is not on PATH or the command fails. Null means the
        // snap source counts as not detected.
        _snapList = snapList ?? (() => Proc.OnPath("snap")
            ? (Proc.Run("snap", "list", "--all") is { Ok: true } r ? r.Out : null)
            : null);
        _runningKernel = runningKernel;
    }

    /// <summary>
    /// Leading slashes are trimmed because Path.Combine would otherwise drop the root. For example,
    /// root "/tmp/r" and "/boot" give "/tmp/r/boot".
    /// </summary>
    private string P(string abs) => Path.Combine(_root, abs.TrimStart('/'));

    public HealthResult Run()
    {
        var items = new List<Item>();
        // Stays false only if no apt cache, journal directory, /boot or snap listing is found,
        // which yields Unknown.
        var detected = false;
        try
        {
            var apt = P("/var/cache/apt/archives");
            if (Directory.Exists(apt))
            {
                detected = true;
                var bytes = SafeFiles(apt, "*.deb", false).Sum(f => f.Length);
                if (bytes >= AptFromBytes)
                    items.Add(new Item("apt", bytes, 0, "sudo apt clean"));
            }

            var jrn = P("/var/log/journal");
            if (Directory.Exists(jrn))
            {
                detected = true;
                // If du is unavailable, the fallback recursively sums files matching "*.journal*".
                var bytes = _allocated(jrn) ?? SafeFiles(jrn, "*.journal*", true).Sum(f => f.Length);
                if (bytes >= JournalFromBytes)
                    items.Add(new Item("journal", bytes, 0, "sudo journalctl --vacuum-size=200M"));
            }

            var boot = P("/boot");
            if (Directory.Exists(boot))
            {
                detected = true;
                var installed = SafeFiles(boot, "vmlinuz-*", false)
                    .Select(f => f.Name["vmlinuz-".Length..]).ToList();
                var running = _runningKernel ?? ReadRunningKernel();
                var old = OldKernels(installed, running);
                if (old.Count > 0)
                {
                    // For each old version, sums the /boot files ending in "-" plus that version,
                    // and everything under /lib/modules for that version.
                    var bytes = old.Sum(v =>
                        SafeFiles(boot, "*-" + v, false).Sum(f => f.Length) +
                        SafeFiles(P("/lib/modules/" + v), "*", true).Sum(f => f.Length));
                    items.Add(new Item("kernels", bytes, old.Count, "sudo apt autoremove --purge"));
                }
            }

            var snap = _snapList();
            if (snap != null)
            {
                detected = true;
                var disabled = ParseSnapDisabled(snap);
                if (disabled.Count > 0)
                {
                    // A missing .snap file adds 0 bytes.
                    var bytes = disabled.Sum(s => FileLen(P($"/var/lib/snapd/snaps/{s.Name}_{s.Rev}.snap")));
                    var cmd = string.Join(" && ",
                        disabled.Select(s => $"sudo snap remove {s.Name} --revision={s.Rev}"));
                    items.Add(new Item("snaps", bytes, disabled.Count, cmd));
                }
            }
        }
        catch (Exception ex)
        {
            // An exception here discards every item already gathered.
            return HealthResult.Unknown(Id, Area, Strings.LeftoversTitle, ex.Message);
        }

        if (!detected)
            return HealthResult.Unknown(Id, Area, Strings.LeftoversTitle,
                "žádný známý správce balíčků");

        var total = items.Sum(i => i.Bytes);
        var facts = new Dictionary<string, string> { ["totalBytes"] = total.ToString() };
        foreach (var item in items)
        {
            // Keys look like "aptBytes" or "kernelsCount". Count keys appear only for kinds with a
            // nonzero count.
            facts[item.Kind + "Bytes"] = item.Bytes.ToString();
            if (item.Count > 0) facts[item.Kind + "Count"] = item.Count.ToString();
        }
        // Joined with "&&", so each command runs only if the previous one succeeded.
        var commands = string.Join(" && ", items.Select(i => i.Command));
        if (items.Count > 0) facts["commands"] = commands;

        if (total < ShowFromBytes)
            return new HealthResult
            {
                Id = Id, Area = Area, ExcludeFromScore = true,
                Severity = HealthSeverity.Ok, Action = HealthAction.None,
                Title = Strings.LeftoversTitle,
                Finding = Strings.LeftoversFindingOk,
                Facts = facts
            };

        // The default branch handles "snaps", the only kind left after the three named ones.
        var breakdown = string.Join(", ", items.Select(i => i.Kind switch
        {
            "apt" => Strings.LeftoversItemApt(DiskUnits.Human(i.Bytes)),
            "journal" => Strings.LeftoversItemJournal(DiskUnits.Human(i.Bytes)),
            "kernels" => Strings.LeftoversItemKernels(i.Count, DiskUnits.Human(i.Bytes)),
            _ => Strings.LeftoversItemSnaps(i.Count, DiskUnits.Human(i.Bytes))
        }));

        return new HealthResult
        {
            Id = Id, Area = Area, ExcludeFromScore = true,
            Severity = HealthSeverity.Info, Action = HealthAction.UserMustDo,
            Title = Strings.LeftoversTitleBig,
            Finding = Strings.LeftoversFinding(DiskUnits.Human(total), breakdown),
            Advice = Strings.LeftoversAdvice(commands),
            CopyText = commands,
            Facts = facts
        };
    }

    /// <summary>Nainstalované verze kromě běžící a kromě nejnovější z ostatních. Není-li běžící verze známá, vrací prázdný seznam.</summary>
    public static List<string> OldKernels(IEnumerable<string> installed, string? running)
    {
        var known = installed.Distinct().ToList();
        // An unknown running kernel, or one absent from /boot, yields nothing to remove.
        if (string.IsNullOrWhiteSpace(running) || !known.Contains(running)) return new();
        var others = known.Where(v => v != running).OrderByDescending(v => v, KernelVersionComparer.Instance).ToList();
        // Example: with versions 5.15.0-91, 6.5.0-14 and 6.5.0-21 where 6.5.0-14 is running, the
        // others sorted descending are 6.5.0-21 then 5.15.0-91. Skipping the newest leaves
        // 5.15.0-91. The result is returned in ascending order.
        return others.Skip(1).OrderBy(v => v, KernelVersionComparer.Instance).ToList();
    }

    /// <summary>`snap list --all` → dvojice (jméno, revize) vypnutých snapů.</summary>
    public static List<(string Name, string Rev)> ParseSnapDisabled(string output)
    {
        var result = new List<(string, string)>();
        // The first line is the column header.
        foreach (var line in output.Split('\n').Skip(1))
        {
            var c = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (c.Length < 6) continue;
            // The last column holds comma-separated notes such as "disabled,classic".
            if (!c[^1].Split(',').Contains("disabled")) continue;
            // The revision is the third column and must be all digits.
            if (!Regex.IsMatch(c[2], @"^\d+$")) continue;
            result.Add((c[0], c[2]));
        }
        return result;
    }

    /// <summary>Skutečně zabrané bajty podle `du -s -B1`. null = du není nebo selhal.</summary>
    public static long? DuAllocated(string dir)
    {
        if (!Proc.OnPath("du")) return null;
        var r = Proc.Run("du", "-s", "-B1", dir);
        // du prints the byte count, then a tab and the path, so the first token is the size.
        var first = r.Out.Split('\t', ' ', '\n').FirstOrDefault();
        // Returns null on a failed run or an unparsable number.
        return r.Ok && long.TryParse(first, out var b) ? b : null;
    }

    private string ReadRunningKernel()
    {
        // On a read failure, "" makes OldKernels report no old kernels.
        try { return File.ReadAllText(P("/proc/sys/kernel/osrelease")).Trim(); }
        catch { return ""; }
    }

    private static IEnumerable<FileInfo> SafeFiles(string dir, string mask, bool recursive)
    {
        try
        {
            if (!Directory.Exists(dir)) return Enumerable.Empty<FileInfo>();
            // Skipping reparse points keeps symlinks out of the counts.
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = recursive, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            // ToList forces enumeration inside the try, so errors raised during iteration are
            // caught here.
            return new DirectoryInfo(dir).EnumerateFiles(mask, opts).ToList();
        }
        catch { return Enumerable.Empty<FileInfo>(); }
    }

    private static long FileLen(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }

    /// <summary>
    /// Count is 0 for apt and journal. For kernels and snaps, it holds the number of versions or
    /// revisions.
    /// </summary>
    public sealed record Item(string Kind, long Bytes, int Count, string Command);

    private sealed class KernelVersionComparer : IComparer<string>
    {
        public static readonly KernelVersionComparer Instance = new();
        public int Compare(string? a, string? b)
        {
            // Compares runs of digits numerically. For example, "6.5.0-9" against "6.5.0-14" gives
            // 9 < 14, whereas plain string order would put "-14" first.
            static List<long> Parts(string? s) =>
                Regex.Matches(s ?? "", @"\d+").Select(m => long.Parse(m.Value)).ToList();
            var pa = Parts(a);
            var pb = Parts(b);
            for (var i = 0; i < Math.Min(pa.Count, pb.Count); i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            var cmp = pa.Count.CompareTo(pb.Count);
            // Ties go to the version with more numeric parts, then to ordinal string order. This
            // way only identical strings compare as equal.
            return cmp != 0 ? cmp : string.CompareOrdinal(a, b);
        }
    }
}
