using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health;
/// <summary>
/// Splits the memory the system reports as <em>used</em> into the programs holding it, so the
/// RAM bar can show <em>what</em> the memory is spent on instead of only a number. The sum of
/// the slices never exceeds the reported figure, so no slice invents memory that is not there.
/// </summary>
public static class MemoryBreakdown
{
    /// <summary>
    /// The most programs named on their own; everything beyond them is fenced off as the rest,
    /// or the bar would carry one unreadable sliver per process.
    /// </summary>
    public const int TopCount = 7;

    /// <summary>
    /// The bar's order: the rest slice first, then the named programs in descending size.
    /// </summary>
    public static IReadOnlyList<MemorySlice> BarOrder(IReadOnlyList<MemorySlice> slices) =>
        slices.Where(s => s.IsRest).Concat(slices.Where(s => !s.IsRest)).ToList();
    /// <summary>
    /// Memory actually spent, attributed to the programs spending it — as of this moment. Callers
    /// that read the figure on a schedule should measure once and call Compose per reading, so the
    /// slices and the reported used-bytes describe the same instant.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<MemorySlice> Slices(long usedBytes) =>
        Compose(Measure(), usedBytes);
    /// <summary>
    /// Working sets grouped by process name, largest first. The snapshot is never one instant —
    /// processes die and respawn while it is walked, and ProcessName has to open each process
    /// again, so any of them may vanish in between; such a process is simply skipped.
    /// </summary>
    public static IReadOnlyList<MemorySlice> Measure()
    {
        // Case-insensitive keys, so instances of the same program reported under differently cased
        // names merge into one slice.
        var byName = new Dictionary<string, (long bytes, int count)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var name = p.ProcessName;
                if (string.IsNullOrWhiteSpace(name)) continue;
                var ws = p.WorkingSet64;
                // A process with no working set would only add an empty sliver to the bar.
                if (ws <= 0) continue;
                // Several instances of one program are one slice — a user picks the program,
                // not its replicas, and splitting them would scatter the thing they acted on.
                byName.TryGetValue(name, out var cur);
                byName[name] = (cur.bytes + ws, cur.count + 1);
            }
            catch (InvalidOperationException) { /* exited between enumeration and ProcessName */ }
            catch (System.SystemException) { /* GetProcesses cannot promise every access; skip, never crash */ }
            finally
            {
                // Every Process from GetProcesses holds a handle; it is released whether the read
                // succeeded or threw.
                p.Dispose();
            }
        }

        return byName.Select(kv => new MemorySlice(kv.Key, kv.Value.bytes, kv.Value.count))
            .OrderByDescending(s => s.Bytes)
            .ToList();
    }
    /// <summary>
    /// Cuts a rest out of a measured moment: the programs that fit inside the reported amount
    /// win the bar, and whatever is left over is honest anonymous memory (the rest slice, named).
    /// If the programs alone overshoot — the two figures were taken moments apart — the tail
    /// that would not fit is dropped, so the bar never sums above the reported total.
    /// </summary>
    public static IReadOnlyList<MemorySlice> Compose(IReadOnlyList<MemorySlice> measured, long usedBytes)
    {
        // A zero or negative reading gives an empty bar, not a lone rest slice.
        if (usedBytes <= 0) return Array.Empty<MemorySlice>();
        // Zero-byte entries never take one of the TopCount places.
        var named = measured.Where(s => s.Bytes > 0).OrderByDescending(s => s.Bytes).Take(TopCount).ToList();
        // Drops the smallest named slice until the rest fit: used 8 GB against 5 + 2 + 2 GB drops
        // the last 2 GB, leaving 7 GB named and 1 GB rest.
        while (named.Count > 0 && named.Sum(s => s.Bytes) > usedBytes)
            named.RemoveAt(named.Count - 1);
        var rest = usedBytes - named.Sum(s => s.Bytes);
        var result = new List<MemorySlice>(named.Count + 1);
        result.AddRange(named);
        // The rest slice is always appended, even at zero bytes, so any positive reading yields at
        // least one slice.
        result.Add(new MemorySlice(Strings.MemUseRest, Math.Max(0, rest), 0, IsRest: true));
        return result;
    }
}
