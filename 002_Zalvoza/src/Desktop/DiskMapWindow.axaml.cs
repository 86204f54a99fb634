/*
 * Lets the user pick a drive or folder, scans it with DiskMapScanner on a worker thread, and turns
 * the resulting DiskMapReport into summary chips, finding sections and a one-level folder browser.
 * ScanAsync owns the scan's life: _cts is set only while a scan runs and blocks a second one, and
 * _skip lets the user drop just the duplicate verification. A finished report goes into _report,
 * which Render, RenderBrowse, Rel, CleanAsync and Export_Click all read. Render rebuilds the whole
 * results list, while browsing refills only _browsePanel, walking down and up through _browse and
 * _trail.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Zalvoza.Core.Health;
using Zalvoza.Core.Insight;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;

namespace Zalvoza.Desktop;

/// <summary>
/// Where the space went on one drive or folder: picks the target, scans it with DiskMapScanner off
/// the UI thread, then lists the summary, the sections of findings and a folder browser. It only
/// shows, except for the regenerable folders the user chooses to clean.
/// </summary>
public partial class DiskMapWindow : Window
{
    /// <summary>One entry of the drive picker: what is scanned and how it reads.</summary>
    private sealed record Target(string Root, string Label)
    {
        /// <summary>
        /// Returns the label, so a list that displays its items by ToString shows the drive line
        /// instead of the record's generated text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Child folders the browser lists before it says how many more there are.</summary>
    private const int BrowseShown = 12;

    /// <summary>
    /// One options instance feeds every scan and also supplies the day count in the big-old
    /// heading, so the heading always matches the limit the scan used.
    /// </summary>
    private readonly DiskMapOptions _options = new();
    /// <summary>
    /// Set only at the end of the constructor. Options_Changed returns while it is false, so change
    /// events raised as the constructor fills the checkboxes from settings neither save settings
    /// nor refill the picker.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// _cts is non-null only while a scan runs. Cancel, Closing and the start guard in ScanAsync
    /// all key off it. _skip cancels only the duplicate verification. Both are disposed and set to
    /// null when the scan ends.
    /// </summary>
    private CancellationTokenSource? _cts, _skip;
    /// <summary>
    /// The last successful report. It is cleared when a scan starts and stays null after a
    /// cancelled or failed one.
    /// </summary>
    private DiskMapReport? _report;
    private FolderNode? _browse;
    /// <summary>
    /// Holds the parents of the node being browsed. Entering a folder pushes the current node and
    /// Up pops it, so an empty stack means the browser is at the scan root.
    /// </summary>
    private readonly Stack<FolderNode> _trail = new();
    /// <summary>
    /// A single panel that Render places after the sections; RenderBrowse refills only this panel,
    /// so moving through folders leaves the finding sections alone.
    /// </summary>
    private readonly StackPanel _browsePanel = new();

    /// <summary>Opens on the drive picker; with --devmap ROOT it opens on that folder.</summary>
    public DiskMapWindow() : this(DevArgs.MapRoot) { }

    /// <summary>Opens on a drive or folder, such as a meter's root, and scans it at once.</summary>
    public DiskMapWindow(string? root)
    {
        InitializeComponent();
        var s = UserSettings.Load();
        ShowRemovable.IsChecked = s.DiskMapShowRemovable;
        ShowCloud.IsChecked = s.DiskMapShowCloud;
        // When a root is given and no drive line matches it, FillTargets puts that root first and
        // selects it, so the scan started on Opened runs on it.
        FillTargets(root);
        _ready = true;
        Opened += async (_, _) =>
        {
            // With a root the scan starts as soon as the window opens; without one the idle
            // backdrop is shown until the user presses Scan.
            if (root is not null) await ScanAsync();
            else LoadingView.ShowFolderBackdrop();
        };
        // Closing does not wait for the scan; the worker stops at its next folder or file.
        Closing += (_, _) => _cts?.Cancel();
    }

    /// <summary>Fixed drives, removable ones and cloud folders when asked for, and the given
    /// root.</summary>
    private void FillTargets(string? root)
    {
        // Keeps the current selection across a refill triggered by a checkbox; on the first fill
        // nothing is selected yet, so the root passed in is used.
        var keep = (Targets.SelectedItem as Target)?.Root ?? root;
        var list = new List<Target>();
        foreach (var d in Drives.All())
        {
            // Fixed drives are always listed, removable ones only while their checkbox is on, and
            // every other kind is left out.
            if (d.Kind != Drives.Kind.Fixed && !(d.Kind == Drives.Kind.Removable && ShowRemovable.IsChecked == true)) continue;
            try
            {
                // A drive that is not ready is skipped before its size is read.
                if (!d.Info.IsReady) continue;
                // Used space is total minus available free space: for a total of 500 GB with 120
                // GB free, the line reads 380 GB used of 500 GB, 120 GB free.
                var total = d.Info.TotalSize;
                var free = d.Info.AvailableFreeSpace;
                list.Add(new Target(d.Info.RootDirectory.FullName, Strings.GuiDiskMapDriveLine(
                    d.Info.Name, MainWindow.HumanSize(total - free), MainWindow.HumanSize(total), MainWindow.HumanSize(free))));
            }
            catch { /* a drive that cannot say its size is left out */ }
        }
        if (ShowCloud.IsChecked == true)
            list.AddRange(CloudFolders().Select(p => new Target(p, p)));
        // The root is compared by exact string against each drive's RootDirectory.FullName;
        // without a match it goes at the top as its own entry, labelled with the path itself.
        if (root is not null && !list.Any(t => t.Root == root))
            list.Insert(0, new Target(root, root));
        Targets.ItemsSource = list;
        // The selection falls back in order: the kept root, then the system drive, then the first
        // entry. It is null when no drive or folder qualifies.
        Targets.SelectedItem = list.FirstOrDefault(t => t.Root == keep)
            ?? list.FirstOrDefault(t => Drives.All().Any(d => d.IsSystem && d.Info.RootDirectory.FullName == t.Root))
            ?? list.FirstOrDefault();
    }

    /// <summary>The synced folders of OneDrive and iCloud that exist; nothing is guessed.</summary>
    private static IEnumerable<string> CloudFolders() =>
        new[]
        {
            Environment.GetEnvironmentVariable("OneDrive"),
            Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDriveCommercial"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive"),
        }
        .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
        .Select(p => p!)
        .Distinct(StringComparer.OrdinalIgnoreCase);

    private void Options_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Settings are loaded fresh, changed and saved at once, so the two checkbox flags persist
        // without the window holding a settings object.
        var s = UserSettings.Load();
        s.DiskMapShowRemovable = ShowRemovable.IsChecked == true;
        s.DiskMapShowCloud = ShowCloud.IsChecked == true;
        s.Save();
        // Null root: only the kept selection or the system drive decides what stays selected after
        // the refill.
        FillTargets(null);
    }

    /// <summary>
    /// The handler is async void, so it awaits the whole scan; errors are already caught inside
    /// ScanAsync.
    /// </summary>
    private async void Scan_Click(object? sender, RoutedEventArgs e) => await ScanAsync();

    private async Task ScanAsync()
    {
        // No target selected, or a scan already running, means nothing happens.
        if (Targets.SelectedItem is not Target target || _cts is not null) return;
        _cts = new CancellationTokenSource();
        _skip = new CancellationTokenSource();
        var cancel = _cts.Token;
        var skip = _skip.Token;
        ScanBtn.IsEnabled = false;
        Targets.IsEnabled = false;
        ExportBtn.IsEnabled = false;
        CancelBtn.Content = Strings.GuiDiskMapBtnCancel;
        CancelBtn.IsEnabled = true;
        CancelBtn.IsVisible = true;
        SkipBtn.IsEnabled = true;
        ResultText.Text = "";
        Results.Children.Clear();
        // Clearing the report and disabling Export before the scan means a failed or cancelled
        // scan leaves nothing stale to export or clean.
        _report = null;
        SubText.Text = Strings.GuiDiskMapScanningHint;
        // Finish first: Begin is ignored while the idle backdrop still counts as shown.
        LoadingView.Finish();
        LoadingView.Begin(NoirScene.Lens);

        // Progress<T> posts to the context it was created on, here the UI thread, so these
        // callbacks can set UI text. Messages arriving after cancel are dropped so they do not
        // overwrite the cancelling label.
        var folders = new Progress<string>(f =>
        {
            if (!cancel.IsCancellationRequested) SubText.Text = Strings.GuiDiskMapScanningAt(f);
        });
        var dups = new Progress<DupCheckProgress>(p =>
        {
            // Messages after a skip are dropped too, so the skipping message stays in place.
            if (cancel.IsCancellationRequested || skip.IsCancellationRequested) return;
            // A zero total marks the sample check; then the whole reads count their bytes.
            if (p.TotalBytes <= 0) { SubText.Text = Strings.GuiDiskMapDupSample; return; }
            // For example, 1 GB done of 4 GB reports 0.25 to the loading view. The Skip button
            // shows only once a byte-counted verification is under way.
            SubText.Text = Strings.GuiDiskMapDupVerify(MainWindow.HumanSize(p.DoneBytes), MainWindow.HumanSize(p.TotalBytes));
            SkipBtn.IsVisible = true;
            LoadingView.ReportProgress((double)p.DoneBytes / p.TotalBytes);
        });

        DiskMapReport? report = null;
        string? error = null;
        try
        {
            // The scanner gets both tokens: cancel stops the scan, and skip is passed alongside
            // the duplicate progress.
            report = await Task.Run(() => new DiskMapScanner(_options).Scan(target.Root, folders, cancel, skip, dups));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { error = ex.Message; }

        // Disposed and nulled before the outcome is handled, so a new scan can start and a later
        // Closing or Cancel click calls nothing on a disposed source.
        _cts.Dispose(); _cts = null;
        _skip.Dispose(); _skip = null;
        LoadingView.Finish();
        ScanBtn.IsEnabled = true;
        Targets.IsEnabled = true;
        CancelBtn.IsVisible = false;
        SkipBtn.IsVisible = false;
        SubText.Text = Strings.GuiDiskMapReadOnlyNote;

        // Cancelled: back to the idle picker.
        if (report is null && error is null) { LoadingView.ShowFolderBackdrop(); return; }
        // Two kinds of failure are shown the same way: an exception thrown by the scan, or an
        // Error the report carries.
        if (error is not null || report!.Error is not null)
        {
            ResultText.Text = Strings.GuiDiskMapFailed(error ?? report!.Error!);
            ResultText.Foreground = App.Res<IBrush>("RedBrush");
            LoadingView.ShowFolderBackdrop();
            return;
        }
        _report = report;
        ExportBtn.IsEnabled = true;
        Render();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // The button is disabled and relabelled until ScanAsync's cleanup hides it; the worker
        // stops at its next check of the token.
        _cts?.Cancel();
        CancelBtn.IsEnabled = false;
        CancelBtn.Content = Strings.GuiDiskMapBtnCancelling;
    }

    private void Skip_Click(object? sender, RoutedEventArgs e)
    {
        // Only the skip token is cancelled; the scan token stays live.
        _skip?.Cancel();
        SkipBtn.IsEnabled = false;
        SubText.Text = Strings.GuiDiskMapSkippingVerify;
    }

    // ---- Results ------------------------------------------------------------

    private void Render()
    {
        var r = _report!;
        Results.Children.Clear();
        // A missing tree, or a tree with no bytes and no child folders, gets a single empty note
        // instead of sections.
        if (r.Tree is null || (r.ScannedBytes == 0 && r.Tree.Children.Count == 0))
        {
            Results.Children.Add(Dim(Strings.GuiDiskMapEmpty));
            return;
        }
        // The meter is shown only when the drive total is known, which also keeps DriveMeter from
        // dividing by zero.
        if (r.DriveTotal > 0) Results.Children.Add(DriveMeter(r));

        var sure = r.RegenerableSureBytes;
        var verify = r.RegenerableVerifyBytes;
        var dup = r.BucketBytes(SpaceBucket.Duplicate);
        var hogs = r.BucketBytes(SpaceBucket.KnownHog);
        var bigOld = r.BucketBytes(SpaceBucket.BigOld);
        var summary = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // All five chips are always shown, with zero totals included.
        summary.Children.Add(Chip(Strings.GuiDiskMapSumSafe(H(sure)), "GreenBrush"));
        summary.Children.Add(Chip(Strings.GuiDiskMapSumVerify(H(verify)), "AmberBrush"));
        summary.Children.Add(Chip(Strings.GuiDiskMapSumDup(H(dup)), "AmberBrush"));
        summary.Children.Add(Chip(Strings.GuiDiskMapSumHogs(H(hogs)), "AmberBrush"));
        summary.Children.Add(Chip(Strings.GuiDiskMapSumBigOld(H(bigOld)), "AmberBrush"));
        Results.Children.Add(summary);

        // Only the two regenerable sections pass the finding on to Row, so only their rows get a
        // Clean button.
        Section(Strings.GuiDiskMapSecRegenSure(H(sure)), r.RegenerableSure,
            f => Row(Rel(f.Path), f.Bytes, Strings.DiskMapNote(f.NoteKey), f.Path, f));
        Section(Strings.GuiDiskMapSecRegenVerify(H(verify)), r.RegenerableVerify,
            f => Row(Rel(f.Path), f.Bytes, Strings.DiskMapVerifyNote, f.Path, f));
        Section(Strings.GuiDiskMapSecDuplicates(H(dup)), r.ByBucket(SpaceBucket.Duplicate), DupRow);
        Section(Strings.GuiDiskMapSecKnownHogs(H(hogs)), r.ByBucket(SpaceBucket.KnownHog),
            f => Row(Rel(f.Path), f.Bytes, Strings.DiskMapNote(f.NoteKey), f.Path));
        Section(Strings.GuiDiskMapSecBigOld(_options.BigOldDays), r.ByBucket(SpaceBucket.BigOld),
            f => Row(Rel(f.Path), f.Bytes, f.LastWrite.ToString("yyyy-MM-dd"), f.Path));
        var nests = r.ByBucket(SpaceBucket.FileNest).ToList();
        // Example: 200 files taking 50 MB average 256 KB each, and an extension with 50 of those
        // files shows as 25%. A zero file count yields 0 instead of dividing by zero.
        Section(Strings.GuiDiskMapSecFileNests(nests.Count), nests, f => Row(Rel(f.Path), f.Bytes,
            Strings.DiskMapNestDetail(f.FileCount.ToString("N0"), H(f.FileCount > 0 ? f.Bytes / f.FileCount : 0), H(f.Bytes))
            + "\n" + string.Join(" · ", f.ExtBreakdown.Select(x => (x.Ext.Length == 0 ? Strings.DiskMapNestNoExt : x.Ext)
                + " " + (f.FileCount > 0 ? (int)Math.Round(100.0 * x.Count / f.FileCount) : 0) + "%")), f.Path));
        Section(Strings.GuiDiskMapSecTopFolders, r.TopFolders, d => Row(d.Name, d.Bytes, null, d.Path));
        Section(Strings.GuiDiskMapSecLargestFiles, r.LargestFiles,
            f => Row(FileTypes.Icon(f.Category) + " " + Rel(f.Path), f.Bytes, null, f.Path));

        // Each render puts the browser back at the tree's root with an empty trail, including the
        // render that follows a clean.
        Results.Children.Add(Heading(Strings.GuiDiskMapSecBrowse));
        Results.Children.Add(_browsePanel);
        _trail.Clear();
        _browse = r.Tree;
        RenderBrowse();
    }

    /// <summary>The drive's used share as one bar, under its label and figures.</summary>
    private Control DriveMeter(DiskMapReport r)
    {
        var used = r.DriveTotal - r.DriveFree;
        // Clamped to 0..1, so figures that disagree cannot overfill or invert the bar.
        var fraction = Math.Clamp((double)used / r.DriveTotal, 0, 1);
        // Takes the path root without its trailing backslash, so "C:\" reads as "C:"; when that
        // leaves nothing, the whole root is shown.
        var drive = Path.GetPathRoot(r.Root)?.TrimEnd('\\') is { Length: > 0 } d ? d : r.Root;
        var head = new DockPanel();
        var label = new TextBlock { Text = Strings.GuiDiskMapMeterLabel(drive), FontSize = 13, FontWeight = FontWeight.SemiBold };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);
        head.Children.Add(new TextBlock
        {
            Text = Strings.GuiDiskMapMeterDetail(H(used), H(r.DriveTotal), H(r.DriveFree)),
            FontSize = 11, Foreground = App.Res<IBrush>("DimBrush"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        });
        var (red, green, blue) = MeterRamp.Barva(fraction);
        var fill = new Border { CornerRadius = new CornerRadius(2), Background = new ImmutableSolidColorBrush(Color.FromRgb(red, green, blue)) };
        // A floor of 0.0075 keeps a sliver of fill visible on a nearly empty drive.
        MeterStrip.SetFraction(fill, Math.Max(fraction, 0.0075));
        var strip = new MeterStrip();
        strip.Children.Add(fill);
        var track = new Border
        {
            Height = 7, CornerRadius = new CornerRadius(3.5), Margin = new Thickness(0, 6, 0, 0),
            Background = App.Res<IBrush>("CardEdge"), Child = strip,
        };
        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(track);
        return Card(stack);
    }

    /// <summary>
    /// The heading is added even for an empty section, with a "none" note under it. The items are
    /// enumerated only once.
    /// </summary>
    private void Section<T>(string title, IEnumerable<T> items, Func<T, Control> row)
    {
        Results.Children.Add(Heading(title));
        var any = false;
        foreach (var item in items)
        {
            Results.Children.Add(row(item));
            any = true;
        }
        if (!any) Results.Children.Add(Dim(Strings.GuiDiskMapNone));
    }

    /// <summary>One finding: its path and note, its size, and its buttons; Clean only for a
    /// regenerable folder.</summary>
    private Control Row(string label, long bytes, string? note, string path, SpaceFinding? clean = null)
    {
        // The text column takes the remaining width, while the size and buttons take only what
        // they need.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = label, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        // The full path goes in the tooltip because the label may be relative to the root and
        // trimmed.
        ToolTip.SetTip(name, path);
        text.Children.Add(name);
        if (!string.IsNullOrEmpty(note))
            text.Children.Add(new TextBlock
            {
                Text = note, FontSize = 11.5, Foreground = App.Res<IBrush>("DimBrush"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });
        grid.Children.Add(text);
        var size = new TextBlock
        {
            Text = H(bytes), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = App.Res<IBrush>("GreenBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0),
        };
        Grid.SetColumn(size, 1);
        grid.Children.Add(size);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);
        if (clean is not null)
            buttons.Children.Add(SmallButton(Strings.GuiDiskMapBtnClean, async () => await CleanAsync(clean), "GreenBrush"));
        buttons.Children.Add(SmallButton(Strings.GuiDiskMapOpenFolder, () => OpenFolder(path)));
        return Card(grid);
    }

    /// <summary>One duplicate group: how many copies and what all but one take, then each
    /// copy.</summary>
    private Control DupRow(SpaceFinding f)
    {
        var stack = new StackPanel();
        // The figure after "+" is the finding's Bytes, what the copies beyond one take.
        stack.Children.Add(new TextBlock
        {
            Text = $"{Strings.GuiDiskMapDupGroup(f.Copies.Count)}  (+{H(f.Bytes)})",
            FontSize = 13, FontWeight = FontWeight.SemiBold,
        });
        // An unverified group gets an amber warning line above its copies.
        if (f.Unverified)
            stack.Children.Add(new TextBlock
            {
                Text = Strings.GuiDiskMapDupUnverified, FontSize = 11.5, Foreground = App.Res<IBrush>("AmberBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        foreach (var copy in f.Copies)
        {
            var line = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var open = SmallButton(Strings.GuiDiskMapOpenFolder, () => OpenFolder(copy));
            DockPanel.SetDock(open, Dock.Right);
            line.Children.Add(open);
            line.Children.Add(new TextBlock
            {
                Text = Rel(copy), FontSize = 12, Foreground = App.Res<IBrush>("DimBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(line);
        }
        return Card(stack);
    }

    /// <summary>Deletes one regenerable folder after the user confirms; the program that made it
    /// creates it again when needed.</summary>
    private async Task CleanAsync(SpaceFinding f)
    {
        // Findings marked VerifyFirst open the confirmation as a dangerous action.
        if (!await NoirDialog.ConfirmAsync(this, Strings.GuiDiskMapCleanConfirm(Rel(f.Path), H(f.Bytes)),
                Strings.GuiDiskMapCleanTitle, danger: f.VerifyFirst))
            return;
        try
        {
            // The recursive delete runs off the UI thread.
            await Task.Run(() => Directory.Delete(f.Path, recursive: true));
            // The finding is dropped from the report so the next Render no longer lists it. On
            // failure the report is left as it was and the row stays.
            _report!.Findings.Remove(f);
            ResultText.Text = Strings.GuiDiskMapCleaned;
            ResultText.Foreground = App.Res<IBrush>("GreenBrush");
            Render();
        }
        catch (Exception ex)
        {
            ResultText.Text = Strings.GuiDiskMapCleanFailed(ex.Message);
            ResultText.Foreground = App.Res<IBrush>("RedBrush");
        }
    }

    /// <summary>The folder browser: one level of the scanned tree, biggest first.</summary>
    private void RenderBrowse()
    {
        var node = _browse!;
        // Node paths are relative to the scan root, and an empty path stands for the root itself.
        var full = node.Path.Length == 0 ? _report!.Root : Path.Join(_report!.Root, node.Path);
        _browsePanel.Children.Clear();

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Up returns to the node pushed when this one was entered; it is disabled at the root,
        // where the trail is empty.
        var up = SmallButton(Strings.GuiDiskMapBrowseUp, () => { _browse = _trail.Pop(); RenderBrowse(); });
        up.IsEnabled = _trail.Count > 0;
        var open = SmallButton(Strings.GuiDiskMapOpenFolder, () => OpenFolder(full));
        DockPanel.SetDock(up, Dock.Left);
        DockPanel.SetDock(open, Dock.Right);
        bar.Children.Add(up);
        bar.Children.Add(open);
        bar.Children.Add(new TextBlock
        {
            Text = $"{full}  ·  {H(node.Bytes)}", FontSize = 12, Foreground = App.Res<IBrush>("DimBrush"),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 10, 0),
        });
        _browsePanel.Children.Add(bar);

        if (node.Children.Count == 0 && node.TopFiles.Count == 0)
            _browsePanel.Children.Add(Dim(Strings.GuiDiskMapBrowseEmpty));
        // At most BrowseShown folders get a button. For example, 20 children show 12 buttons and
        // an "8 more" note.
        foreach (var child in node.Children.Take(BrowseShown))
        {
            var row = new DockPanel();
            var size = new TextBlock { Text = H(child.Bytes), FontWeight = FontWeight.SemiBold };
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);
            row.Children.Add(new TextBlock { Text = "📁 " + child.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            var go = new Button
            {
                Theme = App.Res<ControlTheme>("LaunchButton"), Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Each click captures its own child, because foreach gives every pass a fresh
            // variable.
            go.Click += (_, _) => { _trail.Push(node); _browse = child; RenderBrowse(); };
            _browsePanel.Children.Add(go);
        }
        if (node.Children.Count > BrowseShown)
            _browsePanel.Children.Add(Dim(Strings.GuiDiskMapBrowseMore(node.Children.Count - BrowseShown)));
        // The node's top files follow the folders, and the rest are summed into one "other files"
        // line with their count and size.
        foreach (var file in node.TopFiles)
        {
            var row = new DockPanel { Margin = new Thickness(12, 2, 12, 2) };
            var size = new TextBlock { Text = H(file.Bytes), FontSize = 12 };
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);
            row.Children.Add(new TextBlock
            {
                Text = FileTypes.Icon(FileTypes.Of(file.Name)) + " " + file.Name, FontSize = 12,
                Foreground = App.Res<IBrush>("DimBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            _browsePanel.Children.Add(row);
        }
        if (node.OtherFilesCount > 0)
            _browsePanel.Children.Add(Dim($"{Strings.GuiDiskMapBrowseOther(node.OtherFilesCount)} · {H(node.OtherFilesBytes)}"));
    }

    // ---- Small parts ----------------------------------------------------------

    private static string H(long bytes) => MainWindow.HumanSize(bytes);

    /// <summary>The path under the scan root, or the whole path when it is the root itself.</summary>
    private string Rel(string path) =>
        _report is { } r && path.StartsWith(r.Root, StringComparison.OrdinalIgnoreCase)
        && path[r.Root.Length..].TrimStart('\\', '/') is { Length: > 0 } rel ? rel : path;

    /// <summary>Opens a folder, or the folder a file sits in, in the system's file manager.</summary>
    private static void OpenFolder(string path) =>
        Help.OpenUrl(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);

    /// <summary>
    /// The shared frame for every row, duplicate group and the meter, so they all look the same.
    /// </summary>
    private static Border Card(Control child) => new()
    {
        Background = App.Res<IBrush>("CardBrush"),
        BorderBrush = App.Res<IBrush>("CardEdge"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 0, 0, 6),
        Child = child,
    };

    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = App.Res<IBrush>("TextBrush"),
        Margin = new Thickness(0, 14, 0, 6),
    };

    private static TextBlock Dim(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = App.Res<IBrush>("DimBrush"), Margin = new Thickness(2, 0, 0, 6),
        TextWrapping = TextWrapping.Wrap,
    };

    private static Border Chip(string text, string brush) => new()
    {
        Background = App.Res<IBrush>("CardBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(8, 3, 8, 3),
        Margin = new Thickness(0, 0, 6, 6),
        Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = App.Res<IBrush>(brush) },
    };

    /// <summary>
    /// The optional brush colours the text, which is used for the green Clean button.
    /// </summary>
    private static Button SmallButton(string text, Action onClick, string? brush = null)
    {
        var b = new Button { Theme = App.Res<ControlTheme>("LaunchButton"), Content = text, Margin = new Thickness(6, 0, 0, 0) };
        if (brush is not null) b.Foreground = App.Res<IBrush>(brush);
        b.Click += (_, _) => onClick();
        return b;
    }

    // ---- Export and dev ---------------------------------------------------------

    /// <summary>Writes the workbook into the user's documents and says where.</summary>
    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Runs only once a scan has succeeded.
        if (_report is not { } r) return;
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Falls back to the user profile when no documents folder exists.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The timestamp goes down to the second, so exports made in different seconds never share
        // a name.
        var path = Path.Combine(dir, $"{Strings.GuiDiskMapExportBaseName} {DateTime.Now:yyyy-MM-dd HHmmss}.xlsx");
        try
        {
            // The workbook is written off the UI thread; success and failure are both reported in
            // the same titled dialog.
            await Task.Run(() => DiskMapExport.ToXlsx(r, path));
            await NoirDialog.InfoAsync(this, Strings.GuiDiskMapExportDone(path), Strings.GuiDiskMapExportTitle);
        }
        catch (Exception ex)
        {
            await NoirDialog.InfoAsync(this, Strings.GuiDiskMapExportFailed(ex.Message), Strings.GuiDiskMapExportTitle);
        }
    }

    /// <summary>Dev: renders the whole results list, beyond what the window shows, to a PNG.</summary>
    public void DevShotResults(string pngPath)
    {
        // Renders at the panel's laid-out size at 96 DPI, so every result is captured even past
        // the window's visible area. A floor of one pixel keeps a not-yet-measured panel from
        // giving a zero-sized bitmap.
        var size = Results.Bounds.Size;
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)size.Width), Math.Max(1, (int)size.Height)), new Vector(96, 96));
        bitmap.Render(Results);
        bitmap.Save(pngPath, new PngBitmapEncoderOptions());
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void Help_Click(object? sender, RoutedEventArgs e) => Help.Open(Help.DiskMap);
}
