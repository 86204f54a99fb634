using Zalvoza.Core.Cleaning;

namespace Zalvoza.Core;

/// <summary>One of a rule's largest files; for a bin item, its original path.</summary>
public sealed record ScanFile(string Path, long Bytes);

/// <summary>What one rule would take.</summary>
public sealed class RuleScan
{
    public RuleScan(CleanupRule rule) => Rule = rule;

    public CleanupRule Rule { get; }
    public long Bytes { get; set; }
    public int FileCount { get; set; }
    /// <summary>The largest files, biggest first (at most <see cref="Scanner.TopCount"/>).</summary>
    public List<ScanFile> TopFiles { get; } = [];
    /// <summary>Files and folders the rule reaches but the guard keeps.</summary>
    public List<string> BlockedBySafety { get; } = [];
}

/// <summary>The result of a dry run.</summary>
public sealed class ScanReport
{
    public List<RuleScan> Results { get; } = [];
    /// <summary>Rules left unmeasured because they need admin rights this run does not have.</summary>
    public List<CleanupRule> SkippedNeedsAdmin { get; } = [];

    /// <summary>What a clean without a choice would take: the default rules, report-only ones
    /// aside.</summary>
    public long TotalBytes => Results
        .Where(r => r.Rule.EnabledByDefault && r.Rule.Category != CleanupCategory.ReportOnly).Sum(r => r.Bytes);
}

/// <summary>
/// The dry run behind the clean window and the preview: measures every rule, off-by-default and
/// report-only ones too, exactly as <see cref="Cleaner"/> would walk it (same guard, age limit,
/// mask and admin skip), and touches nothing.
/// </summary>
public sealed class Scanner
{
    public const int TopCount = 5;

    private readonly RuleSet _rules;
    private readonly Safety _safety;
    private readonly bool _isAdmin;

    public Scanner(RuleSet rules, bool isAdmin)
    {
        _rules = rules;
        _safety = new Safety(rules.NeverTouch);
        _isAdmin = isAdmin;
    }

    /// <param name="progress">Gets the name of each rule as it is measured.</param>
    public ScanReport Scan(IProgress<string>? progress = null)
    {
        ScanReport report = new();
        foreach (CleanupRule rule in _rules.Rules)
        {
            if (rule.RequiresAdmin && !_isAdmin)
            {
                report.SkippedNeedsAdmin.Add(rule);
                continue;
            }
            progress?.Report(rule.Name);
            RuleScan result = new(rule);
            // The smallest of the kept files sits on top, so it is the one pushed out.
            PriorityQueue<ScanFile, long> top = new();

            if (rule.Category == CleanupCategory.RecycleBin)
            {
                foreach (BinItem item in RecycleBin.Items(rule.Paths))
                    Count(result, top, item.Shown, item.Bytes);
            }
            else if (rule.UsesWindowsHandlers)
            {
                result.Bytes = WindowsCleanup.Measure(rule.WindowsHandlers).Bytes;
            }
            else
            {
                DateTime cutoff = rule.MinAgeDays > 0 ? DateTime.Now.AddDays(-rule.MinAgeDays) : DateTime.MaxValue;
                foreach (string path in rule.Paths)
                    foreach (string expanded in PathExpander.Expand(path))
                    {
                        if (!_safety.IsSafe(expanded)) result.BlockedBySafety.Add(expanded);
                        else if (File.Exists(expanded)) MeasureFile(expanded, cutoff, result, top);
                        else if (Directory.Exists(expanded)) MeasureFolder(expanded, rule, cutoff, result, top);
                    }
            }

            while (top.Count > 0) result.TopFiles.Insert(0, top.Dequeue());
            report.Results.Add(result);
        }
        return report;
    }

    private void MeasureFolder(string folder, CleanupRule rule, DateTime cutoff, RuleScan result,
        PriorityQueue<ScanFile, long> top)
    {
        // The same walk as Cleaner.CleanFolder: no links entered, unreadable folders skipped.
        Stack<string> pending = new();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            try
            {
                foreach (string subdir in Directory.EnumerateDirectories(current))
                    if ((File.GetAttributes(subdir) & FileAttributes.ReparsePoint) == 0) pending.Push(subdir);
            }
            catch { }

            try
            {
                foreach (string file in Directory.EnumerateFiles(current, rule.FileMask))
                {
                    if (_safety.IsSafe(file)) MeasureFile(file, cutoff, result, top);
                    else result.BlockedBySafety.Add(file);
                }
            }
            catch { }
        }
    }

    private static void MeasureFile(string file, DateTime cutoff, RuleScan result, PriorityQueue<ScanFile, long> top)
    {
        try
        {
            FileInfo info = new(file);
            // Too new for the rule's age limit: the cleaner leaves it, so it is not counted.
            if (info.LastWriteTime > cutoff) return;
            Count(result, top, file, info.Length);
        }
        catch { }
    }

    private static void Count(RuleScan result, PriorityQueue<ScanFile, long> top, string path, long bytes)
    {
        result.Bytes += bytes;
        result.FileCount++;
        top.Enqueue(new ScanFile(path, bytes), bytes);
        if (top.Count > TopCount) top.Dequeue();
    }
}
