/*
 * Runs a health scan on a background task when the window loads, then shows the score, a
 * one-sentence summary, pinned meter cards on the left and grouped cards on the right. It then
 * grows the window so the pinned cards fit, and finally checks for updates if the saved schedule
 * says one is due. Most buttons open a modal tool window and rescan when it closes, so the cards
 * never show the state from before the tool ran. Window height, update mode, last check time and
 * interface language go to and from UserSettings, and each change does its own Load and Save. A
 * version found by a check is kept in fields until the user accepts it, and is then downloaded,
 * verified, installed, and followed by shutdown. Developer flags on App replace the normal flow
 * with screenshots or standard-output dumps, and each of these ends by shutting the application
 * down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zalvoza.Core.Health;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;
using Zalvoza.Core.Update;

namespace Zalvoza.App
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only when a check reports UpdateAvailable, together with _novaSha. While it is null,
        /// the update link opens the product website instead of offering a download.
        /// </summary>
        private string? _novaVerze;
        /// <summary>
        /// Expected SHA-256 of the installer as reported by the check. The downloaded file's hash
        /// is compared only when this is not null.
        /// </summary>
        private string? _novaSha;
        /// <summary>
        /// Re-entry guard for NabidniAktualizaciAsync, so the link and the menu cannot start two
        /// downloads. It is cleared in that method's finally block.
        /// </summary>
        private bool _aktualizaceBezi;

        /// <summary>
        /// Flag for MonitorFromWindow that returns the nearest monitor instead of zero when the
        /// window lies on none.
        /// </summary>
        private const uint MonitorDefaultToNearest = 2;

        /// <summary>
        /// Used only by WorkAreaDip to find the monitor that holds this window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);

        /// <summary>
        /// Fills rcWork, in device pixels, for the monitor handle. WorkAreaDip converts the result
        /// to DIP.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

        /// <summary>
        /// Computed once per window instance and passed to the clean and startup windows.
        /// </summary>
        private readonly bool _isAdmin = IsAdministrator();

        public MainWindow()
        {
            // Must run before any named element such as VersionText or UpdateModeBtn is touched.
            InitializeComponent();
            VersionText.Text = "Zalvoza v " + AppVersion();
            RenderUpdateMode();

            // Uložená výška platí, jen je-li větší než výchozí; vždy nejvýš do pracovní plochy.
            var work = SystemParameters.WorkArea;
            var saved = UserSettings.Load().WindowHeight;
            // Example: the designed height is 700, the saved height is 900 and the work area is
            // 860 tall, so the window gets 860. A saved 600 keeps 700, and no saved value also
            // keeps 700.
            double height = saved is double h && h > Height ? h : Height;
            Height = Math.Min(height, work.Height);
            // Width is never taken from settings; it is only capped to the work area.
            Width = Math.Min(Width, work.Width);

            // Each screenshot branch that returns here skips the health scan and the update check.
            // Those shots therefore capture the window without real card data.
            Loaded += async (_, _) =>
            {
                if (App.DevShotLoadingPath is string lshot)
                {
                    // Starts the loading animation with the requested scene, waits the configured
                    // delay, then captures the main window mid-animation.
                    LoadingView.Begin(App.DevShotLoadingScene);
                    await Task.Delay(App.DevShotLoadingDelayMs);
                    DevShot(lshot);
                    return;
                }

                if (App.DevShotCellPath is string cshot)
                {
                    // Opens a quarantine window filled with a fixed cell count. It is captured
                    // half a second after that window loads, and the main window stays empty.
                    var w = new QuarantineWindow { Owner = this };
                    w.Loaded += async (_, _) =>
                    {
                        w.SetCellCount(App.DevShotCellCount);
                        await Task.Delay(500);
                        DevShotWindow(w, cshot);
                    };
                    w.Show();
                    return;
                }

                if (App.DevShotFeedbackPath is string fshot)
                {
                    // The feedback window is shown non-modally so its own Loaded handler can
                    // capture it after the configured delay.
                    var w = new FeedbackWindow(this, App.DevShotFeedbackType);
                    w.Loaded += async (_, _) =>
                    {
                        await Task.Delay(App.DevShotFeedbackDelayMs);
                        DevShotWindow(w, fshot);
                    };
                    w.Show();
                    return;
                }

                // Scan first, then the update check, both awaited. Any update dialog therefore
                // appears only after the cards are rendered.
                await RunHealthAsync();
                await MaybeCheckUpdatesAsync();

                if (App.DevShotPath is string shot)
                {
                    // Awaiting an empty callback at ContextIdle lets pending layout and rendering
                    // finish before the extra delay and the snapshot.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                    await Task.Delay(400);
                    DevShot(shot);
                }

                if (App.DevCheckMeter)
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                    await Task.Delay(400);
                    DevCheckMeters();
                }

                if (App.DevShotOkno is string which && App.DevShotOknoPath is string cesta)
                {
                    // Window names are matched case-insensitively. An unknown name shuts the
                    // application down without writing a file.
                    Window? w = which.ToLowerInvariant() switch
                    {
                        "clean" => new CleanWindow(_isAdmin),
                        "map" => new DiskMapWindow(null),
                        "startup" => new StartupWindow(_isAdmin),
                        _ => null
                    };
                    if (w is null)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                    w.Owner = this;
                    w.Loaded += async (_, _) =>
                    {
                        await Task.Delay(App.DevShotOknoDelayMs);
                        DevShotWindow(w, cesta);
                    };
                    w.Show();
                    return;
                }

                if (App.DevFeedback is string typ)
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                    // Shown modally, so any later developer branch waits until this dialog is
                    // closed.
                    new FeedbackWindow(this, typ).ShowDialog();
                }

                if (App.DevShotMeterPath is string mcesta)
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                    await Task.Delay(400);
                    // Captures only the memory card from the pinned column, then shuts down
                    // through DevShotElement.
                    DevShotElement(mcesta);
                    return;
                }

                if (App.DevCheckStartup)
                {
                    // The startup window is inspected 1.5 s after it loads, which gives it time to
                    // fill its list before its buttons are dumped.
                    var okno = new StartupWindow(_isAdmin) { Owner = this };
                    okno.Loaded += async (_, _) =>
                    {
                        await Task.Delay(1500);
                        DevCheckButtons(okno);
                    };
                    okno.Show();
                }
            };
        }

        /// <summary>Verze ze sestavení ve tvaru Major.Minor.Build.</summary>
        internal static string AppVersion()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        private async Task RunHealthAsync()
        {
            // Shows scanning text and the loading animation while HealthChecker.Run works on a
            // thread-pool thread. After the await, Render runs back on the UI thread.
            SummaryText.Text = Strings.GuiMainScanning;
            LoadingView.Begin();
            var report = await Task.Run(() => new HealthChecker().Run());
            LoadingView.Finish();
            Render(report);
        }

        private void Render(HealthReport report)
        {
            var score = report.Score;
            // Score thresholds: 80 and above takes the first colour, 50 to 79 the second, and
            // below 50 the third. For example, 65 gets the second colour.
            var col = score >= 80 ? Color.FromRgb(0x2F, 0xE0, 0x6A)
                    : score >= 50 ? Color.FromRgb(0xE0, 0xA5, 0x2F)
                    : Color.FromRgb(0xC8, 0x10, 0x2E);
            var brush = new SolidColorBrush(col);
            ScoreText.Text = score.ToString();
            ScoreText.Foreground = brush;
            ScoreBadge.BorderBrush = brush; // kroužek barvou skóre
            SummaryText.Text = BuildSummary(report);

            // Only the cards the report marks as visible become view models. Every list below is
            // built from this one set.
            var vms = report.Visible.Select(HealthCardVm.From).ToList();

            // Karty s ukazateli disků a paměti stojí vlevo napevno, ostatní vpravo ve skupinách.
            var pinnedIds = new[] { "disk-space", "data-disk-space", "memory-pressure" };
            // The pinned column follows the order of pinnedIds, not the report order. Ids the
            // report does not contain are simply left out.
            PinnedCards.ItemsSource = pinnedIds
                .Select(id => vms.FirstOrDefault(v => v.Source.Id == id))
                .Where(v => v is not null).ToList();

            // Operational cards are never shown as cards. The first one whose severity is not Ok
            // supplies the quarantine note text, and if none exists the note collapses.
            var quarantine = vms.FirstOrDefault(v => HealthGroups.IsOperational(v.Source.Id)
                                                   && v.Source.Severity != Severity.Ok);
            QuarantineNote.Text = quarantine?.Finding ?? "";
            QuarantineNote.Visibility = quarantine is null ? Visibility.Collapsed : Visibility.Visible;

            // Cards that are neither pinned nor operational are grouped by GroupName. They are
            // sorted by group order, then by order within the group, and cards tied on both come
            // most severe first.
            var cardsList = new ListCollectionView(vms
                .Where(v => !pinnedIds.Contains(v.Source.Id))
                .Where(v => !HealthGroups.IsOperational(v.Source.Id))
                .ToList());
            cardsList.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            cardsList.SortDescriptions.Add(new SortDescription("GroupOrder", ListSortDirection.Ascending));
            cardsList.SortDescriptions.Add(new SortDescription("InGroupOrder", ListSortDirection.Ascending));
            cardsList.SortDescriptions.Add(new SortDescription("SeverityRank", ListSortDirection.Descending));
            Cards.ItemsSource = cardsList;

            // Focus goes to the scroller so keyboard scrolling works straight after each render or
            // rescan.
            Scroller.Focus();
            // Až po vykreslení je známo, kolik místa připnuté karty potřebují.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitHeightToPinned);
        }

        /// <summary>Zvětší okno tak, aby se připnuté karty vešly bez posuvníku, nejvýš
        /// do výšky pracovní plochy, a výslednou výšku uloží.</summary>
        private void FitHeightToPinned()
        {
            // A maximised or minimised window is left untouched, and its height is not saved
            // either.
            if (WindowState != WindowState.Normal) return;
            // Positive when the pinned column's content is taller than its visible area, which
            // means a scrollbar would appear.
            double přeplnění = PinnedScroll.ExtentHeight - PinnedScroll.ViewportHeight;
            if (přeplnění > 0)
            {
                var (top, hDip) = WorkAreaDip();
                // Adds a 4-DIP margin on top of the overflow and caps the result at the monitor's
                // work area. With Height 700, an overflow of 120 and a work area of 860, the new
                // height is 824; an overflow of 300 is capped at 860.
                double vyška = Math.Min(Height + přeplnění + 4, hDip);
                if (vyška > Height)
                {
                    // Moves the window up just enough that its bottom stays inside the work area,
                    // but never above the top of the work area. With top 0, hDip 860, Top 200 and
                    // height 824, Top becomes max(0, min(200, 36)) = 36.
                    Top = Math.Max(top, Math.Min(Top, top + hDip - vyška));
                    Height = vyška;
                }
            }
            // Runs even when nothing grew, so a height the user set by resizing is also kept for
            // the next start.
            RememberHeight();
        }

        /// <summary>Uloží výšku okna, liší-li se od uložené.</summary>
        private void RememberHeight()
        {
            var s = UserSettings.Load();
            // Heights that differ by less than half a DIP count as equal, which avoids a settings
            // write on every rescan.
            if (s.WindowHeight is double h && Math.Abs(h - Height) < 0.5) return;
            s.WindowHeight = Height;
            s.Save();
        }

        /// <summary>Pracovní plocha monitoru, na kterém okno leží, v DIP;
        /// při neúspěchu `SystemParameters.WorkArea`.</summary>
        private (double Top, double Height) WorkAreaDip()
        {
            try
            {
                // MonitorDefaultToNearest means a zero result is not expected for a window that
                // has a handle. The check below guards against it anyway.
                nint mon = MonitorFromWindow(
                    new System.Windows.Interop.WindowInteropHelper(this).Handle, MonitorDefaultToNearest);
                // GetMonitorInfo needs cbSize set to the size of the structure before the call.
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                // rcWork is in device pixels. TransformFromDevice converts it to DIP, so at 150%
                // scaling a work area 1440 pixels tall becomes 960 DIP.
                if (mon != 0 && GetMonitorInfo(mon, ref mi) && PresentationSource.FromVisual(this)?.CompositionTarget
                        is { } target
                    && target.TransformFromDevice is { } m)
                {
                    var a = m.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top));
                    var b = m.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom));
                    // Returns the top and height in DIP. Left and width are not needed because
                    // only vertical fitting uses this.
                    return (a.Y, b.Y - a.Y);
                }
            }
            catch { /* záloha níže */ }
            // Also reached when the window has no presentation source yet or any native call
            // fails.
            var rect = SystemParameters.WorkArea; // v DIP, primární monitor
            return (rect.Top, rect.Height);
        }

        /// <summary>Jedna věta shrnující stav.</summary>
        private static string BuildSummary(HealthReport report)
        {
            // Example: 1 critical, 2 warnings and 3 fixable give the critical and warning phrases
            // joined by a comma, then the fix tail, then a period. With no criticals or warnings
            // the all-good text is used, still followed by the tail when something is fixable.
            int crit = report.CriticalCount, warn = report.WarningCount;
            int fixable = report.FixableByZalvoza.Count();

            var parts = new List<string>();
            if (crit > 0) parts.Add(Strings.GuiSumCritical(crit));
            if (warn > 0) parts.Add(Strings.GuiSumWarning(warn));
            string head = parts.Count > 0 ? string.Join(", ", parts) : Strings.GuiSumAllGood;

            string tail = fixable > 0 ? Strings.GuiSumFixTail(fixable) : "";
            return head + tail + ".";
        }

        private async void Fix_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the card view model it was templated from. Any other
            // sender is ignored.
            if (sender is not FrameworkElement fe || fe.DataContext is not HealthCardVm vm) return;
            switch (vm.Source.Id)
            {
                // Only the startup and disk-space cards have a dedicated tool, and both rescan
                // after the modal closes. Every other card shows its advice text in an info dialog
                // without rescanning.
                case "startup-bloat":
                    new StartupWindow(_isAdmin) { Owner = this }.ShowDialog();
                    await RunHealthAsync();
                    break;
                case "disk-space":
                    new CleanWindow(_isAdmin) { Owner = this }.ShowDialog();
                    await RunHealthAsync();
                    break;
                default:
                    NoirDialog.Info(this, vm.Advice, title: vm.Title);
                    break;
            }
        }

        /// <summary>Po úklidu hned nový sken, ať karty neukazují starý stav.</summary>
        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            new CleanWindow(_isAdmin) { Owner = this }.ShowDialog();
            await RunHealthAsync();
        }

        /// <summary>Otevře správu karantény a po zavření znovu skenuje.</summary>
        private async void Quarantine_Click(object sender, RoutedEventArgs e)
        {
            new QuarantineWindow { Owner = this }.ShowDialog();
            await RunHealthAsync();
        }

        private void DiskMap_Click(object sender, RoutedEventArgs e)
        {
            // The disk map opens at no preset root. No rescan follows, because browsing the map
            // changes nothing the scan reports.
            new DiskMapWindow(null) { Owner = this }.ShowDialog();
        }

        private async void Startup_Click(object sender, RoutedEventArgs e)
        {
            new StartupWindow(_isAdmin) { Owner = this }.ShowDialog();
            await RunHealthAsync();
        }

        private async void Rescan_Click(object sender, RoutedEventArgs e) => await RunHealthAsync();

        /// <summary>Proklik z ukazatele disku do Mapy disku na jeho kořeni.</summary>
        private void Meter_Click(object sender, RoutedEventArgs e)
        {
            // Only meters that carry a non-empty MapRoot open the disk map. Other meters ignore
            // the click.
            if (sender is FrameworkElement fe && fe.DataContext is MeterVm vm && !string.IsNullOrEmpty(vm.MapRoot))
                new DiskMapWindow(vm.MapRoot) { Owner = this }.ShowDialog();
        }

        private void Help_Click(object sender, RoutedEventArgs e) => Help.Open();

        private void Donate_Click(object sender, RoutedEventArgs e)
            => new DonationWindow { Owner = this }.ShowDialog();

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not HealthCardVm vm) return;
            // Shell execute lets the command be a program, a document or a URI. A failed start
            // shows the exception message in a dialog instead of propagating out of the handler.
            var cmd = vm.Source.LaunchCommand;
            if (string.IsNullOrEmpty(cmd)) return;
            try { Process.Start(new ProcessStartInfo(cmd) { UseShellExecute = true }); }
            catch (Exception ex) { NoirDialog.Info(this, Strings.GuiToolLaunchFailed(ex.Message)); }
        }

        private void SetBusy(string text) => SummaryText.Text = text;

        public static string HumanSize(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or TB is reached. 1536 gives "1.5 KB",
            // 5 gives "5.0 B", and negative input stays in bytes. The decimal separator follows
            // the current culture.
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double value = bytes;
            int i = 0;
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return $"{value:0.0} {units[i]}";
        }

        // =====================================================================================
        // Aktualizace
        // =====================================================================================

        private static string ModeName(UpdateCheckMode mode) => mode switch
        {
            UpdateCheckMode.Manual => Strings.GuiUpdateManual,
            UpdateCheckMode.Daily => Strings.GuiUpdateDaily,
            UpdateCheckMode.Monthly => Strings.GuiUpdateMonthly,
            _ => Strings.GuiUpdateWeekly,
        };

        private void RenderUpdateMode()
        {
            // The stored setting string is parsed every time, and the footer embeds the mode name
            // lowercased with current-culture rules.
            var mode = UpdateCheck.ParseMode(UserSettings.Load().UpdateCheck);
            UpdateModeBtn.Content = Strings.GuiUpdateFooter(ModeName(mode).ToLower(CultureInfo.CurrentCulture));
        }

        private void UpdateMode_Click(object sender, RoutedEventArgs e)
        {
            var current = UpdateCheck.ParseMode(UserSettings.Load().UpdateCheck);

            var menu = new ContextMenu { PlacementTarget = UpdateModeBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            // Pravým okrajem zarovnat s tlačítkem.
            menu.Opened += (_, _) => menu.HorizontalOffset = UpdateModeBtn.ActualWidth - menu.ActualWidth;

            foreach (var mode in UpdateCheck.Modes)
            {
                // Each menu item saves its mode key immediately and refreshes the footer. The
                // current mode is shown checked.
                var pick = mode;
                var mi = new MenuItem { Header = ModeName(mode), IsChecked = mode == current };
                mi.Click += (_, _) =>
                {
                    var s = UserSettings.Load();
                    s.UpdateCheck = UpdateCheck.ModeKey(pick);
                    s.Save();
                    RenderUpdateMode();
                };
                menu.Items.Add(mi);
            }

            menu.Items.Add(new Separator());
            var now = new MenuItem { Header = Strings.GuiUpdateCheckNow };
            // A check started from the menu is manual, so the user gets a dialog for every
            // outcome.
            now.Click += async (_, _) => await CheckForUpdateAsync(true);
            menu.Items.Add(now);

            menu.IsOpen = true;
        }

        private async Task MaybeCheckUpdatesAsync()
        {
            var s = UserSettings.Load();
            // IsDue receives the parsed mode, the time of the last successful check and the
            // current time, all in UTC.
            if (UpdateCheck.IsDue(UpdateCheck.ParseMode(s.UpdateCheck), s.LastUpdateCheckUtc, DateTime.UtcNow))
                await CheckForUpdateAsync(false);
        }

        private async Task CheckForUpdateAsync(bool manual)
        {
            // An assembly without a version is reported as 0.0.0, and the install id is sent along
            // with the check.
            var result = await UpdateCheck.CheckAsync(
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0),
                UserSettings.Load().InstallIdForReport(null));

            // Neúspěšný pokus se nepočítá — příště se zkusí znovu.
            if (result.Status != UpdateCheck.UpdateStatus.Failed)
            {
                var s = UserSettings.Load();
                s.LastUpdateCheckUtc = DateTime.UtcNow;
                s.Save();
            }

            // Automatic checks stay silent apart from revealing the update link. Manual checks
            // also offer the install or report the result in a dialog.
            switch (result.Status)
            {
                case UpdateCheck.UpdateStatus.UpdateAvailable:
                    _novaVerze = result.LatestVersion;
                    _novaSha = result.Sha256;
                    UpdateLinkBtn.Content = Strings.GuiUpdateAvailable(result.LatestVersion);
                    UpdateLinkBtn.Visibility = Visibility.Visible;
                    if (manual) await NabidniAktualizaciAsync();
                    break;
                case UpdateCheck.UpdateStatus.UpToDate:
                    if (manual) NoirDialog.Info(this, Strings.GuiUpdateUpToDate);
                    break;
                case UpdateCheck.UpdateStatus.Failed:
                    if (manual) NoirDialog.Info(this, Strings.GuiUpdateFailed);
                    break;
            }
        }

        private async void UpdateLink_Click(object sender, RoutedEventArgs e) => await NabidniAktualizaciAsync();

        /// <summary>Stáhne novou verzi, ověří otisk i podpis a spustí instalátor.</summary>
        private async Task NabidniAktualizaciAsync()
        {
            // Without a known version, for example when the link is clicked before any check
            // succeeded, the product website opens instead.
            if (_novaVerze is null)
            {
                OpenReleases();
                return;
            }
            if (_aktualizaceBezi) return;
            // Nothing is downloaded unless the user confirms the offer.
            if (!NoirDialog.Confirm(this, Strings.GuiUpdateInstallOffer(_novaVerze), null, true)) return;

            _aktualizaceBezi = true;
            var puvodni = UpdateLinkBtn.Content;
            UpdateLinkBtn.IsEnabled = false;
            try
            {
                // Unknown totals (zero or less) skip progress updates. The percentage is computed
                // in 64-bit, so 3 MB of 12 MB gives 25 without overflow. Dispatcher.Invoke moves
                // the label change onto the UI thread in case the callback runs elsewhere.
                string soubor = await UpdateInstaller.DownloadAsync(_novaVerze, (hotovo, celkem) =>
                {
                    if (celkem <= 0) return;
                    int pct = (int)(100L * hotovo / celkem);
                    Dispatcher.Invoke(() => UpdateLinkBtn.Content = Strings.GuiUpdateDownloading(pct));
                });

                UpdateLinkBtn.Content = Strings.GuiUpdateVerifying;
                // The hash is compared only when the check supplied one. The signature check below
                // runs regardless.
                if (_novaSha is not null && !UpdateInstaller.HashMatches(_novaSha, UpdateInstaller.FileSha256(soubor)))
                {
                    NoirDialog.Info(this, Strings.GuiUpdateBadFile);
                    return;
                }

                var podpis = UpdateInstaller.VerifySignature(soubor);
                if (!podpis.Ok)
                {
                    NoirDialog.Info(this, Strings.GuiUpdateBadFile + "\n\n" + podpis.Detail);
                    return;
                }

                // If the installer does not start, the method returns quietly and the finally
                // block restores the link.
                if (!UpdateInstaller.LaunchInstaller(soubor, true)) return;

                UpdateLinkBtn.Content = Strings.GuiUpdateInstalling;
                // Shutdown is requested inside try, so the finally block still runs. It keeps the
                // installing text because of the check below.
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                NoirDialog.Info(this, Strings.GuiUpdateFailed);
            }
            finally
            {
                _aktualizaceBezi = false;
                UpdateLinkBtn.IsEnabled = true;
                // Restores the label that was there before the download unless installing is
                // shown, so progress or verifying text does not stay after an early return or an
                // error.
                if (UpdateLinkBtn.Content is string text && text != Strings.GuiUpdateInstalling)
                    UpdateLinkBtn.Content = puvodni;
            }
        }

        private static void OpenReleases()
        {
            // Opens the product website in the default handler through the shell.
            Process.Start(new ProcessStartInfo("https://product-home.example") { UseShellExecute = true });
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            // A failure to open the website is ignored.
            try { Process.Start(new ProcessStartInfo("https://product-home.example") { UseShellExecute = true }); }
            catch { }
        }

        // =====================================================================================
        // Jazyk rozhraní (UserSettings.Language)
        // =====================================================================================

        /// <summary>Uloží zvolený jazyk, použije ho a nahradí hlavní okno novým
        /// na stejném místě, aby se texty načetly v novém jazyce.</summary>
        private void SwitchLanguage(string code)
        {
            var s = UserSettings.Load();
            // Choosing the language already saved does nothing; the comparison ignores case, and
            // null (automatic) matches null.
            if (string.Equals(s.Language, code, StringComparison.OrdinalIgnoreCase)) return;
            s.Language = code;
            s.Save();
            // The culture is applied before the new window is built, so its InitializeComponent
            // and Strings lookups use the new language.
            Zalvoza.Core.Resources.Localization.ApplyStartupCulture();

            var fresh = new MainWindow { WindowStartupLocation = WindowStartupLocation.Manual };
            fresh.Left = Left;
            fresh.Top = Top;
            // The new window becomes the application's main window before this one closes, and it
            // opens at the old position.
            Application.Current.MainWindow = fresh;
            fresh.Show();
            Close();
        }

        /// <summary>Název jazyka v něm samém, s velkým písmenem na začátku.</summary>
        private static string NativeName(string code)
        {
            var ci = CultureInfo.GetCultureInfo(code);
            var n = ci.NativeName;
            // An empty native name falls back to the code. Otherwise the first letter is
            // upper-cased with the language's own casing rules and the rest is kept unchanged.
            return n.Length == 0 ? code : char.ToUpper(n[0], ci) + n[1..];
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            var current = UserSettings.Load().Language;

            var menu = new ContextMenu { PlacementTarget = LangBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            // Pravým okrajem zarovnat s tlačítkem, které je hned u pravého kraje okna.
            menu.Opened += (_, _) => menu.HorizontalOffset = LangBtn.ActualWidth - menu.ActualWidth;

            // Each item passes its code, or null for automatic, to SwitchLanguage. The checked
            // mark uses the same case-insensitive comparison as SwitchLanguage.
            void Item(string? code, string display)
            {
                var isCurrent = string.Equals(code, current, StringComparison.OrdinalIgnoreCase);
                var mi = new MenuItem { Header = display, IsChecked = isCurrent };
                mi.Click += (_, _) => SwitchLanguage(code!);
                menu.Items.Add(mi);
            }

            // The automatic entry comes first and is checked when no language is saved. One entry
            // per language in AllLanguages follows.
            Item(null, Strings.GuiLangAuto);
            foreach (var code in Zalvoza.Core.Resources.Localization.AllLanguages)
                Item(code, NativeName(code));

            menu.IsOpen = true;
        }

        // =====================================================================================
        // Oprávnění
        // =====================================================================================

        internal static bool IsAdministrator()
        {
            // Any failure while reading the current identity counts as not elevated.
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>Znovu spustí sebe s UAC a ukončí se. Vrací false, pokud se
        /// spuštění nepodařilo nebo uživatel výzvu nepotvrdil.</summary>
        internal static bool RestartAsAdmin()
        {
            try
            {
                // Cesta ke spustitelnému souboru, ne k .dll sestavení.
                var startupPath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(startupPath)) return false;
                // The runas verb with shell execute requests elevation. A declined prompt throws,
                // which is caught as false, and the current process keeps running.
                Process.Start(new ProcessStartInfo(startupPath) { UseShellExecute = true, Verb = "runas" });
                // The running instance shuts down only after the elevated one has started.
                Application.Current.Shutdown();
                return true;
            }
            catch { return false; }
        }

        // =====================================================================================
        // Vývojářské režimy (snímky a výpisy pro automatické testy)
        // =====================================================================================

        /// <summary>Vypíše na standardní výstup díly ukazatelů, rozdělení karet a barvy tlačítek.</summary>
        private void DevCheckMeters()
        {
            try
            {
                // UTF-8 without a byte-order mark, so captured output begins directly with text.
                // AutoFlush makes lines appear even if shutdown follows quickly.
                using var o = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

                foreach (var strip in FindVisuals<MeterStrip>(this))
                {
                    var parts = new List<UIElement>();
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(strip); i++)
                        if (VisualTreeHelper.GetChild(strip, i) is UIElement el) parts.Add(el);
                    // Strips with one part or none are skipped, since only multi-part meters have
                    // a layout worth checking.
                    if (parts.Count <= 1) continue;

                    o.WriteLine($"teploměr: {parts.Count} dílů, šířka {strip.ActualWidth:F0} px");
                    // Parts are listed left to right by their x offset within the strip, with
                    // width, the first solid Border fill and a tip. The tip comes from the ToolTip
                    // or from the segment view model, and falls back to "?".
                    foreach (var part in parts.OrderBy(c => c.TranslatePoint(new Point(0, 0), strip).X))
                    {
                        double x = part.TranslatePoint(new Point(0, 0), strip).X;
                        double width = part.RenderSize.Width;
                        string tip = (part as FrameworkElement)?.ToolTip as string
                                     ?? ((part as ContentPresenter)?.Content as MeterSegmentVm)?.Tip ?? "?";
                        var fill = FindVisuals<Border>(part).Select(b => b.Background).OfType<SolidColorBrush>().FirstOrDefault();
                        string colour = fill is null ? "?" : $"#{fill.Color.R:X2}{fill.Color.G:X2}{fill.Color.B:X2}";
                        o.WriteLine($"   x={x,6:F1}  š={width,6:F1}  {colour}  {tip}");
                    }
                }

                o.WriteLine();
                o.WriteLine("vlevo napevno:");
                // Pinned cards are listed in their displayed order. Grouped cards are listed in
                // the view's sorted order with their group names.
                foreach (var card in (PinnedCards.ItemsSource ?? Array.Empty<object>()).OfType<HealthCardVm>())
                    o.WriteLine($"   {card.Source.Id}  ({card.Title})");
                o.WriteLine("vpravo ve skupinách:");
                foreach (var card in (Cards.ItemsSource ?? Array.Empty<object>()).OfType<HealthCardVm>())
                    o.WriteLine("   [" + card.GroupName + "] " + card.Source.Id);

                o.WriteLine();
                o.WriteLine("tlačítka (vykreslené pozadí):");
                foreach (var button in FindVisuals<Button>(this))
                {
                    string name = AutomationProperties.GetName(button);
                    // The automation name is preferred, and the string Content is used as a
                    // fallback. Buttons with neither are skipped.
                    if (string.IsNullOrWhiteSpace(name)) name = button.Content as string ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    var drawn = FindVisuals<Border>(button).Select(b => b.Background).OfType<SolidColorBrush>().FirstOrDefault();
                    string drawnHex = drawn is null ? "—" : $"#{drawn.Color.R:X2}{drawn.Color.G:X2}{drawn.Color.B:X2}";

                    string where = "";
                    DependencyObject? up = button;
                    while (up is not null && up is not ContentPresenter) up = VisualTreeHelper.GetParent(up);
                    if (up is ContentPresenter card && card.RenderSize.Height > 0 && button.IsVisible)
                    {
                        double y = button.TranslatePoint(new Point(0, 0), card).Y;
                        where = $"  y={y:F0} z {card.RenderSize.Height:F0} px karty";
                    }

                    string fore = button.Foreground is SolidColorBrush fg
                        ? $"#{fg.Color.R:X2}{fg.Color.G:X2}{fg.Color.B:X2}" : "—";

                    string styled = "—";
                    // Follows the BasedOn chain and reports the first background brush declared by
                    // a Setter. A button whose styles set none shows a dash.
                    for (var style = button.Style; style is not null; style = style.BasedOn)
                    {
                        if (style.Setters.OfType<Setter>().FirstOrDefault(x => x.Property == Control.BackgroundProperty)?.Value
                            is SolidColorBrush sb)
                        {
                            styled = $"#{sb.Color.R:X2}{sb.Color.G:X2}{sb.Color.B:X2}";
                            break;
                        }
                    }

                    o.WriteLine($"   {drawnHex} na {fore}  [styl {styled}]  {name}{where}");
                }

                o.WriteLine();
                o.WriteLine($"stav Díry u tlačítka: {QuarantineNote.Visibility}"
                            + (QuarantineNote.Visibility == Visibility.Visible
                                ? " — „" + QuarantineNote.Text + "“"
                                : " (Díra je prázdná)"));
            }
            finally { Application.Current.Shutdown(); }
        }

        /// <summary>Vypíše na standardní výstup tlačítka okna s barvou jejich pozadí.</summary>
        private static void DevCheckButtons(Window okno)
        {
            try
            {
                using var o = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                o.WriteLine("okno „" + okno.Title + "“ — tlačítka:");
                foreach (var button in FindVisuals<Button>(okno))
                {
                    // Here the string Content is preferred and the automation name is the
                    // fallback, which is the reverse of DevCheckMeters.
                    string name = button.Content as string ?? AutomationProperties.GetName(button);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var fill = FindVisuals<Border>(button).Select(x => x.Background).OfType<SolidColorBrush>().FirstOrDefault();
                    string colour = fill is null ? "—" : $"#{fill.Color.R:X2}{fill.Color.G:X2}{fill.Color.B:X2}";
                    o.WriteLine("   " + colour + "  " + name);
                }
            }
            finally { Application.Current.Shutdown(); }
        }

        private static IEnumerable<T> FindVisuals<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first pre-order over the visual tree. The root itself is never yielded, and
            // the children of a match are still searched, so nested matches are all returned. Only
            // elements already in the visual tree can be found.
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T hit) yield return hit;
                foreach (var nested in FindVisuals<T>(child))
                    yield return nested;
            }
        }

        private void DevShot(string path) => DevShotWindow(this, path);

        /// <summary>Snímek karty s ukazateli paměti do PNG; poté aplikaci ukončí.</summary>
        private void DevShotElement(string path)
        {
            try
            {
                var card = FindVisuals<ContentPresenter>(PinnedCards)
                    .FirstOrDefault(c => (c.Content as HealthCardVm)?.Source.Id == "memory-pressure");
                // If the memory card is missing or not laid out yet, no file is written, but the
                // finally block still shuts the application down.
                if (card is null || card.ActualWidth < 1) return;

                var bmp = new RenderTargetBitmap((int)card.ActualWidth, (int)card.ActualHeight,
                                                 96, 96, PixelFormats.Pbgra32);
                // Drawing through a VisualBrush into a DrawingVisual at the origin captures the
                // card at the bitmap's corner, whatever its position inside the window.
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                    dc.DrawRectangle(new VisualBrush(card), null,
                                     new Rect(new Point(), new Size(card.ActualWidth, card.ActualHeight)));
                bmp.Render(dv);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var f = File.Create(path);
                enc.Save(f);
            }
            finally { Application.Current.Shutdown(); }
        }

        /// <summary>Snímek celého okna do PNG; poté aplikaci ukončí.</summary>
        private static void DevShotWindow(Window w, string path)
        {
            try
            {
                // At 96 DPI one bitmap pixel equals one DIP, and the size is truncated to whole
                // pixels.
                var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight,
                                                 96, 96, PixelFormats.Pbgra32);
                bmp.Render(w);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var f = File.Create(path);
                enc.Save(f);
            }
            finally { Application.Current.Shutdown(); }
        }

        /// <summary>
        /// Fields follow the layout of the Win32 MONITORINFO structure in order, and cbSize must
        /// hold its size before GetMonitorInfo is called.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public NATIVE_RECT rcMonitor;
            public NATIVE_RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Same layout as the Win32 RECT, in device pixels. WorkAreaDip converts it to DIP.
        /// </summary>
        private struct NATIVE_RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
