/*
 * Runs the desktop windows headless in one shared Avalonia session, with each test passed to Ui,
 * which dispatches it to the UI thread and blocks the xUnit thread until it ends. The constructor
 * points HOME and the XDG configuration variables into a fresh temp folder and saves settings with
 * a manual update check. Dispose puts every listed variable back and deletes that folder. Tests
 * find named controls, raise Click events on them and poll with Until for whatever the window's
 * background work shows. The update and feedback tests start the loopback stub servers and point
 * the program's environment variables at them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Zalvoza.Core.Donation;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;
using Zalvoza.Core.Update;
using Zalvoza.Desktop;

namespace Zalvoza.Gui.Tests;

/// <summary>The GUI's windows, headless, as the program wires them, under a home made in a temp folder.</summary>
public sealed class GuiTests : IDisposable
{
    // One headless session for every GUI test; each dispatch gets a fresh App with the program's resources.
    static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    /// <summary>
    /// Every variable named here is captured at construction and restored by Dispose, so a test
    /// that sets one does not leak it into the next test.
    /// </summary>
    static readonly string[] Vars = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CONFIG_DIRS", "XDG_CURRENT_DESKTOP",
        "ZALVOZA_UPDATE_BASE", "ZALVOZA_FEEDBACK_URL"];
    /// <summary>
    /// A variable that was unset is stored as null, and setting null removes it again in Dispose.
    /// </summary>
    readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    /// <summary>
    /// Each test instance gets its own folder, and Home and the configuration folders all lie under
    /// it.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("zalvoza-gui-").FullName;
    string Home => Path.Combine(_root, "home");

    public GuiTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // With XDG_DATA_HOME unset, the XDG standard falls back to HOME/.local/share, which is
        // where the clean test writes its rules file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // Under the XDG standard, this list replaces the default /etc/xdg search path with a
        // folder inside the temp root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Path.Combine(_root, "etc"));
        // No update check over the network from a test.
        new UserSettings { UpdateCheck = UpdateCheck.ModeKey(UpdateCheckMode.Manual) }.Save();
    }

    public void Dispose()
    {
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
        // The recursive delete also removes whatever the tests wrote under Home, such as the
        // quarantine or an exported workbook.
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// GetResult rethrows an assertion failure from the UI thread, so xUnit sees it as this test's
    /// failure. The 0 only gives the dispatched function a result.
    /// </summary>
    static void Ui(Func<Task> test) => Session.Value.Dispatch(async () => { await test(); return 0; }, default).GetAwaiter().GetResult();

    /// <summary>Waits on the UI thread, up to 30 s, for what the window's background work shows.</summary>
    static async Task Until(Func<bool> done)
    {
        // The check runs up to 600 times at 50 ms apart, which is the 30 s limit. Awaiting the
        // delay yields the UI thread, so the work being waited for can run in between.
        for (var i = 0; i < 600 && !done(); i++) await Task.Delay(50);
        // A timeout fails here instead of letting the test go on with a half-finished window.
        Assert.True(done());
    }

    /// <summary>
    /// Raising the routed event runs the button's Click handlers without any pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Creates the parent folders and a file of size zeroed bytes. It returns the path so calls can
    /// be nested, as in the startup-entry loop.
    /// </summary>
    static string Write(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Fact]
    public void MainWindowShowsTheHealthRunAsScoreSummaryAndCards() => Ui(async () =>
    {
        // Eleven programs of the user's own start at login: the startup card offers its Fix.
        for (var i = 0; i < 11; i++)
            File.WriteAllText(Write(Path.Combine(Home, $".config/autostart/app{i}.desktop"), 0), $"[Desktop Entry]\nName=App {i}\nExec=app{i}\n");
        var w = new MainWindow();
        w.Show();
        var score = w.FindControl<TextBlock>("ScoreText")!;
        // "…" is the score's text while the scan runs, so any other text means the scan has
        // finished.
        await Until(() => score.Text != "…");
        Assert.NotEqual(Strings.GuiMainScanning, w.FindControl<TextBlock>("SummaryText")!.Text);
        w.UpdateLayout();
        // Cards are found through the presenters' DataContext, since each card item is bound to a
        // HealthCardVm.
        var cards = w.GetVisualDescendants().OfType<ContentPresenter>().Select(p => p.DataContext).OfType<HealthCardVm>();
        Assert.Contains(cards, c => c.Source.Id == "disk-space");
        // Single requires exactly one visible button bound to the startup-bloat card. It fails if
        // the eleven entries produced no Fix button or more than one.
        var fix = w.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsVisible && b.DataContext is HealthCardVm { Source.Id: "startup-bloat" });
        Assert.Equal(Strings.StartupBloatTitle, ((HealthCardVm)fix.DataContext!).Title);
        Click(fix);
        // The Fix button opens a StartupWindow owned by the main window.
        await Until(() => w.OwnedWindows.Count == 1);
        Assert.IsType<StartupWindow>(w.OwnedWindows.Single()).Close();
        w.Close();
    });

    [Fact]
    public void ScheduledUpdateCheckOffersTheNewerVersionTheServerHolds() => Ui(async () =>
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
        // The version 99.0.0 is high enough to be newer than the running build. The bytes are
        // arbitrary, because UpdateServer hashes whatever the file holds.
        File.WriteAllBytes(Path.Combine(folder, UpdateInstaller.LocalFileName("99.0.0")), [1, 2, 3]);
        using var server = new Zalvoza.Stubs.UpdateServer(folder);
        Environment.SetEnvironmentVariable("ZALVOZA_UPDATE_BASE", server.BaseUrl);
        // Daily overrides the Manual setting saved in the constructor, so this window does check.
        new UserSettings { UpdateCheck = UpdateCheck.ModeKey(UpdateCheckMode.Daily) }.Save();
        var w = new MainWindow();
        w.Show();
        var link = w.FindControl<Button>("UpdateLinkBtn")!;
        await Until(() => link.IsVisible);
        Assert.Equal(Strings.GuiUpdateAvailable("99.0.0"), link.Content);
        // A completed check stores its time in the settings file.
        Assert.NotNull(UserSettings.Load().LastUpdateCheckUtc);
        w.Close();
    });

    [Fact]
    public void FeedbackIsPostedToTheEndpointWhichStoresIt() => Ui(async () =>
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "feedback")).FullName;
        using var server = new Zalvoza.Stubs.FeedbackServer(folder);
        // FeedbackServer ignores the request path, so any path would do. This one matches the URL
        // the stub program prints.
        Environment.SetEnvironmentVariable("ZALVOZA_FEEDBACK_URL", server.BaseUrl + "/zpetna-vazba.php");
        var w = new FeedbackWindow("bug");
        w.Show();
        w.GetVisualDescendants().OfType<TextBox>().First().Text = "The scan missed a cache.";
        Click(w.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, Strings.GuiFeedbackSend)));
        await Until(() => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Strings.GuiFeedbackSent));
        // Assert.Single also proves that the one POST produced exactly one stored file.
        Assert.Contains("The scan missed a cache.", File.ReadAllText(Assert.Single(Directory.GetFiles(folder))));
    });

    [Fact]
    public void LanguageMenuRebuildsTheMainWindowInTheChosenLanguage() => Ui(async () =>
    {
        // Switching language changes the process cultures, so they are saved here and restored in
        // finally for the tests that follow.
        var culture = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        var opened = new List<Window>();
        // The class handler records every window opened while the test runs, which is how the
        // rebuilt MainWindow is found. Disposing it removes the handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));
        try
        {
            var w = new MainWindow();
            w.Show();
            var english = ToolTip.GetTip(w.FindControl<Button>("LangBtn")!);
            Click(w.FindControl<Button>("LangBtn")!);
            w.GetVisualDescendants().OfType<MenuItem>().Single(m => Equals(m.Header, "Čeština"))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.Equal("cs", UserSettings.Load().Language);
            // The old window is hidden and a new MainWindow is opened, not relabelled in place.
            Assert.False(w.IsVisible);
            var fresh = Assert.IsType<MainWindow>(opened.Last());
            Assert.NotSame(w, fresh);
            var czech = ToolTip.GetTip(fresh.FindControl<Button>("LangBtn")!);
            // Strings is read after the switch, so it resolves in Czech. Matching it shows the
            // fresh window was built under the new culture.
            Assert.Equal(Strings.GuiTipLanguage, czech);
            Assert.NotEqual(english, czech);
            fresh.Close();
        }
        finally
        {
            Localization.Apply(culture.CurrentCulture);
            CultureInfo.CurrentUICulture = culture.CurrentUICulture;
        }
    });

    [Fact]
    public void DonationQrChangesWithTheAmount() => Ui(async () =>
    {
        var w = new DonationWindow();
        w.Show();
        var qr = w.FindControl<Image>("QrImage")!;
        // Copies the locked frame buffer, row padding included, so that two renders can be
        // compared byte for byte.
        byte[] Pixels()
        {
            using var fb = ((WriteableBitmap)qr.Source!).Lock();
            var bytes = new byte[fb.RowBytes * fb.Size.Height];
            Marshal.Copy(fb.Address, bytes, 0, bytes.Length);
            return bytes;
        }
        Click(w.FindControl<ToggleButton>("Pill1")!);
        var first = Pixels();
        Click(w.FindControl<ToggleButton>("Pill2")!);
        Assert.NotEqual(first, Pixels());
        // Going back to the first amount must reproduce the same pixels, which shows the encoding
        // is deterministic.
        Click(w.FindControl<ToggleButton>("Pill1")!);
        Assert.Equal(first, Pixels());
        // EUR and USD share the default amount, so the text stays the same while the currency changes.
        Click(w.FindControl<ToggleButton>("CurEur")!);
        var eur = Pixels();
        Click(w.FindControl<ToggleButton>("CurUsd")!);
        Assert.NotEqual(eur, Pixels());
        w.Close();
        // A character beyond the Basic Multilingual Plane is four bytes, so two fit version 1 (21 modules).
        Assert.Equal(21, QrEncoder.Encode("😀😀").Length);
    });

    [Fact]
    public void CleanWindowScansAndMovesTheChosenRowIntoTheQuarantine() => Ui(async () =>
    {
        // The user's own overlay rule is the only row picked, so nothing else on the machine is touched.
        var junk = Write(Path.Combine(_root, "junk", "a.tmp"), 3000);
        // This only creates the Zalvoza data folder. Its empty file is overwritten on the next
        // line.
        Write(Path.Combine(Home, ".local/share/Zalvoza/rules.json"), 0);
        // A rules file that is not JSON ends the loading screen with the failure shown.
        File.WriteAllText(Path.Combine(Home, ".local/share/Zalvoza/rules.json"), "{");
        var broken = new CleanWindow(false);
        broken.Show();
        var total = broken.FindControl<TextBlock>("TotalText")!;
        // GuiCleanFailed("") gives the failure message's fixed prefix, whatever error text follows
        // it.
        await Until(() => total.Text?.StartsWith(Strings.GuiCleanFailed("")) == true);
        Assert.False(broken.FindControl<NoirLoadingView>("LoadingView")!.IsVisible);
        broken.Close();
        File.WriteAllText(Path.Combine(Home, ".local/share/Zalvoza/rules.json"),
            $$"""{ "Rules": [ { "Id": "gui-junk", "Category": "Temp", "Reversible": true, "Paths": [ "{{Path.GetDirectoryName(junk)}}" ] } ] }""");
        var w = new CleanWindow(false);
        w.Show();
        var rows = w.FindControl<ItemsControl>("Rows")!;
        await Until(() => rows.ItemsSource is not null);
        var list = ((IEnumerable<CleanRowVm>)rows.ItemsSource!).ToList();
        Assert.Equal(3000, list.Single(r => r.RuleId == "gui-junk").Bytes);
        // Every other row is unticked, so the clean touches only the temp folder.
        foreach (var r in list) r.IsSelected = r.RuleId == "gui-junk";
        var clean = w.FindControl<Button>("CleanBtn")!;
        Click(clean);
        await Until(() => !clean.IsVisible);
        Assert.False(File.Exists(junk));
        // The quarantine entry keeps the original path that a restore would need.
        Assert.Equal(junk, Assert.Single(new Zalvoza.Core.Cleaning.QuarantineStore().List()).OriginalPath);
        w.Close();
    });

    [Fact]
    public void QuarantineWindowRestoresOneThenAll() => Ui(async () =>
    {
        var store = new Zalvoza.Core.Cleaning.QuarantineStore();
        var files = new[] { "a.txt", "b.txt", "c.txt" }.Select(n => Write(Path.Combine(_root, "docs", n), 10)).ToList();
        // Each move is appended to the store, so the window lists all three files.
        foreach (var f in files) store.Append(store.MoveFileToQuarantine(f));
        var w = new QuarantineWindow();
        w.Show();
        // The layout pass creates the row buttons in the visual tree, where the next line looks
        // for them.
        w.UpdateLayout();
        var restore = w.FindControl<ItemsControl>("Rows")!.GetVisualDescendants().OfType<Button>().First();
        var first = ((QuarantineRowVm)restore.DataContext!).Id;
        Click(restore);
        // There is no Until here, so the restore is expected to finish within the click. Exactly
        // one of the three files is back.
        Assert.Single(files, File.Exists);
        Assert.DoesNotContain(store.List(), e => e.Id == first);
        Click(w.FindControl<Button>("RestoreAllBtn")!);
        Assert.All(files, f => Assert.True(File.Exists(f)));
        Assert.Empty(store.List());
        w.Close();
    });

    [Fact]
    public void StartupWindowDisablesTheTickedAutostartEntry() => Ui(async () =>
    {
        var entry = Path.Combine(Home, ".config/autostart/myapp.desktop");
        Write(entry, 0);
        // This overwrites the empty file just created with a minimal autostart entry.
        File.WriteAllText(entry, "[Desktop Entry]\nType=Application\nName=My App\nExec=myapp\n");
        var w = new StartupWindow(false);
        w.Show();
        var rows = w.FindControl<ItemsControl>("Rows")!;
        await Until(() => rows.ItemsSource is not null);
        var list = ((IEnumerable<StartupRowVm>)rows.ItemsSource!).ToList();
        foreach (var r in list) r.IsSelected = r.Name == "My App";
        Click(w.FindControl<Button>("DisableBtn")!);
        var result = w.FindControl<TextBlock>("ResultText")!;
        await Until(() => result.Text?.StartsWith(Strings.GuiStartupDoneHead) == true);
        // A new StartupManager reads the entry state from disk, not from the window's view models.
        Assert.True(new Zalvoza.Core.Cleaning.StartupManager().List().Single(e => e.Name == "My App").Disabled);
        w.Close();
    });

    [Fact]
    public void DiskMapScansAFolderShowsItsFindingsAndExportsAWorkbook() => Ui(async () =>
    {
        var dir = Path.Combine(_root, "map");
        // A node_modules folder two levels down is the finding the map is expected to report.
        Write(Path.Combine(dir, "web/node_modules/lib/x.js"), 5000);
        var w = new DiskMapWindow(dir);
        w.Show();
        var export = w.FindControl<Button>("ExportBtn")!;
        // Export becomes enabled only once the scan has finished.
        await Until(() => export.IsEnabled);
        var texts = w.FindControl<StackPanel>("Results")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
        Assert.Contains(Path.Combine("web", "node_modules"), texts);
        Click(export);
        await Until(() => w.OwnedWindows.Count == 1);
        var book = Assert.Single(Directory.GetFiles(Home, "*.xlsx"));
        // An .xlsx workbook is a ZIP archive, so its first two bytes are "PK".
        Assert.Equal("PK"u8.ToArray(), File.ReadAllBytes(book)[..2]);
        w.OwnedWindows.Single().Close();
        w.Close();
    });
}
