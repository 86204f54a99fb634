using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// `zalvoza` with no command: what can be cleaned, measured and deleting nothing; and
/// `zalvoza clean [--yes] [--recycle-bin]`: a preview, or with --yes the cleanup itself.
/// </summary>
internal static class CleanCommand
{
    /// <summary>Sizes for the "that is about N photos or M films" line.</summary>
    private const long PhotoBytes = 3L << 20, FilmBytes = 1L << 30;

    /// <summary>
    /// Which rules a clean runs: null for the default ones; with the recycle bin, every default
    /// rule plus the bin rule, which is off by default.
    /// </summary>
    public static ISet<string>? RuleFilter(RuleSet rules, bool recycleBin) =>
        recycleBin
            ? rules.Rules.Where(r => r.EnabledByDefault || r.Category == CleanupCategory.RecycleBin)
                .Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

    /// <summary>The default report: every rule measured, nothing deleted.</summary>
    public static int Report(string[] args, bool isAdmin)
    {
        if (JsonOut.Requested(args)) return JsonOut.Write("clean", Payloads.CleanPreview(isAdmin), isAdmin);

        Ui.Line();
        Ui.Accent("  V I K T O R   the cleaner");
        Ui.Dim("  " + Strings.CliTagline);
        Ui.Line();
        Ui.Line("  " + Strings.CliModeLine(isAdmin ? Strings.CliModeAdmin : Strings.CliModeUser));
        Ui.Dim("  " + Strings.CliScanning);
        if (Load() is not { } rules) return 1;
        var report = new Scanner(rules, isAdmin).Scan();
        Ui.Line();

        foreach (var r in report.Results.Where(r => r.Bytes > 0))
        {
            string name = r.Rule.Name, size = Ui.Human(r.Bytes);
            if (r.Rule.Category == CleanupCategory.ReportOnly) Ui.Dim("    " + Strings.CliReportOnlyLine(name, size));
            else if (r.Rule.Category == CleanupCategory.RecycleBin) Ui.Dim("    " + Strings.CliBinLine(name, size));
            else if (!r.Rule.EnabledByDefault) Ui.Dim("    " + Strings.CliOptInLine(name, size));
            else Ui.Line($"    {Ui.Fit(name, 40)} {size,10}");
        }
        Ui.Line();
        Ui.Good("  " + Strings.CliCanCleanLabel(Ui.Human(report.TotalBytes)));
        string photos = (report.TotalBytes / PhotoBytes).ToString("N0");
        long films = report.TotalBytes / FilmBytes;
        Ui.Dim("  " + (films > 0 ? Strings.CliEquivPhotosMovies(photos, (int)films) : Strings.CliEquivPhotos(photos)));
        Ui.Dim("  " + Strings.CliSafetySummary(report.Results.Sum(r => r.BlockedBySafety.Count)));
        // As in the help, the admin hint is a Windows one.
        if (OperatingSystem.IsWindows() && !isAdmin && report.SkippedNeedsAdmin.Count > 0) Ui.Dim(Strings.CliAdminHint);
        Ui.Line();
        Ui.Dim("  " + Strings.CliDryRunNote);
        Ui.Dim("  " + Strings.CliHelpHint);
        Ui.Line();
        return 0;
    }

    public static int Run(string[] args, bool isAdmin)
    {
        bool yes = HasFlag(args, "--yes"), recycleBin = HasFlag(args, "--recycle-bin");
        if (JsonOut.Requested(args))
            return JsonOut.Write("clean", yes ? Payloads.CleanExecute(isAdmin, recycleBin) : Payloads.CleanPreview(isAdmin), isAdmin);

        Ui.Line();
        Ui.Accent("  " + Strings.CliCleanTitle);
        Ui.Line();
        if (Load() is not { } rules) return 1;
        var filter = RuleFilter(rules, recycleBin);

        if (!yes)
        {
            // The same rules a clean would run: the filter's, or the default ones.
            var chosen = new Scanner(rules, isAdmin).Scan().Results
                .Where(r => r.Rule.Category != CleanupCategory.ReportOnly
                            && (filter?.Contains(r.Rule.Id) ?? r.Rule.EnabledByDefault))
                .ToList();
            Ui.Line("  " + Strings.CliCleanFreeNow(Ui.Human(chosen.Where(r => !r.Rule.Reversible).Sum(r => r.Bytes))));
            Ui.Line("  " + Strings.CliCleanToQuarantinePreview(Ui.Human(chosen.Where(r => r.Rule.Reversible).Sum(r => r.Bytes))));
            Ui.Line();
            Ui.Dim("  " + Strings.CliCleanPreviewNote);
            Ui.Dim("  " + Strings.CliCleanConfirmHint);
            Ui.Line();
            return 0;
        }

        var store = new QuarantineStore();
        // Expired items go first, as in the GUI, before this run adds new ones.
        store.PurgeOlderThan();
        var report = new Cleaner(rules, isAdmin, store).Clean(filter);

        var freed = Ui.Human(report.BytesFreed);
        Ui.Good("  " + (report.UsedWindowsTools
            ? Strings.CliCleanFreedNowTools(freed, report.FilesHandled)
            : Strings.CliCleanFreedNow(freed, report.FilesHandled)));
        if (report.Skipped > 0) Ui.Warn("  " + Strings.CliCleanSkipped(report.Skipped));
        if (report.BytesQuarantined > 0)
        {
            Ui.Line("  " + Strings.CliCleanQuarantined(Ui.Human(report.BytesQuarantined)));
            Ui.Dim("  " + Strings.CliCleanRestoreHint);
            Ui.Dim("  " + Strings.CliCleanEmptyHint);
        }
        Ui.Line();
        return 0;
    }

    private static RuleSet? Load()
    {
        try { return RuleProvider.Load(); }
        catch (Exception e)
        {
            Ui.Warn("  " + Strings.CliLoadRulesFailed(e.Message));
            return null;
        }
    }

    private static bool HasFlag(string[] args, string flag) =>
        args.Any(a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
}
