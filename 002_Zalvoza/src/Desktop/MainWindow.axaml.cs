/*
 * Main application window. When it opens it runs the system health scan off the UI thread, then
 * shows the score, the pinned cards, an optional quarantine note and the grouped remaining cards,
 * and finally checks for updates if the chosen schedule says one is due. Developer arguments
 * replace that flow with screenshots or checks of chosen windows. A successful update check stores
 * the offered version and hash in fields that the later download step reads to fetch, verify and
 * launch the installer. Settings are reloaded from UserSettings before each read and saved right
 * after each change, and switching language rebuilds the whole window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalvoza.Core.Health;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalvoza.Core;
using Update = Zalvoza.Core.Update;

namespace Zalvoza.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read once when the window is created and passed to every CleanWindow and StartupWindow it
    /// opens.
    /// </summary>
    private readonly bool _isAdmin = System.Environment.IsPrivilegedProcess;

    // Informace z kontroly aktualizací — tlačítko se pak samo promění ve stahování.
    private string? _novaVerze;
    /// <summary>
    /// Expected SHA-256 from the last successful check; when it is null the download skips the hash
    /// comparison but still checks the signature.
    /// </summary>
    private string? _novaSha;
    /// <summary>
    /// Re-entry guard for the download, so a second click while one is running does nothing; the
    /// finally block clears it.
    /// </summary>
    private bool _aktualizaceBezi;

    public MainWindow()
    {
        // Must run first: the named controls used below exist only after the XAML is loaded.
        InitializeComponent();

        VersionText.Text = $"Zalvoza v {AppVersion()}";
        RenderUpdateMode();

        // Výška okna: poslední, kterou sám navrhl; jinak tu, se kterou byl navržen.
        // A nikdy víc, než se na pracovní ploše vejde.
        double height = UserSettings.Load().WindowClientHeight is { } zapamatovana && zapamatovana > Height
            ? zapamatovana : Height;
        // The saved height wins only when it is larger than the designed one: saved 720 over a
        // designed 640 gives 720, while saved 500 keeps 640. With a known primary screen, both
        // height and width are then capped by App.MaxClientSize.
        if (Screens.Primary is { } pracovni)
        {
            var mozne = App.MaxClientSize(this, pracovni);
            Height = Math.Min(height, mozne.Height);
            Width = Math.Min(Width, mozne.Width);
        }
        else
        {
            // Without a primary screen there is nothing to measure against, so the height is not
            // capped.
            Height = height;
        }

        // Při startu bez argumentu se hned spustí kontrola zdraví systému.
        Opened += async (_, _) =>
        {
            // Vývojářský režim: snímek načítací obrazovky.
            if (DevArgs.ShotLoadingPath is { } shotLoadingPath)
            {
                // Each developer screenshot branch returns early, so neither the health scan nor
                // the update check runs.
                LoadingView.Begin(DevArgs.ShotLoadingScene);
                await Task.Delay(DevArgs.ShotLoadingDelayMs);
                DevShotWindow(this, shotLoadingPath);
                return;
            }

            if (DevArgs.ShotFeedbackPath is { } shotFeedbackPath)
            {
                // The capture is hooked to the child window's own Opened event, so the delay
                // counts from when that window appears.
                var window = new FeedbackWindow(DevArgs.ShotFeedbackType);
                window.Opened += async (_, _) =>
                {
                    await Task.Delay(DevArgs.ShotFeedbackDelayMs);
                    DevShotWindow(window, shotFeedbackPath);
                };
                window.Show(this);
                return;
            }

            // Snímek okna karantény se zadaným počtem buněk.
            if (DevArgs.ShotCellPath is { } shotCellPath)
            {
                var window = new QuarantineWindow();
                window.Opened += async (_, _) =>
                {
                    // The cell count is applied after the window opens, and the 500 ms wait comes
                    // before the capture.
                    window.SetCellCount(DevArgs.ShotCellCount);
                    await Task.Delay(500);
                    DevShotWindow(window, shotCellPath);
                };
                window.Show(this);
                return;
            }

            // With the start argument, the cleaning dialog is awaited before the scan, so the
            // first report already reflects any cleaning. Developer mode suppresses it.
            if (StartArgs.OpenClean && !DevArgs.Any)
            {
                await new CleanWindow(_isAdmin).ShowDialog(this);
            }

            // The update check comes after this await, so on a normal start the report is on
            // screen before any update dialog can appear.
            await RunHealthAsync();

            // Kontrola aktualizací až po kontrole zdraví; ve vývojářském režimu ne.
            if (!DevArgs.Any)
                await MaybeCheckUpdatesAsync();

            // Vývojářský režim: snímek okna do PNG.
            if (DevArgs.ShotPath is { } shotPath)
            {
                // Waits 400 ms after the scan and rendering before capturing the main window.
                await Task.Delay(400);
                DevShotWindow(this, shotPath);
            }
            else if (DevArgs.CheckMeter)
            {
                await Task.Delay(400);
                DevCheckMeters();
            }
            else if (DevArgs.ShotMeterPath is { } shotMeterPath)
            {
                await Task.Delay(400);
                DevShotMeter(shotMeterPath);
            }
            else if (DevArgs.CheckStartup)
            {
                var window = new StartupWindow(_isAdmin);
                window.Opened += async (_, _) =>
                {
                    await Task.Delay(1500);
                    DevCheckButtons(window);
                };
                window.Show(this);
            }
            else if (DevArgs.Feedback is { } feedbackType)
            {
                await new FeedbackWindow(feedbackType).ShowDialog(this);
            }
            else if (DevArgs.ShotOkno is { } okno && DevArgs.ShotOknoPath is { } cesta)
            {
                // Otevření zvoleného okna a jeho vyfocení.
                Window? window = okno.ToLowerInvariant() switch
                {
                    "clean" => new CleanWindow(_isAdmin),
                    "map" => new DiskMapWindow(),
                    "startup" => new StartupWindow(_isAdmin),
                    "donate" => new DonationWindow(),
                    _ => null,
                };
                // An unknown window name leaves nothing to open or capture, so the run ends.
                if (window == null) { Shutdown(); return; }
                window.Opened += async (_, _) =>
                {
                    await Task.Delay(DevArgs.ShotOknoDelayMs);
                    // Mapa se zadaným kořenem vyfotí i své výsledky.
                    if (window is DiskMapWindow map && DevArgs.MapRoot != null)
                        map.DevShotResults(Path.ChangeExtension(cesta, null) + "-obsah.png");
                    DevShotWindow(window, cesta);
                };
                window.Show(this);
            }
        };
    }

    /// Název režimu pro tlačítko i nabídku — v jazyce rozhraní.
    private static string ModeName(Update.UpdateCheckMode mode) => mode switch
    {
        Update.UpdateCheckMode.Manual => Strings.GuiUpdateManual,
        Update.UpdateCheckMode.Daily => Strings.GuiUpdateDaily,
        Update.UpdateCheckMode.Monthly => Strings.GuiUpdateMonthly,
        _ => Strings.GuiUpdateWeekly,
    };

    /// Nastaví popisek podle režimu — "Denně / týdně / měsíčně / ručně".
    private void RenderUpdateMode()
    {
        var mode = Update.UpdateCheck.ParseMode(UserSettings.Load().UpdateCheck);
        // The mode name is lower-cased with the current culture so it fits inside the footer
        // sentence.
        UpdateModeBtn.Content = Strings.GuiUpdateFooter(ModeName(mode).ToLower(CultureInfo.CurrentCulture));
    }

    /// Nabídka výběru režimu kontroly aktualizací a okamžité kontroly.
    private void UpdateMode_Click(object? sender, RoutedEventArgs e)
    {
        var current = Update.UpdateCheck.ParseMode(UserSettings.Load().UpdateCheck);
        var menu = new ContextMenu { Placement = PlacementMode.TopEdgeAlignedRight };

        foreach (var mode in Update.UpdateCheck.Modes)
        {
            var pick = mode;
            // The radio check marks the mode saved at the moment the menu opens.
            var item = new MenuItem { Header = ModeName(mode), ToggleType = MenuItemToggleType.Radio, IsChecked = mode == current };
            item.Click += (_, _) =>
            {
                // Settings are reloaded when the item is clicked, not taken from when the menu was
                // built, so only the mode key changes before saving.
                var loaded = UserSettings.Load();
                loaded.UpdateCheck = Update.UpdateCheck.ModeKey(pick);
                loaded.Save();
                RenderUpdateMode();
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var now = new MenuItem { Header = Strings.GuiUpdateCheckNow };
        // The manual flag makes up-to-date and failure results show a dialog, and an available
        // update is offered immediately.
        now.Click += async (_, _) => await CheckForUpdateAsync(manual: true);
        menu.Items.Add(now);

        menu.Open(UpdateModeBtn);
    }

    /// Zkontroluje aktualizace, jen pokud je podle zvoleného režimu čas.
    private async Task MaybeCheckUpdatesAsync()
    {
        var loaded = UserSettings.Load();
        var mode = Update.UpdateCheck.ParseMode(loaded.UpdateCheck);
        // IsDue decides from the mode, the last recorded check time and the current UTC time. If
        // the check is not due, nothing happens.
        if (Update.UpdateCheck.IsDue(mode, loaded.LastUpdateCheckUtc, DateTime.UtcNow))
            await CheckForUpdateAsync(manual: false);
    }

    private async Task CheckForUpdateAsync(bool manual)
    {
        // If the assembly has no version, 0.0.0 is passed so the check can still run.
        var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var result = await Update.UpdateCheck.CheckAsync(
            current, UserSettings.Load().InstallIdForReport());

        // Čas kontroly se ukládá jen při úspěchu — selhání se tím nezapočítá mezi kontroly.
        if (result.Status != Update.UpdateCheck.UpdateStatus.Failed)
        {
            // Because a failed check stores no timestamp, the next start still counts as due.
            var loaded = UserSettings.Load();
            loaded.LastUpdateCheckUtc = DateTime.UtcNow;
            loaded.Save();
        }

        // On automatic checks only an available update changes the UI: it shows the update button.
        // The UpToDate and Failed cases fall through silently unless manual.
        switch (result.Status)
        {
            case Update.UpdateCheck.UpdateStatus.Available:
                _novaVerze = result.LatestVersion;
                _novaSha = result.Sha256;
                // LatestVersion is treated as non-null in the Available case.
                UpdateLinkBtn.Content = Strings.GuiUpdateAvailable(result.LatestVersion!);
                UpdateLinkBtn.IsVisible = true;
                if (manual) await NabidniAktualizaciAsync();
                break;
            case Update.UpdateCheck.UpdateStatus.UpToDate when manual:
                await NoirDialog.InfoAsync(this, Strings.GuiUpdateUpToDate);
                break;
            case Update.UpdateCheck.UpdateStatus.Failed when manual:
                await NoirDialog.InfoAsync(this, Strings.GuiUpdateFailed);
                break;
        }
    }

    /// Klik na "Aktualizace": bez známé nové verze otevře stránku, jinak nabídne a stáhne.
    private async void UpdateLink_Click(object? sender, RoutedEventArgs e)
        => await NabidniAktualizaciAsync();

    private async Task NabidniAktualizaciAsync()
    {
        // Without a known new version, the button only opens the web page.
        if (_novaVerze == null) { OpenReleases(); return; }
        if (_aktualizaceBezi) return;

        if (!await NoirDialog.ConfirmAsync(this, Strings.GuiUpdateInstallOffer(_novaVerze)))
            return;

        _aktualizaceBezi = true;
        // The original label is kept so the finally block can put it back after a failure or
        // cancellation.
        var puvodni = UpdateLinkBtn.Content;
        UpdateLinkBtn.IsEnabled = false;
        try
        {
            var path = await Update.UpdateInstaller.DownloadAsync(_novaVerze, (hotovo, celkem) =>
            {
                // Progress with an unknown or zero total is ignored, which also avoids dividing by
                // zero.
                if (celkem <= 0) return;
                // For example, 30 of 200 units gives 100*30/200 = 15 percent. The label update is
                // posted to the UI thread, so the callback can report progress from any thread.
                var pct = (int)(100 * hotovo / celkem);
                Dispatcher.UIThread.Post(() =>
                    UpdateLinkBtn.Content = Strings.GuiUpdateDownloading(pct));
            });

            UpdateLinkBtn.Content = Strings.GuiUpdateVerifying;
            // The hash comparison is skipped only when the check supplied no hash.
            if (_novaSha != null
                && !Update.UpdateInstaller.HashMatches(_novaSha, Update.UpdateInstaller.FileSha256(path)))
            {
                await NoirDialog.InfoAsync(this, Strings.GuiUpdateBadFile);
                return;
            }
            // The signature is checked on every download, whether or not a hash was known.
            var sig = Update.UpdateInstaller.VerifySignature(path);
            if (!sig.Ok)
            {
                // Hláška říká, co při ověření podpisu skutečně vadilo.
                await NoirDialog.InfoAsync(this, Strings.GuiUpdateBadFile + "\n\n" + sig.Detail);
                return;
            }

            // On a false result the method returns, and the finally block restores the button.
            if (!Update.UpdateInstaller.LaunchInstaller(path, restartApp: true))
                return; // instalátor se nespustil — okno zůstává otevřené

            // This label is what the finally block tests. It stays on the button so the window
            // shuts down showing it.
            UpdateLinkBtn.Content = Strings.GuiUpdateInstalling;
            Shutdown();
        }
        catch (Exception)
        {
            // Any exception from download or verification ends in the same generic failure dialog.
            await NoirDialog.InfoAsync(this, Strings.GuiUpdateFailed);
        }
        finally
        {
            // Runs on every exit path, including the early returns above, so the button is always
            // usable again.
            _aktualizaceBezi = false;
            UpdateLinkBtn.IsEnabled = true;
            // Při úspěšné instalaci okno končí; při chybě nebo zrušení se vrátím k titulku.
            if (UpdateLinkBtn.Content is string aktualni && aktualni != Strings.GuiUpdateInstalling)
                UpdateLinkBtn.Content = puvodni;
        }
    }

    /// <summary>
    /// Opens the project's web page in the browser; Website_Click opens the same address.
    /// </summary>
    private static void OpenReleases() => Help.OpenUrl("https://product.example");

    private void Website_Click(object? sender, RoutedEventArgs e)
        => Help.OpenUrl("https://product.example");

    /// Název jazyka v něm samotném: "Čeština".
    private static string NativeName(string code)
    {
        // GetCultureInfo throws for a code .NET does not recognise, so only valid language codes
        // should reach here.
        CultureInfo culture = CultureInfo.GetCultureInfo(code);
        string name = culture.NativeName;
        // The first letter is upper-cased with the language's own rules, so "čeština" becomes
        // "Čeština". An empty native name falls back to the code.
        return name.Length == 0 ? code : char.ToUpper(name[0], culture) + name[1..];
    }

    private void Lang_Click(object? sender, RoutedEventArgs e)
    {
        // A missing language setting is treated as "", which is the automatic choice.
        string current = UserSettings.Load().Language ?? "";
        var menu = new ContextMenu { Placement = PlacementMode.TopEdgeAlignedRight };

        // A null code stands for the automatic entry. It is compared and saved as "", so the
        // automatic entry is bold exactly when no language is stored.
        void Add(string? code, string label)
        {
            var item = new MenuItem
            {
                Header = label,
                FontWeight = string.Equals(current, code ?? "",
                    StringComparison.OrdinalIgnoreCase) ? FontWeight.Bold : FontWeight.Normal,
            };
            item.Click += (_, _) => SwitchLanguage(code ?? "");
            menu.Items.Add(item);
        }

        Add(null, Strings.GuiLangAuto);
        foreach (string code in Localization.AllLanguages)
            Add(code, NativeName(code));
        menu.Open(LangBtn);
    }

    /// Přepne jazyk a okno hned přestaví. Přes uložené nastavení, aby jazyk platil
    /// i při dalším spuštění.
    private void SwitchLanguage(string code)
    {
        var loaded = UserSettings.Load();
        // Choosing the language already saved does nothing, so the window is not rebuilt
        // needlessly.
        if (string.Equals(loaded.Language, code, StringComparison.OrdinalIgnoreCase))
            return;
        loaded.Language = code;
        loaded.Save();
        // Called before the new MainWindow is built, so whatever it applies is in place when the
        // fresh window loads its texts.
        Localization.ApplyStartupCulture();

        // Nové okno převezme pozici starého, aby nepřeskočilo jinam; staré se zavře
        // po zobrazení nového.
        var fresh = new MainWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = Position,
        };
        // The lifetime is pointed at the new window before the old one closes, so closing the old
        // window is not taken as closing the application's main window.
        if (Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = fresh;
        // Show comes before Close so there is always an open window.
        fresh.Show();
        Close();
    }

    internal static string AppVersion()
    {
        var v = typeof(MainWindow).Assembly.GetName().Version;
        return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";
    }

    // ---- Kontrola zdraví systému ------------------------------------------

    private async Task RunHealthAsync()
    {
        // Tlačítko zpětné vazby jen, je-li odemčené.
        FeedbackBtn.IsVisible = Engagement.FeedbackUnlocked();

        SummaryText.Text = Strings.GuiMainScanning;
        LoadingView.Begin();

        // The checker runs on the thread pool so the loading view keeps animating. Rendering
        // happens back on the UI thread after the await.
        var report = await Task.Run(() => new HealthChecker().Run());
        LoadingView.Finish();

        Render(report);
    }

    private void Render(HealthReport report)
    {
        // Barva skóre: zelená, oranžová, nebo červená.
        int score = report.Score;
        // Score bands: 80 and above green, 50 to 79 orange, below 50 red. For example, 65 gives
        // orange.
        var accent = score >= 80 ? Color.FromRgb(47, 224, 106)
                   : score >= 50 ? Color.FromRgb(224, 165, 47)
                                 : Color.FromRgb(200, 16, 46);
        var accentBrush = new SolidColorBrush(accent);
        // Invariant culture keeps the digits independent of the interface language.
        ScoreText.Text = score.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ScoreText.Foreground = accentBrush;
        ScoreBadge.BorderBrush = accentBrush;

        SummaryText.Text = BuildSummary(report);

        // Jen viditelné kontroly.
        var vms = report.Visible.Select(HealthCardVm.From).ToList();

        // Připnuté karty nahoře, v tomto pořadí.
        string[] pinnedIds = ["disk-space", "data-disk-space", "memory-pressure"];
        // Pinned cards follow the order of pinnedIds, not the report order. An id missing from the
        // visible checks is dropped rather than left as an empty slot.
        PinnedCards.ItemsSource = pinnedIds
            .Select(id => vms.FirstOrDefault(v => v.Source.Id == id))
            .Where(v => v != null)
            .ToList();

        // Karanténa není karta, ale poznámka — zobrazí se, jen když není v pořádku.
        var karanteni = vms.FirstOrDefault(v =>
            Zalvoza.Core.Health.HealthGroups.IsOperational(v.Source.Id)
            && v.Source.Severity != HealthSeverity.Ok);
        // Only the first operational check that is not Ok supplies the note. Operational checks
        // never appear as cards in either list.
        QuarantineNote.Text = karanteni?.Finding ?? "";
        QuarantineNote.IsVisible = karanteni != null;

        // Ostatní karty seřazené a rozdělené do skupin, každá s nadpisem.
        var ostatni = vms
            .Where(v => !pinnedIds.Contains(v.Source.Id)
                        && !Zalvoza.Core.Health.HealthGroups.IsOperational(v.Source.Id))
            .OrderBy(v => v.GroupOrder).ThenBy(v => v.InGroupOrder)
            .ThenByDescending(v => v.SeverityRank)
            .ToList();
        // The grid is a flat list mixing GroupHeaderVm entries and cards. GroupBy keeps the order
        // in which groups first appear, so the groups stay in the sorted order with one header
        // before each.
        var mrizka = new List<object>();
        foreach (var group in ostatni.GroupBy(v => v.GroupName))
        {
            mrizka.Add(new GroupHeaderVm(group.Key));
            mrizka.AddRange(group);
        }
        // Fitting is posted at Loaded priority because the pinned area's extent is only known
        // after this new content has been laid out.
        Cards.ItemsSource = mrizka;

        Scroller.Focus();

        // Až teď, s naplněnou mřížkou, je znám obsah — výška okna se přizpůsobí připnutým kartám.
        Dispatcher.UIThread.Post(FitHeightToPinned, DispatcherPriority.Loaded);
    }

    /// Zvětší okno, aby se připnuté karty vešly bez posuvníku — nejvýš na pracovní plochu.
    private void FitHeightToPinned()
    {
        // Maximalizované ani minimalizované okno se nemění.
        if (WindowState != WindowState.Normal) return;
        // The overflow is how much taller the pinned content is than its viewport. For example, an
        // extent of 420 and a viewport of 300 give 120.
        double o = PinnedScroll.Extent.Height - PinnedScroll.Viewport.Height;   // kolik připnutým kartám chybí
        if (o > 0)
            // Nikdy víc, než se vejde na pracovní plochu.
            if (Screens.ScreenFromWindow(this) is { } monitor)
            {
                // The working area is in physical pixels, so it is divided by the scaling to
                // compare with Height, which is in device-independent units.
                double scale = monitor.Scaling;
                double top = monitor.WorkingArea.Y / scale;
                double max = App.MaxClientSize(this, monitor).Height;
                // The 4 units of slack allow for rounding. For example, Height 600 plus overflow
                // 120 gives 724, unless the screen allows less.
                double wanted = Math.Min(Height + o + 4, max);
                if (wanted > Height)
                {
                    // Horní okraj se posune tak, aby spodek okna zůstal na pracovní ploše.
                    double y = Math.Max(top, Math.Min(Position.Y / scale, top + max - wanted));
                    // For example, with top 0, max 800 and wanted 724, a window at y 200 moves up
                    // to 76, so its bottom stays inside the working area.
                    Position = new PixelPoint(Position.X, (int)Math.Round(y * scale));
                    Height = wanted;
                }
            }
        // Runs whether or not the window grew, so a height the user resized to is also remembered.
        RememberHeight();
    }

    /// Zapamatuje výšku okna — uloží ji jen, když se změnila.
    private void RememberHeight()
    {
        // Developer runs never write the height, so screenshots do not change the saved layout.
        if (DevArgs.Any) return;
        var loaded = UserSettings.Load();
        // Differences under half a unit count as unchanged, which avoids rewriting the settings
        // over rounding noise.
        if (loaded.WindowClientHeight is { } prev && Math.Abs(prev - Height) < 0.5)
            return;
        loaded.WindowClientHeight = Height;
        loaded.Save();
    }

    private static string BuildSummary(HealthReport report)
    {
        int critical = report.CriticalCount;
        int warning = report.WarningCount;
        int fixable = report.FixableByZalvoza.Count();

        var parts = new List<string>();
        // Zero counts add nothing. For example, 2 critical, 0 warnings and 3 fixable give the
        // critical phrase, then the fix tail, then a final full stop.
        if (critical > 0) parts.Add(Strings.GuiSumCritical(critical));
        if (warning > 0) parts.Add(Strings.GuiSumWarning(warning));
        string head = parts.Count > 0
            ? string.Join(", ", parts)
            : Strings.GuiSumAllGood;
        string fix = fixable > 0 ? Strings.GuiSumFixTail(fixable) : "";
        return head + fix + ".";
    }

    // ---- Karty -------------------------------------------------------------

    private async void Fix_Click(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the card it sits on. Any other sender is ignored.
        if (sender is not Control c || c.DataContext is not HealthCardVm vm) return;

        // Two card ids open their tool window and rescan after it closes. Every other card only
        // shows its advice, titled by the card.
        switch (vm.Source.Id)
        {
            case "startup-bloat":
                await new StartupWindow(_isAdmin).ShowDialog(this);
                await RunHealthAsync();
                break;
            case "disk-space":
                await new CleanWindow(_isAdmin).ShowDialog(this);
                await RunHealthAsync();
                break;
            default:
                await NoirDialog.InfoAsync(this, vm.Advice, vm.Title);
                break;
        }
    }

    private async void Clean_Click(object? sender, RoutedEventArgs e)
    {
        await new CleanWindow(_isAdmin).ShowDialog(this);
        await RunHealthAsync();
    }

    /// Otevře okno karantény; po jeho zavření se zdraví zkontroluje znovu.
    private async void Quarantine_Click(object? sender, RoutedEventArgs e)
    {
        // Rescanning after each tool dialog closes keeps the score and cards in step with any
        // changes made there.
        await new QuarantineWindow().ShowDialog(this);
        await RunHealthAsync();
    }

    private async void DiskMap_Click(object? sender, RoutedEventArgs e)
        => await new DiskMapWindow().ShowDialog(this);

    private async void Startup_Click(object? sender, RoutedEventArgs e)
    {
        await new StartupWindow(_isAdmin).ShowDialog(this);
        await RunHealthAsync();
    }

    private async void Rescan_Click(object? sender, RoutedEventArgs e)
        => await RunHealthAsync();

    private async void Meter_Click(object? sender, RoutedEventArgs e)
    {
        // Only meters that carry a map root open the disk map, started at that root.
        if (sender is Control c && c.DataContext is MeterVm vm
            && !string.IsNullOrEmpty(vm.MapRoot))
            await new DiskMapWindow(vm.MapRoot).ShowDialog(this);
    }

    // ---- Ostatní přepínače -------------------------------------------------

    private void Help_Click(object? sender, RoutedEventArgs e) => Help.Open(Help.Index);

    /// Vstup k přispění — nikdy ne automaticky, jen ruční klik.
    private async void Donate_Click(object? sender, RoutedEventArgs e)
        => await new DonationWindow().ShowDialog(this);

    private async void Feedback_Click(object? sender, RoutedEventArgs e)
        => await Engagement.AskFromButtonAsync(this);

    private async void Launch_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not HealthCardVm vm) return;
        if (string.IsNullOrEmpty(vm.Source.LaunchCommand)) return;
        try
        {
            // Shell execution lets the command name a program, document or URL resolved by the
            // operating system.
            Process.Start(new ProcessStartInfo(vm.Source.LaunchCommand) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is reported with the exception message instead of being passed on
            // from the async void handler.
            await NoirDialog.InfoAsync(this, Strings.GuiToolLaunchFailed(ex.Message));
        }
    }
}
