/*
 * Finds locations above a size threshold that no cleanup rule covers, using CoverageScanner, and
 * reports them as JSON or as console text. Options come straight from the raw argument array
 * through HasFlag and ValueAfter. --min is given in MB and turned into bytes, and --top limits how
 * many hits are listed. --save writes the normalized paths of all hits to a baseline file, and
 * --since compares the current hits against that file so that only paths missing from it are shown
 * as new. A failure to load rules returns 1.
 */
using Zalvoza.Core.Insight;

namespace Zalvoza.Cli;

/// <summary>
/// `zalvoza coverage` — developer tool: which locations weigh something and no rule covers them.
///
/// Read-only, deletes NOTHING. Two modes: one-off revisit (weird folder — add a rule) and
/// a baseline for rules-that-grow.
/// </summary>
internal static class CoverageCommand
{
    public static int Run(string[] args)
    {
        // Falls back to 100 when --min is missing or not a number. For example, "--min abc" gives
        // 100, while "--min 250" gives 250 MB, which is 262,144,000 bytes.
        long minMb = long.TryParse(ValueAfter(args, "--min") ?? "100", out var m) ? m : 100;
        int top = int.TryParse(ValueAfter(args, "--top") ?? "30", out var t) ? t : 30;
        var baselinePath = ValueAfter(args, "--baseline") ?? DefaultBaselinePath();
        var save = HasFlag(args, "--save");
        var since = HasFlag(args, "--since");
        // The 1024L literals keep the multiplication in long, so large MB values do not overflow
        // int.
        long minBytes = minMb * 1024L * 1024L;

        CoverageScanner scanner;
        // Rules load in the constructor, so a bad rule set stops the command before any scan.
        try { scanner = new CoverageScanner(); }
        catch (Exception e) { Ui.Warn("  Pravidla se nenacetla: " + e.Message); return 1; }

        // JSON mode scans without progress output and returns here. The baseline is read before it
        // is saved, so --since with --save compares against the old file and then overwrites it.
        if (JsonOut.Requested(args))
        {
            var r = scanner.Scan(minBytes);
            var baseFound = since ? LoadBaseline(baselinePath) : null;
            // Saves every hit, not only the first --top ones.
            if (save) SaveBaseline(baselinePath, r.Hits.Select(h => CoverageScanner.Norm(h.Path)));
            return JsonOut.Write("coverage", new
            {
                minBytes = minBytes,
                rules = r.RuleCount,
                expandedPaths = r.ExpandedPaths,
                protectedSkipped = r.ProtectedSkipped,
                zones = r.Zones,
                totalBytes = r.TotalBytes,
                uncovered = r.Hits.Take(top).Select(h => new { path = h.Path, bytes = h.Bytes, programHint = h.ProgramHint }).ToList(),
                // Diff proti baseline — co je nove (nepokryte) oproti dohodnute sade.
                since = baseFound is null ? null : r.Hits.Where(h => !baseFound.Contains(CoverageScanner.Norm(h.Path))).Select(h => new { path = h.Path, bytes = h.Bytes }).ToList(),
            });
        }

        Ui.Line("");
        Ui.Accent("  V I K T O R   —   coverage");
        Ui.Dim("  co zere misto a nepokryva to zadne pravidlo (vyvojarsky nastroj, nic nemaze)");
        Ui.Line("");

        bool live = !Console.IsOutputRedirected;
        var progress = live ? new Progress<string>(zone => Console.Write("\r  • " + Ui.Fit(zone, 60))) : null;
        var result = scanner.Scan(minBytes, progress);
        if (live) Console.Write("\r" + new string(' ', 70) + "\r");

        Ui.Dim($"  pravidel: {result.RuleCount} · rozbaleno na {result.ExpandedPaths} cest · prah {minMb} MB");
        foreach (var z in result.Zones) Ui.Dim("  zona: " + z);
        Ui.Line("");

        var hits = result.Hits;
        // Returning here skips both --since and --save, so an empty result never writes or
        // compares a baseline.
        if (hits.Count == 0)
        {
            Ui.Good("  Nic nepokryteho nad prahem. (Zkus nizsi --min.)");
            Ui.Line("");
            return 0;
        }

        Ui.Accent("  NEPOKRYTO ZADNYM PRAVIDLEM (" + Ui.Human(result.TotalBytes) + " celkem):");
        int hints = 0;
        foreach (var h in hits.Take(top))
        {
            Ui.Line($"   {Ui.Human(h.Bytes),10}  {h.Path}");
            if (h.ProgramHint is not null) { hints++; Ui.Warn("               ^ POZOR: " + h.ProgramHint); }
        }
        // Suggests rerunning with --top set to the total hit count, which lists everything.
        if (hits.Count > top) Ui.Dim($"   … a dalsich {hits.Count - top} (--top {hits.Count})");

        if (hints > 0)
        {
            Ui.Line("");
            Ui.Warn($"  {hints}x oznaceno jako mozny PROGRAM, ne cache. Nez na to napises pravidlo,");
            Ui.Warn("  otevri tu slozku — smazani aplikace ji rozbije. (Pojistka drzi \\app- a Update.exe.)");
        }
        Ui.Line("");

        // --since — baseline diff.
        if (since)
        {
            var baseline = LoadBaseline(baselinePath);
            if (baseline is null) Ui.Warn("  Baseline neni (" + baselinePath + ") — zaloz ji: zalvoza coverage --save");
            else
            {
                // Hits are normalized the same way as the saved paths, and the set from
                // LoadBaseline ignores case.
                var newly = hits.Where(h => !baseline.Contains(CoverageScanner.Norm(h.Path))).ToList();
                Ui.Line("");
                if (newly.Count == 0) Ui.Good("  NOVE OD MINULE: nic. (Klid.)");
                else
                {
                    Ui.Accent($"  NOVE OD MINULE ({newly.Count}):");
                    foreach (var h in newly) Ui.Line($"   {Ui.Human(h.Bytes),10}  {h.Path}");
                }
                Ui.Line("");
            }
        }

        if (result.ProtectedSkipped > 0)
            Ui.Dim($"  Pojistka vynechala {result.ProtectedSkipped} cest (hesla, relace, tva data) — spravne.");

        if (save)
        {
            SaveBaseline(baselinePath, hits.Select(h => CoverageScanner.Norm(h.Path)));
            Ui.Dim("  Baseline ulozena: " + baselinePath);
        }
        Ui.Line("");
        return 0;
    }

    private static string DefaultBaselinePath() =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zalvoza", "coverage-baseline.json");

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, and callers treat that as no
    /// baseline. A file holding JSON null gives an empty set, so every hit counts as new.
    /// </summary>
    private static HashSet<string>? LoadBaseline(string path)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            var doc = System.Text.Json.JsonSerializer.Deserialize<BaselineFile>(System.IO.File.ReadAllText(path));
            return new HashSet<string>(doc?.Paths ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors become a warning rather than an exception, so the command still exits normally.
    /// </summary>
    private static void SaveBaseline(string path, IEnumerable<string> paths)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // "u" is the universal sortable date pattern; the field is only written, never read
            // back here.
            var doc = new BaselineFile { Created = DateTimeOffset.Now.ToString("u"), Paths = paths.ToList() };
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(doc,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Ui.Warn("  Baseline se neulozila: " + e.Message); }
    }

    /// <summary>
    /// Stored with the serializer's default property names, Created and Paths.
    /// </summary>
    private sealed class BaselineFile
    {
        public string Created { get; set; } = "";
        public List<string> Paths { get; set; } = new();
    }

    private static bool HasFlag(string[] args, string flag) => args.Any(a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The loop stops before the last argument, so a flag with nothing after it yields null; the
    /// first match wins.
    /// </summary>
    private static string? ValueAfter(string[] args, string flag)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
