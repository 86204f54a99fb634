/*
 * Collects a praise or bug report in a modal form and posts it as URL-encoded fields to a feedback
 * endpoint, optionally with an anonymous coverage report. The constructor builds the whole layout
 * and wires the handlers. Typing at least two non-blank characters enables Send and, on Windows
 * with the coverage box ticked, starts a one-time background scan through TryStartCoverage and
 * ScanCoverageAsync. The scan result is kept in _coverageText and shown in a collapsible preview,
 * and closing the window cancels the scan through _coverageCancel. Send_Click gathers the fields
 * and posts them with the shared HttpClient, then hands over to Succeeded, which locks the form
 * and closes it shortly after, or to Failed, which allows a retry.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Zalvoza.Desktop;

/// <summary>
/// Formulář zpětné vazby: text, (volitelně) e-mail, souhlas a „podpis" (jméno nebo
/// přezdívka) pod textem. Na Windows lze se souhlasem přiložit anonymní přehled ze skenu.
/// </summary>
internal sealed class FeedbackWindow : Window
{
    /// <summary>ZALVOZA_FEEDBACK_URL points the form at another address, such as the stand-in in
    /// stubs/.</summary>
    static readonly string Endpoint = Environment.GetEnvironmentVariable("ZALVOZA_FEEDBACK_URL") is { Length: > 0 } url
        ? url : "https://feedback.example/zpetna-vazba.php";
    /// <summary>
    /// Sent unchanged as the "token" field of every submission.
    /// </summary>
    const string Token = "YOUR_FEEDBACK_TOKEN";
    /// <summary>
    /// UI language codes reported as they are; UiLang reports any other two-letter code as "en".
    /// </summary>
    static readonly string[] Langs = { "en", "cs", "de", "fr", "es", "pl" };
    /// <summary>
    /// One client shared by all windows; a request running past 20 seconds throws, and Send_Click
    /// turns that into the error state.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// Přehled se nabízí a posílá jen na Windows.
    static readonly bool CoverageOffered = OperatingSystem.IsWindows();

    /// <summary>
    /// Sent as the "type" field; only "praise" is special-cased, picking the praise heading and
    /// pre-ticking consent, while any other value gets the bug heading.
    /// </summary>
    private readonly string _type;
    private readonly TextBox _msg, _email, _sign;
    private readonly CheckBox _consent;
    private readonly StackPanel _signPanel;
    private readonly Button _send;
    private readonly TextBlock _status, _coverageStatus;
    private readonly CheckBox _coverage;
    private readonly Button _coverageToggle;
    private readonly TextBox _coveragePreview;
    /// <summary>
    /// Cancelled from the Closed handler, so a scan still running stops when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _coverageCancel = new();
    /// <summary>
    /// Report from a finished scan; it stays null while scanning, after a failure, or if no scan
    /// started, and then the coverage field is sent empty.
    /// </summary>
    private string? _coverageText;
    /// <summary>
    /// _coverageStarted makes the scan one-shot per window; _closed lets the delayed auto-close
    /// skip a window the user already closed.
    /// </summary>
    private bool _coverageStarted, _closed;

    public FeedbackWindow(string type)
    {
        _type = type;
        var fg = App.Res<IBrush>("TextBrush");
        var dim = App.Res<IBrush>("DimBrush");
        var btnTheme = App.Res<ControlTheme>("ToolButton");

        var heading = new TextBlock
        {
            Text = type == "praise" ? Zalvoza.Core.Resources.Strings.GuiFeedbackComposePraise : Zalvoza.Core.Resources.Strings.GuiFeedbackComposeBug,
            Foreground = fg, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 400,
            Margin = new Thickness(0, 0, 0, 14)
        };
        _msg = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxLength = 4000,
                             Padding = new Thickness(8), FontSize = 13 };
        ScrollViewer.SetVerticalScrollBarVisibility(_msg, ScrollBarVisibility.Auto);
        var emailLabel = new TextBlock { Text = Zalvoza.Core.Resources.Strings.GuiFeedbackEmailLabel, Foreground = dim, FontSize = 12, Margin = new Thickness(0, 14, 0, 4) };
        _email = new TextBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 13, MaxLength = 200 };
        _consent = new CheckBox { Content = Zalvoza.Core.Resources.Strings.GuiFeedbackConsent, Foreground = fg, FontSize = 12.5,
                     Margin = new Thickness(0, 16, 0, 0), IsChecked = type == "praise" };
        var signLabel = new TextBlock { Text = Zalvoza.Core.Resources.Strings.GuiFeedbackSignLabel, Foreground = dim, FontSize = 12, Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap };
        _sign = new TextBox { Padding = new Thickness(8, 6, 8, 6), FontSize = 13, MaxLength = 60 };
        // Initial visibility mirrors the consent box, and the handler below keeps it in sync, so
        // the signature field only appears with consent.
        _signPanel = new StackPanel { IsVisible = _consent.IsChecked == true };
        _signPanel.Children.Add(signLabel);
        _signPanel.Children.Add(_sign);
        _consent.IsCheckedChanged += (_, _) => _signPanel.IsVisible = _consent.IsChecked == true;
        // Ticked by default, but shown only on Windows; elsewhere it stays ticked yet hidden, and
        // CoverageOffered gates both the scan and the sent field.
        _coverage = new CheckBox
        {
            Content = new TextBlock { Text = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverage, Foreground = fg, FontSize = 12.5,
                                      TextWrapping = TextWrapping.Wrap, MaxWidth = 370, HorizontalAlignment = HorizontalAlignment.Left },
            Margin = new Thickness(0, 16, 0, 0), IsChecked = true, VerticalContentAlignment = VerticalAlignment.Top,
            IsVisible = CoverageOffered
        };
        _coverageStatus = new TextBlock { Foreground = dim, FontSize = 11.5, Margin = new Thickness(22, 4, 0, 0),
                                          TextWrapping = TextWrapping.Wrap, MaxWidth = 380, IsVisible = false };
        _coverageToggle = new Button { Content = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageShow, Theme = btnTheme,
                                       HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(22, 6, 0, 0), IsVisible = false };
        _coveragePreview = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MaxHeight = 180,
            Margin = new Thickness(22, 6, 0, 0), Foreground = dim, Padding = new Thickness(6), FontSize = 11,
            FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"), IsVisible = false
        };
        ScrollViewer.SetVerticalScrollBarVisibility(_coveragePreview, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(_coveragePreview, ScrollBarVisibility.Auto);
        _coverageToggle.Click += (_, _) =>
        {
            // Flips the preview and swaps the button label between show and hide.
            var show = !_coveragePreview.IsVisible;
            _coveragePreview.IsVisible = show;
            _coverageToggle.Content = show ? Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageHide : Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageShow;
        };
        _coverage.IsCheckedChanged += (_, _) =>
        {
            // Re-ticking restores the status only if a scan already started, and the toggle only
            // if a report exists; TryStartCoverage then starts the scan if it never ran.
            if (_coverage.IsChecked == true)
            {
                if (_coverageStarted) _coverageStatus.IsVisible = true;
                if (_coverageText != null) _coverageToggle.IsVisible = true;
                TryStartCoverage();
            }
            else
            {
                // Unticking hides all three and resets the label, so the preview starts collapsed
                // when shown again.
                _coverageStatus.IsVisible = false;
                _coverageToggle.IsVisible = false;
                _coveragePreview.IsVisible = false;
                _coverageToggle.Content = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageShow;
            }
        };
        _status = new TextBlock { Foreground = dim, FontSize = 12.5, Margin = new Thickness(0, 14, 0, 0),
                                  TextWrapping = TextWrapping.Wrap, MaxWidth = 400, IsVisible = false };
        // Starts disabled until the message qualifies; IsDefault lets Enter press it once enabled.
        _send = new Button { Content = Zalvoza.Core.Resources.Strings.GuiFeedbackSend, Theme = btnTheme,
                             MinWidth = 96, IsEnabled = false, IsDefault = true,
                             HorizontalContentAlignment = HorizontalAlignment.Center };
        // IsCancel lets Escape close the window.
        var close = new Button { Content = Zalvoza.Core.Resources.Strings.GuiBtnClose, Theme = btnTheme,
                                 MinWidth = 96, IsCancel = true, Margin = new Thickness(10, 0, 0, 0),
                                 HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        _send.Click += Send_Click;
        _msg.TextChanged += (_, _) =>
        {
            // Example: "  a " trims to "a" (length 1), so Send stays disabled, while "ok" enables
            // it.
            var ok = (_msg.Text ?? "").Trim().Length >= 2;
            _send.IsEnabled = ok;
            if (ok) TryStartCoverage();   // sken se spouští až ve chvíli, kdy uživatel začne psát
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                       HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        buttons.Children.Add(_send);
        buttons.Children.Add(close);
        var column = new StackPanel { Margin = new Thickness(26), Width = 420 };
        column.Children.Add(heading);
        column.Children.Add(_msg);
        column.Children.Add(emailLabel);
        column.Children.Add(_email);
        column.Children.Add(_consent);
        column.Children.Add(_signPanel);
        column.Children.Add(_coverage);
        column.Children.Add(_coverageStatus);
        column.Children.Add(_coverageToggle);
        column.Children.Add(_coveragePreview);
        column.Children.Add(_status);
        column.Children.Add(buttons);

        Title = Zalvoza.Core.Resources.Strings.GuiMsgTitleZalvoza;
        Content = column;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false; CanMinimize = false; ShowInTaskbar = false;
        MinWidth = 360;
        Opened += (_, _) => _msg.Focus();
        // Marks the window closed for the delayed auto-close and cancels any running scan.
        Closed += (_, _) => { _closed = true; _coverageCancel.Cancel(); };
    }

    /// Spustí sken jen jednou, a jen je-li přehled nabízen a zaškrtnut.
    private void TryStartCoverage()
    {
        if (!CoverageOffered || _coverageStarted || _coverage.IsChecked != true) return;
        _coverageStarted = true;
        _coverageStatus.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageScanning;
        _coverageStatus.IsVisible = true;
        // Returns without waiting; every exception is caught inside ScanCoverageAsync, so the scan
        // reports its own outcome through the status text.
        ScanCoverageAsync();
    }

    /// Na pozadí sestaví anonymní přehled ze skenu; zavřením okna se sken zruší.
    private async Task ScanCoverageAsync()
    {
        try
        {
            var token = _coverageCancel.Token;
            var appVer = AppVersion();
            var lang = UiLang();
            var os = OsText();
            // The scan and the report formatting run on the thread pool; the same token is passed
            // to Scan and to Task.Run so closing the window can stop either.
            var report = await Task.Run(() => Zalvoza.Core.Insight.CoverageScanner.ToAnonymousReport(
                new Zalvoza.Core.Insight.CoverageScanner().Scan(100L * 1024 * 1024, cancel: token), appVer, lang, os), token);
            // If the window closed during the scan, the controls are left untouched.
            if (token.IsCancellationRequested) return;

            _coverageText = report;
            // Example: "a\nb\n" splits into "a", "b" and "", giving 3 − 1 = 2 lines.
            var lines = report.Split('\n').Length - 1;   // každý řádek končí '\n'
            _coverageStatus.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageReady(lines);
            _coveragePreview.Text = report;
            // The toggle appears only if the box is still ticked; otherwise the re-tick handler
            // shows it later because _coverageText is now set.
            if (_coverage.IsChecked == true) _coverageToggle.IsVisible = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure drops the report, so an empty coverage field is sent.
            _coverageText = null;
            _coverageStatus.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackCoverageFailed;
            _coverageToggle.IsVisible = false;
        }
    }

    /// <summary>
    /// Event handlers must return void; any network or read failure inside the try ends in Failed.
    /// </summary>
    private async void Send_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Disabled for the whole request so a second click cannot post twice; only Failed enables
        // it again.
        _send.IsEnabled = false;
        _status.IsVisible = true;
        _status.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackSending;
        // Signature is sent only with consent, and coverage only when offered and ticked; an
        // unfinished scan still sends an empty value.
        var form = new Dictionary<string, string>
        {
            ["token"] = Token,
            ["type"] = _type,
            ["message"] = (_msg.Text ?? "").Trim(),
            ["email"] = (_email.Text ?? "").Trim(),
            ["consent"] = _consent.IsChecked == true ? "1" : "0",
            ["sign"] = _consent.IsChecked == true ? (_sign.Text ?? "").Trim() : "", // podpis jen se souhlasem
            ["lang"] = UiLang(),
            ["appver"] = AppVersion(),
            ["os"] = OsText(),
            ["coverage"] = (CoverageOffered && _coverage.IsChecked == true) ? (_coverageText ?? "") : ""
        };
        try
        {
            using var resp = await Http.PostAsync(Endpoint, new FormUrlEncodedContent(form));
            // Spaces are removed so both "ok": true and "ok":true match; a non-2xx status or a
            // body without the flag counts as failure.
            var body = (await resp.Content.ReadAsStringAsync()).Replace(" ", "");
            if (resp.IsSuccessStatusCode && body.Contains("\"ok\":true"))
                Succeeded();
            else Failed();
        }
        catch { Failed(); }
    }

    /// <summary>
    /// Locks the inputs and hides Send so the submitted text cannot be edited or sent again.
    /// </summary>
    private void Succeeded()
    {
        _status.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackSent;
        _msg.IsEnabled = false; _email.IsEnabled = false; _consent.IsEnabled = false; _sign.IsEnabled = false;
        _send.IsVisible = false;
        // chvíle času na přečtení, pak zavřít
        DispatcherTimer.RunOnce(() => { if (!_closed) Close(); }, TimeSpan.FromMilliseconds(1400));
    }

    /// <summary>
    /// Leaves every field editable and re-enables Send so the user can retry with the same text.
    /// </summary>
    private void Failed()
    {
        _status.Text = Zalvoza.Core.Resources.Strings.GuiFeedbackError;
        _send.IsEnabled = true;
    }

    /// <summary>
    /// Reports "?" when the assembly carries no version.
    /// </summary>
    private static string AppVersion() => typeof(FeedbackWindow).Assembly.GetName().Version?.ToString() ?? "?";
    private static string OsText() => OperatingSystem.IsWindows()
        ? Environment.OSVersion.VersionString
        : RuntimeInformation.OSDescription;
    private static string UiLang()
    {
        // Example: "cs" is kept, while "sk" is not listed and becomes "en".
        var l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Array.IndexOf(Langs, l) >= 0 ? l : "en";
    }
}
