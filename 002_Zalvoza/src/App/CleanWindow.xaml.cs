/*
 * Shows what a cleanup scan found, lets the user choose rules, and runs the cleanup with progress
 * and cancellation. Loading the window starts a background scan and turns its results into rows.
 * Toggling a row recomputes the totals and the button label. One button starts a run, cancels it
 * while it is running, and is hidden once a run has finished.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Strings = Zalvoza.Core.Resources.Strings;

namespace Zalvoza.App;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class CleanWindow
{
    private readonly bool _isAdmin;
    /// <summary>
    /// Set after a run returns a report, whether it finished or was cancelled, so later clicks do
    /// nothing. A failed run leaves it false so the user can retry.
    /// </summary>
    private bool _done;
    /// <summary>
    /// Turns the clean button into a cancel button while a run is in progress.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Exists only while a run is active and is disposed and cleared when the run ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts empty, so totals computed before the scan finishes are zero.
    /// </summary>
    private List<CleanRowVm> _rows = new();

    public CleanWindow(bool isAdmin)
    {
        _isAdmin = isAdmin;
        InitializeComponent();
        // A rule file that cannot be read, or a failed scan, ends the loading screen and is shown.
        Loaded += async (_, _) =>
        {
            try { await ScanAsync(); }
            catch (Exception ex) { LoadingView.Finish(); TotalText.Text = Strings.GuiCleanFailed(ex.Message); }
        };
    }

    private async Task ScanAsync()
    {
        TotalText.Text = Strings.GuiCleanCountingMore;
        LoadingView.Begin(NoirScene.Chalk);
        // Loading rules and scanning run on a worker thread. The controls are updated only after
        // the await, back on the window's thread.
        var (rows, sabotoPozitva, zablokovano) = await Task.Run(() =>
        {
            var rules = RuleProvider.Load();
            var scan = new Zalvoza.Core.Scanner(rules, _isAdmin).Scan();
            // Leaves out the report-only Positives category and rules that found no bytes, and
            // puts the largest rule first.
            var rowList = scan.Results.Where(r => r.Rule.Category != CleanupCategory.Positives && r.Bytes > 0)
                .OrderByDescending(r => r.Bytes)
                .Select(r =>
            {
                var files = r.TopFiles.Select(f => new CleanFileVm
                {
                    Path = f.Path,
                    SizeText = MainWindow.HumanSize(f.Bytes),
                }).ToList();
                var shown = r.TopFiles.Sum(f => f.Bytes);
                // Files not listed are summarised by count and size. For example, 50 files with 5
                // shown totalling 3 MB out of 10 MB gives 45 more files and 7 MB.
                var more = r.FileCount - r.TopFiles.Count;
                return new CleanRowVm
                {
                    RuleId = r.Rule.Id,
                    Name = r.Rule.Name,
                    Bytes = r.Bytes,
                    WhySafe = r.Rule.WhySafe,
                    Reversible = r.Rule.Reversible,
                    IsSelected = CleanPreselect.Select(r.Rule.Id, r.Bytes),
                    TopFiles = files,
                    MoreText = more > 0 ? Strings.GuiCleanMoreFiles(more, MainWindow.HumanSize(r.Bytes - shown)) : "",
                };
            })
                .ToList();
            var reportBytes = scan.Results.Where(r => r.Rule.Category == CleanupCategory.Positives).Sum(r => r.Bytes);
            // Counts safety-blocked entries across all results, report-only ones included.
            var blocked = scan.Results.Sum(r => r.BlockedBySafety.Count);
            return (rowList, reportBytes, blocked);
        });
        LoadingView.Finish();
        _rows = rows;
        Rows.ItemsSource = _rows;
        UpdateTotal();
        var note = Strings.GuiCleanNote(zablokovano);
        // The report-only size goes before the note only when Positives found something.
        if (sabotoPozitva > 0) note = Strings.GuiCleanNoteReportOnly(MainWindow.HumanSize(sabotoPozitva)) + note;
        SubText.Text = note;
    }

    private void Row_Toggled(object sender, RoutedEventArgs e) => UpdateTotal();

    private void UpdateTotal()
    {
        var vybrane = _rows.Where(r => r.IsSelected).ToList();
        // Reversible rules are totalled separately. For example, 2 GB not reversible plus 500 MB
        // reversible shows both totals, and the button shows 2.5 GB.
        var svobodne = vybrane.Where(r => !r.Reversible).Sum(r => r.Bytes);
        var verratelne = vybrane.Where(r => r.Reversible).Sum(r => r.Bytes);
        TotalText.Text = verratelne > 0
            ? Strings.GuiCleanTotalsBoth(MainWindow.HumanSize(svobodne), MainWindow.HumanSize(verratelne))
            : Strings.GuiCleanTotalsNow(MainWindow.HumanSize(svobodne));
        CleanBtn.Content = vybrane.Count > 0
            ? Strings.GuiCleanBtnSized(MainWindow.HumanSize(svobodne + verratelne))
            : Strings.GuiBtnCleanDo;
        CleanBtn.IsEnabled = vybrane.Count > 0;
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_done) return;

        if (_running)
        {
            // A click during a run only requests cancellation. The button stays disabled until the
            // worker returns.
            _cts?.Cancel();
            CleanBtn.IsEnabled = false;
            CleanBtn.Content = Strings.GuiBtnInterrupting;
            return;
        }

        var vybrane = _rows.Where(r => r.IsSelected).ToList();
        // Rule IDs are compared without regard to case.
        var selected = vybrane.Select(r => r.RuleId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0) return;

        var celkem = vybrane.Sum(r => r.Bytes);
        _running = true;
        _cts = new CancellationTokenSource();
        CleanBtn.Content = Strings.GuiBtnInterrupt;
        CloseBtn.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        // Keeps the bar's maximum at least 1, even when the selected total is 0.
        Bar.Maximum = Math.Max(1, celkem);
        Bar.Value = 0;
        LoadingView.Begin(NoirScene.Bags);

        // The callback runs on the thread that created this Progress, which is the window's
        // thread. That lets it update controls directly.
        var progress = new Progress<CleanProgress>(p =>
        {
            // Clamped so a processed count above the scanned total stops at the bar's end.
            Bar.Value = Math.Min(p.BytesProcessed, Bar.Maximum);
            ResultText.Text = Strings.GuiCleanProgress(p.CurrentRule, MainWindow.HumanSize(p.BytesProcessed));
        });

        CleanReport? result = null;
        string? chyba = null;
        try
        {
            var ct = _cts.Token;
            result = await Task.Run(() =>
            {
                var rules = RuleProvider.Load();
                var karantena = new QuarantineStore();
                // Old quarantine entries are purged before each run.
                karantena.PurgeOlderThan();
                var cleaner = new Cleaner(rules, _isAdmin, karantena);
                return cleaner.Clean(selected, progress, ct);
            });
        }
        catch (Exception ex)
        {
            chyba = ex.Message;
        }

        // This runs after both success and failure, so the button and the window are always
        // unlocked again.
        _running = false;
        _cts.Dispose();
        _cts = null;
        LoadingView.Finish();

        Bar.Visibility = Visibility.Collapsed;
        CloseBtn.IsEnabled = true;

        // On failure the selection is kept and the button offers a retry.
        if (chyba != null)
        {
            ResultText.Text = Strings.GuiCleanFailedInline(chyba);
            ResultText.Foreground = (Brush)FindResource("RedBrush");
            CleanBtn.IsEnabled = true;
            CleanBtn.Content = Strings.GuiBtnRetry;
            return;
        }

        _done = true;
        var head = result!.Cancelled ? Strings.GuiCleanInterruptedHead : Strings.GuiCleanDoneHead;
        var freed = result.BytesFreed;
        var quar = result.BytesQuarantined > 0
            ? Strings.GuiCleanResQuar(MainWindow.HumanSize(result.BytesQuarantined))
            : "";
        ResultText.Text = Strings.GuiCleanResFreed(head, MainWindow.HumanSize(freed), result.FilesHandled) + quar
            + (result.Skipped > 0 ? Strings.GuiCleanResSkipped(result.Skipped) : "");
        ResultText.Foreground = (Brush)FindResource(result.Cancelled ? "TextBrush" : "GreenBrush");
        CleanBtn.Visibility = Visibility.Collapsed;
        CloseBtn.Content = Strings.GuiBtnDone;
        // Runs only after a cleanup that was not cancelled.
        if (!result.Cancelled) Engagement.AfterSuccessfulCleanup(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open("co-zalvoza-cisti");
}
