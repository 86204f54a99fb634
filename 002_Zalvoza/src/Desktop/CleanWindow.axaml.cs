/*
 * Scans for cleanable data on a background thread, turns each result that can be cleaned and has a
 * positive size into a selectable row, and then cleans the chosen rules. ScanAsync fills _rows
 * once the window opens. Row_Toggled and UpdateTotal keep the totals and the button label in step
 * with the selection. Clean_Click runs one cleanup with progress and cancellation. The _running
 * and _done flags make the single button start, interrupt or do nothing, and closing the window
 * during a run cancels it through the shared _cts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;

namespace Zalvoza.Desktop;

public partial class CleanWindow : Window
{
    /// <summary>
    /// Passed to both Scanner and Cleaner, and also decides whether the admin restart panel may
    /// appear.
    /// </summary>
    private readonly bool _isAdmin;
    private bool _done;     // po provedeném úklidu už tlačítko nic nespouští
    private bool _running;  // úklid běží; tlačítko je „Přerušit"
    /// <summary>
    /// Exists only while a cleanup runs: Clean_Click creates it and disposes and nulls it
    /// afterwards, so the Closing handler and the second click reach it through ?. and cope with
    /// null.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Starts empty, so UpdateTotal and Clean_Click see zero totals and no selection until the scan
    /// has finished.
    /// </summary>
    private List<CleanRowVm> _rows = [];

    /// <summary>
    /// Treats the window as not elevated.
    /// </summary>
    public CleanWindow() : this(false) { }

    public CleanWindow(bool isAdmin)
    {
        _isAdmin = isAdmin;
        InitializeComponent();
        // A rule file that cannot be read, or a failed scan, ends the loading screen and is shown.
        Opened += async (_, _) =>
        {
            try { await ScanAsync(); }
            catch (Exception ex) { LoadingView.Finish(); TotalText.Text = Zalvoza.Core.Resources.Strings.GuiCleanFailed(ex.Message); }
        };
        // Only requests cancellation and does not wait for the running cleanup to end.
        Closing += (_, _) => { if (_running) _cts?.Cancel(); };
    }

    private async Task ScanAsync()
    {
        TotalText.Text = Zalvoza.Core.Resources.Strings.GuiCleanCountingMore;
        LoadingView.Begin(NoirScene.Chalk);
        // The scan and the row building run on a thread-pool thread. Only the tuple comes back,
        // and the controls are touched after the await.
        var (rows, reportOnlyBytes, protectedCount, denied) = await Task.Run(() =>
        {
            var report = new Scanner(RuleProvider.Load(), _isAdmin).Scan(null);
            var rows = report.Results
                .Where(r => r.Rule.Category != CleanupCategory.ReportOnly && r.Bytes > 0)  // ReportOnly se jen hlásí, neuklízí se
                .OrderByDescending(r => r.Bytes)
                .Select(r =>
                {
                    var files = r.TopFiles.Select(f => new CleanFileVm
                    {
                        Path = f.Path,
                        SizeText = MainWindow.HumanSize(f.Bytes),
                    }).ToList();
                    // Example: a rule has 120 files totalling 5 GB and TopFiles lists 10 files
                    // totalling 3 GB, so restCount is 110 and restBytes is 2 GB for MoreText. If
                    // TopFiles covers every file, restCount is 0 and no extra text is shown.
                    int restCount = r.FileCount - r.TopFiles.Count;
                    long restBytes = r.Bytes - r.TopFiles.Sum(static f => f.Bytes);
                    return new CleanRowVm
                    {
                        RuleId = r.Rule.Id,
                        Name = r.Rule.Name,
                        Bytes = r.Bytes,
                        WhySafe = r.Rule.WhySafe,
                        Reversible = r.Rule.Reversible,
                        IsSelected = CleanPreselect.Select(r.Rule, r.Bytes),
                        TopFiles = files,
                        MoreText = restCount > 0 ? Zalvoza.Core.Resources.Strings.GuiCleanMoreFiles(restCount, MainWindow.HumanSize(restBytes)) : "",
                    };
                })
                .ToList();
            // ReportOnly bytes never become rows; they appear only in the note as report-only.
            long reportOnlyBytes = report.Results.Where(static r => r.Rule.Category == CleanupCategory.ReportOnly).Sum(static r => r.Bytes);
            // Counts blocked entries across all results, including report-only ones and results
            // with zero bytes that never become rows.
            int protectedCount = report.Results.Sum(static r => r.BlockedBySafety.Count);
            return (rows, reportOnlyBytes, protectedCount, report.SkippedNeedsAdmin.Count);
        });
        LoadingView.Finish();
        // Shown only on Windows, when not elevated, and when at least one item was skipped because
        // it needs admin rights.
        AdminPanel.IsVisible = OperatingSystem.IsWindows() && !_isAdmin && denied > 0;
        _rows = rows;
        Rows.ItemsSource = _rows;
        UpdateTotal();

        string note = Zalvoza.Core.Resources.Strings.GuiCleanNote(protectedCount);
        if (reportOnlyBytes > 0)
            note = Zalvoza.Core.Resources.Strings.GuiCleanNoteReportOnly(MainWindow.HumanSize(reportOnlyBytes)) + note;
        SubText.Text = note;
    }

    private void Row_Toggled(object sender, RoutedEventArgs e)
    {
        // Přepnutí položky upraví součet *a* popisek tlačítka.
        if (sender is CheckBox { DataContext: CleanRowVm row } box)
            row.IsSelected = box.IsChecked == true;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // Reversible rows are counted as quarantined and the rest as freed immediately. Example: 2
        // GB non-reversible plus 500 MB reversible gives the "both" text, and the button shows 2.5
        // GB.
        var chosen = _rows.Where(static r => r.IsSelected).ToList();
        long removable = chosen.Where(static r => !r.Reversible).Sum(static r => r.Bytes);
        long quarantined = chosen.Where(static r => r.Reversible).Sum(static r => r.Bytes);

        TotalText.Text = quarantined > 0
            ? Zalvoza.Core.Resources.Strings.GuiCleanTotalsBoth(MainWindow.HumanSize(removable), MainWindow.HumanSize(quarantined))
            : Zalvoza.Core.Resources.Strings.GuiCleanTotalsNow(MainWindow.HumanSize(removable));

        CleanBtn.Content = chosen.Count > 0
            ? Zalvoza.Core.Resources.Strings.GuiCleanBtnSized(MainWindow.HumanSize(removable + quarantined))
            : Zalvoza.Core.Resources.Strings.GuiBtnCleanDo;
        CleanBtn.IsEnabled = chosen.Count > 0;
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (_done) return;            // po provedeném úklidu už nic
        if (_running)                 // druhý klik = Přerušit
        {
            _cts?.Cancel();
            // Stays disabled until the run ends. The failure path enables it again, and the
            // success path hides it.
            CleanBtn.IsEnabled = false;   // dokud úklid nedoběhne
            CleanBtn.Content = Zalvoza.Core.Resources.Strings.GuiBtnInterrupting;
            return;
        }
        var selected = _rows.Where(static r => r.IsSelected).ToList();
        // Case-insensitive set, so rule ids that differ only in case collapse into one.
        var ids = selected.Select(static r => r.RuleId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) return;
        long total = selected.Sum(static r => r.Bytes);

        _running = true;
        _cts = new System.Threading.CancellationTokenSource();
        CleanBtn.Content = Zalvoza.Core.Resources.Strings.GuiBtnInterrupt;
        CloseBtn.IsEnabled = false;   // zavření okna úklid zruší (Closing)
        Bar.IsVisible = true;
        // Keeps Maximum at least 1 even when the selected total is 0. Values above the maximum are
        // clamped in the progress callback.
        Bar.Maximum = Math.Max(1, total);
        Bar.Value = 0;
        LoadingView.Begin(NoirScene.Bags);

        // Created on the UI thread, so its callback is posted back there and may update the
        // controls.
        var progress = new Progress<CleanProgress>(p =>
        {
            Bar.Value = Math.Min(p.BytesProcessed, Bar.Maximum);
            ResultText.Text = Zalvoza.Core.Resources.Strings.GuiCleanProgress(p.CurrentRule, MainWindow.HumanSize(p.BytesProcessed));
        });

        CleanReport? result = null;
        string? error = null;
        try
        {
            // Captured before Task.Run because the field is disposed and nulled once the run
            // finishes.
            var ct = _cts.Token;
            result = await Task.Run(() =>
            {
                // Rules are loaded again here, and only the selected ids carry over from the scan.
                var rules = RuleProvider.Load();
                var quarantine = new QuarantineStore(DevArgs.QuarRoot);
                quarantine.PurgeOlderThan(); // co přesáhlo retenci, raději vyprázdni
                return new Cleaner(rules, _isAdmin, quarantine).Clean(ids, progress, ct);
            });
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Reached after both success and a caught exception, so the UI always leaves the running
        // state.
        _running = false;
        _cts.Dispose(); _cts = null;
        LoadingView.Finish();
        Bar.IsVisible = false;
        CloseBtn.IsEnabled = true;

        // On failure _done stays false, so the button, now labelled for retry, runs this method
        // again with the current selection.
        if (error is not null || result is null)
        {
            ResultText.Text = Zalvoza.Core.Resources.Strings.GuiCleanFailedInline(error ?? "");
            ResultText.Foreground = App.Res<Avalonia.Media.IBrush>("RedBrush");
            CleanBtn.IsEnabled = true;
            CleanBtn.Content = Zalvoza.Core.Resources.Strings.GuiBtnRetry;
            return;
        }

        // Set even for a cancelled run, so a partial cleanup cannot be started again from this
        // window.
        _done = true;
        string head = result.Cancelled ? Zalvoza.Core.Resources.Strings.GuiCleanInterruptedHead : Zalvoza.Core.Resources.Strings.GuiCleanDoneHead;
        string quarPart = result.BytesQuarantined > 0 ? Zalvoza.Core.Resources.Strings.GuiCleanResQuar(MainWindow.HumanSize(result.BytesQuarantined)) : "";
        ResultText.Text = (result.UsedWindowsTools
            ? Zalvoza.Core.Resources.Strings.GuiCleanResFreedTools(head, MainWindow.HumanSize(result.BytesFreed), result.FilesHandled)
            : Zalvoza.Core.Resources.Strings.GuiCleanResFreed(head, MainWindow.HumanSize(result.BytesFreed), result.FilesHandled)) + quarPart + (result.Skipped > 0 ? Zalvoza.Core.Resources.Strings.GuiCleanResSkipped(result.Skipped) : "");
        ResultText.Foreground = App.Res<Avalonia.Media.IBrush>(result.Cancelled ? "TextBrush" : "GreenBrush");

        CleanBtn.IsVisible = false;
        CloseBtn.Content = Zalvoza.Core.Resources.Strings.GuiBtnDone;
        // Runs only when the cleanup was not cancelled.
        if (!result.Cancelled) await Engagement.AfterSuccessfulCleanupAsync(this);
    }

    private async void Admin_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;   // během úklidu se nerestartuje
        // Passes the argument that reopens cleaning after the restart. A false return is reported
        // in a dialog.
        if (!MainWindow.RestartAsAdmin(StartArgs.OpenCleanArg))
            await NoirDialog.InfoAsync(this, Zalvoza.Core.Resources.Strings.GuiCleanAdminRestartFailed, Zalvoza.Core.Resources.Strings.GuiTitleClean);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open(Help.Cleaning);
}
