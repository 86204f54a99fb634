using System.Text;
using System.Text.RegularExpressions;

namespace Zalvoza.Core.Insight;

/// <summary>
/// ProgramHint is null when nothing suggests an installed program; otherwise it holds a
/// human-readable reason.
/// </summary>
public sealed record CoverageHit(string Path, long Bytes, string? ProgramHint);

public sealed record CoverageResult(
    IReadOnlyList<CoverageHit> Hits,
    IReadOnlyList<string> Zones,
    int RuleCount,
    int ExpandedPaths,
    long ProtectedSkipped,
    long MinBytes = 0)
{
    /// <summary>
    /// Sums only reported hits, so folders under MinBytes and protected folders never count toward
    /// the total.
    /// </summary>
    public long TotalBytes => Hits.Sum(h => h.Bytes);
}

/// <summary>
/// Coverage map: finds big folders in the usual data zones that no rule
/// covers, measures them and reports them.
///
/// This is deliberately not the rules: it decides nothing and removes nothing.
/// It tells "nothing left" apart from "here is a big folder that only needs a rule".
/// </summary>
public sealed class CoverageScanner
{
    // --- Scan bounds ---------------------------------------------------

    private const int MaxDepth = 6;            // below this a folder is measured whole
    private const int MinDepth = 1;            // a zone itself is never reported, only its subfolders

    private readonly string[] _covered;
    private readonly Safety _safety;
    private readonly int _ruleCount;
    /// <summary>
    /// Scan overwrites this and _skippedProtected, so one instance runs one scan at a time.
    /// </summary>
    private long _minBytes;
    private long _skippedProtected;

    /// <param name="rules">Rules to cover; <c>null</c> loads shipped + overlay exactly like the cleaner does.</param>
    public CoverageScanner(RuleSet? rules = null)
    {
        rules ??= RuleProvider.Load();
        _ruleCount = rules.Rules.Count;
        _safety = new Safety(rules.NeverTouch);
        _covered = rules.Rules.SelectMany(r => r.Paths)
            .SelectMany(SafeExpand)
            .Select(Norm)
            .Where(p => p.Length > 3) // `C:` would cover the whole drive
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Collects folders inside the zones that no rule covers.
    /// </summary>
    /// <param name="minBytes">How big a measured folder must be to make the map.</param>
    public CoverageResult Scan(long minBytes, IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        _minBytes = minBytes;
        _skippedProtected = 0;

        // Missing zones are dropped here, so the result's Zones lists only folders that exist.
        var zones = Zones().Where(Directory.Exists).ToList();
        var found = new List<(string path, long bytes)>();
        foreach (var z in zones)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(z);
            Visit(z, 0, found, cancel);
        }

        // Largest first, so the report's Take(top) keeps the biggest folders.
        var hits = found.OrderByDescending(f => f.bytes)
            .Select(f => new CoverageHit(f.path, f.bytes, ProgramHint(f.path)))
            .ToList();
        return new CoverageResult(hits, zones, _ruleCount, _covered.Length, _skippedProtected, minBytes);
    }

    public static IEnumerable<string> Zones()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\AppData\LocalLow");
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Environment.ExpandEnvironmentVariables(@"%WINDIR%\Temp");
    }

    private void Visit(string dir, int depth, List<(string path, long bytes)> found, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();

        // Guards run before the descent, so that nothing inside a guarded
        // folder gets measured either.
        if (IsCovered(dir)) return;
        // A protected folder is counted but neither measured nor opened.
        if (!_safety.IsSafe(dir))
        {
            _skippedProtected++;
            return;
        }
        // The application's own data folder is not reported.
        if (Norm(dir).Equals(ZalvozaDataDir, StringComparison.OrdinalIgnoreCase)) return;

        // A zone itself, and a folder holding a covered one (down to MaxDepth),
        // is opened; anything else is measured whole and reported if big enough.
        var measure = depth >= MinDepth && (depth >= MaxDepth || !HasCoveredInside(dir));
        // Example: a zone at depth 0 is always opened; at depth 1 a folder with no covered folder
        // inside is measured whole. At depth 6 it is measured even if something inside is covered,
        // because Measure skips covered subfolders.
        if (!measure)
        {
            foreach (var sub in SubDirs(dir)) Visit(sub, depth + 1, found, cancel);
            return;
        }
        var measured = Measure(dir);
        // With minBytes 0 every measured folder is reported, empty ones included.
        if (measured >= _minBytes)
            found.Add((dir, measured));
    }

    /// <summary>Size of a folder's contents, never crossing into a covered or protected folder.</summary>
    private long Measure(string dir)
    {
        long total = 0;
        DirectoryInfo di;
        try { di = new DirectoryInfo(dir); } catch { return 0; }
        try { foreach (var file in di.EnumerateFiles()) total += file.Length; }
        catch
        {
            // unreadable file listing: the files count as zero, subfolders are still measured
        }
        // SubDirs skips reparse points, so junctions and links are not followed and cannot loop or
        // count twice.
        foreach (var sub in SubDirs(dir))
            if (!IsCovered(sub) && _safety.IsSafe(sub)) total += Measure(sub);
        return total;
    }

    /// <summary>
    /// Says whether a folder looks like an installed program rather than a cache,
    /// or <c>null</c> when nothing points that way.
    /// </summary>
    public static string? ProgramHint(string dir)
    {
        try
        {
            var di = new DirectoryInfo(dir);
            // Squirrel: inside `app-x.y.z` there are the binaries of an actual app.
            foreach (var sub in di.EnumerateDirectories())
                if (sub.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return $"je uvnitr {sub.Name} = SAMOTNA APLIKACE (Squirrel), NEMAZAT";
            // The Squirrel checks run before the .exe count, so they take precedence over it.
            if (di.EnumerateFiles("Update.exe").Any()) return "je uvnitr Update.exe (Squirrel) = updater aplikace, NEMAZAT";
            // A folder with program binaries directly inside, or one level
            // down, is not a cache.
            var exe = di.EnumerateFiles("*.exe").Count();
            foreach (var sub in di.EnumerateDirectories())
            {
                // Counting stops at 3. For example, 1 .exe in the folder plus 2 in the first
                // subfolder stops the walk there.
                if (exe >= 3) break;
                try { exe += sub.EnumerateFiles("*.exe").Count(); } catch { } // an unreadable subfolder does not stop the walk
            }
            if (exe >= 3) return $"je uvnitr {exe}+ .exe = nejspis program, ne cache — otevri to";
        }
        catch
        {
            // access denied / disappeared: no hint
        }
        return null;
    }

    /// <summary>
    /// Subfolders of a folder, skipping reparse points; any error quietly ends the listing.
    /// </summary>
    private static IEnumerable<string> SubDirs(string dir)
    {
        DirectoryInfo di;
        try { di = new DirectoryInfo(dir); }
        catch (Exception) { yield break; }

        // A yield return cannot sit in a try that has a catch, so the enumerator is driven by
        // hand. This lets an error from MoveNext end the listing instead of escaping.
        IEnumerator<DirectoryInfo> it;
        try { it = di.EnumerateDirectories().GetEnumerator(); }
        catch (Exception) { yield break; }

        while (true)
        {
            DirectoryInfo sub;
            try { if (!it.MoveNext()) break; sub = it.Current; }
            catch (Exception) { break; }
            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) yield return sub.FullName;
        }
    }

    private bool IsCovered(string dir)
    {
        var n = Norm(dir);
        // The appended separator keeps a covered C:\Foo from also covering C:\FooBar.
        foreach (var c in _covered)
            if (n.Equals(c, StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith(c + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Does the folder contain one already covered? Then it is not reported whole.</summary>
    private bool HasCoveredInside(string dir)
    {
        // The trailing separator means only true descendants match, never the folder itself or a
        // sibling sharing its prefix.
        var n = Norm(dir) + Path.DirectorySeparatorChar;
        foreach (var c in _covered)
            if (c.StartsWith(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static IEnumerable<string> SafeExpand(string pattern)
    {
        // ToList forces the expansion inside the try. A lazy sequence would throw later, outside
        // the catch.
        try { return PathExpander.Expand(pattern).ToList(); }
        catch (Exception)
        {
            // one broken pattern must not blank the whole coverage.
            return [];
        }
    }

    /// <summary>
    /// Only trailing separators are trimmed. Case is handled by the OrdinalIgnoreCase comparisons,
    /// and no other path normalisation happens.
    /// </summary>
    public static string Norm(string p) => p.TrimEnd('\\', '/');

    // --- Anonymous report -----------------------------------------------

    /// <summary>Version of the anonymous report format.</summary>
    public const int ReportSchema = 1;

    /// <summary>
    /// Report of the map without personal data, meant to be shared.
    ///
    /// Paths under the known roots are written with the root as a variable;
    /// `%LOCALAPPDATALOW%` is tried before `%LOCALAPPDATA%`, since the latter
    /// is a prefix of the former. Nothing is measured here: the sizes come
    /// from the scan result.
    /// </summary>
    public static string ToAnonymousReport(CoverageResult res, string appVer = "?", string lang = "?", string os = "?", int top = 60)
    {
        // Tabs and line breaks become spaces, so a value cannot add columns or rows to the
        // tab-separated report.
        static string Ocisti(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        var sb = new StringBuilder();
        sb.Append("# zalvoza-coverage ").Append(ReportSchema).AppendLine();
        sb.Append("# appver=").Append(Ocisti(appVer)).Append("\tlang=").Append(Ocisti(lang)).Append("\tos=").Append(Ocisti(os)).AppendLine();
        sb.Append("# rules=").Append(res.RuleCount).Append("\titems=").Append(res.Hits.Count)
          .Append("\ttotalBytes=").Append(res.TotalBytes).Append("\tprotectedSkipped=").Append(res.ProtectedSkipped)
          .Append("\tminBytes=").Append(res.MinBytes).AppendLine();
        sb.AppendLine("# bytes\tpath\tflag");
        foreach (var h in res.Hits.Take(top))
        {
            sb.Append(h.Bytes).Append('\t').Append(Ocisti(Anonymize(h.Path)));
            // Only the flag is written, never the hint text, because that text can contain a
            // subfolder name.
            if (h.ProgramHint != null) sb.Append("\tprogram");
            sb.AppendLine();
        }
        // The count of dropped rows is recorded so the reader knows the list is cut short.
        if (res.Hits.Count > top) sb.Append("# truncated=").Append(res.Hits.Count - top).AppendLine();
        return sb.ToString();
    }

    public static string Anonymize(string path)
    {
        (string root, string token)[] mapa =
        [
            (Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\AppData\LocalLow"), "%LOCALAPPDATALOW%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "%PROGRAMDATA%"),
            (Environment.ExpandEnvironmentVariables(@"%WINDIR%"), "%WINDIR%")
        ];
        // An empty root would match every path through StartsWith, so it is skipped.
        foreach (var (root, token) in mapa)
            if (root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return token + path[root.Length..];
        // `C:\Users\Someone\...` — the account name goes, the rest stays.
        return Regex.Replace(path, @"^([a-zA-Z]:\\Users\\)[^\\]+", "$1<uzivatel>", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recomputed on every access. It is compared after Norm, the same way visited folders are.
    /// </summary>
    private static string ZalvozaDataDir => Norm(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvoza"));
}
