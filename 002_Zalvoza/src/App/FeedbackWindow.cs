/*
 * Builds a feedback dialog in code and posts the typed message, contact, consent and environment
 * fields as a form to a fixed endpoint. The reply counts as success only when it has a success
 * status and its body contains "ok":true. Once the message has at least two non-space characters,
 * the Send button is enabled and, if the coverage box is checked, one background coverage scan
 * starts. The scan stores its text report in _coverageText for preview. Send_Click reads whatever
 * report exists at that moment, and closing the window cancels the scan's token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zalvoza.Core.Insight;
using Zalvoza.Core.Resources;

namespace Zalvoza.App;

internal sealed class FeedbackWindow : Window
{
    private const string Endpoint = "https://feedback.example/zpetna-vazba.php";
    private const string Token = "YOUR_FEEDBACK_TOKEN";
    /// <summary>
    /// Allowed UI language codes; UiLang falls back to "en" for any culture not listed here.
    /// </summary>
    private static readonly string[] Langs = { "en", "cs", "de", "fr", "es", "pl" };
    /// <summary>
    /// One client is shared by every window instance. A request running past 20 seconds throws,
    /// which Send_Click catches and reports through Failed.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _type;
    private readonly TextBox _msg;
    private readonly TextBox _email;
    private readonly CheckBox _consent;
    private readonly TextBox _sign;
    private readonly StackPanel _signPanel;
    private readonly Button _send;
    private readonly TextBlock _status;

    // Optional anonymous coverage report, scanned off-thread once the user
    // starts typing (or re-checks the box).
    private readonly CheckBox _coverage;
    private readonly TextBlock _coverageStatus;
    private readonly Button _coverageToggle;
    private readonly TextBox _coveragePreview;
    /// <summary>
    /// Stays null until a scan succeeds, and is reset to null on failure, so Send_Click sends an
    /// empty coverage field in either case.
    /// </summary>
    private string? _coverageText;
    /// <summary>
    /// Set once and never cleared, so unchecking and rechecking the box never starts a second scan,
    /// even after a failed one.
    /// </summary>
    private bool _coverageStarted;
    /// <summary>
    /// Cancelled from the Closed handler so a scan still running stops and leaves the closed window
    /// alone.
    /// </summary>
    private readonly CancellationTokenSource _coverageCancel = new();

    public FeedbackWindow(Window owner, string type)
    {
        _type = type;
        var bg = (Brush)Application.Current.FindResource("BgBrush");
        var fg = (Brush)Application.Current.FindResource("TextBrush");
        var border = Frozen(0x2A, 0x25, 0x22);
        var muted = Frozen(0x8A, 0x82, 0x7B);
        var field = Frozen(0x14, 0x11, 0x0F);

        var head = new TextBlock
        {
            Text = type == "praise" ? Strings.GuiFeedbackComposePraise : Strings.GuiFeedbackComposeBug,
            Foreground = fg,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400,
            Margin = new Thickness(0, 0, 0, 14)
        };
        _msg = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxLength = 4000,
            Foreground = fg,
            Background = field,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            FontSize = 13,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var emailLabel = new TextBlock
        {
            Text = Strings.GuiFeedbackEmailLabel,
            Foreground = muted,
            FontSize = 12,
            Margin = new Thickness(0, 14, 0, 4)
        };
        _email = new TextBox
        {
            Foreground = fg,
            Background = field,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 13,
            MaxLength = 200
        };
        // Consent starts checked only for the "praise" type; any other type string starts
        // unchecked.
        _consent = new CheckBox
        {
            Content = Strings.GuiFeedbackConsent,
            Foreground = fg,
            FontSize = 12.5,
            Margin = new Thickness(0, 16, 0, 0),
            IsChecked = type == "praise"
        };

        var signLabel = new TextBlock
        {
            Text = Strings.GuiFeedbackSignLabel,
            Foreground = muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 4)
        };
        _sign = new TextBox
        {
            Foreground = fg,
            Background = field,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 13,
            MaxLength = 60
        };
        // Initial visibility mirrors the consent default, and the two handlers below keep it in
        // step afterwards.
        _signPanel = new StackPanel { Visibility = _consent.IsChecked == true ? Visibility.Visible : Visibility.Collapsed };
        _signPanel.Children.Add(signLabel);
        _signPanel.Children.Add(_sign);
        _consent.Checked += (_, _) => _signPanel.Visibility = Visibility.Visible;
        _consent.Unchecked += (_, _) => _signPanel.Visibility = Visibility.Collapsed;

        // Checked by default, but the scan waits for TryStartCoverage, which the message's
        // TextChanged handler or this box's Checked handler calls.
        _coverage = new CheckBox
        {
            Content = new TextBlock
            {
                Text = Strings.GuiFeedbackCoverage,
                Foreground = fg,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 370
            },
            Margin = new Thickness(0, 16, 0, 0),
            IsChecked = true,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        _coverageStatus = new TextBlock
        {
            Foreground = muted,
            FontSize = 11.5,
            Margin = new Thickness(22, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            Visibility = Visibility.Collapsed
        };
        _coverageToggle = new Button
        {
            Content = Strings.GuiFeedbackCoverageShow,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(22, 6, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _coveragePreview = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MaxHeight = 180,
            Margin = new Thickness(22, 6, 0, 0),
            Foreground = muted,
            Background = field,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed
        };
        _coverageToggle.Click += (_, _) =>
        {
            var show = _coveragePreview.Visibility != Visibility.Visible;
            _coveragePreview.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _coverageToggle.Content = show ? Strings.GuiFeedbackCoverageHide : Strings.GuiFeedbackCoverageShow;
        };
        _coverage.Unchecked += (_, _) =>
        {
            _coverageStatus.Visibility = Visibility.Collapsed;
            _coverageToggle.Visibility = Visibility.Collapsed;
            _coveragePreview.Visibility = Visibility.Collapsed;
        };
        _coverage.Checked += (_, _) =>
        {
            // The status reappears only if a scan has begun, and the preview toggle only if a
            // report exists. After a failed scan the failure text shows again but the toggle stays
            // hidden.
            if (_coverageStarted) _coverageStatus.Visibility = Visibility.Visible;
            if (_coverageText != null) _coverageToggle.Visibility = Visibility.Visible;
            TryStartCoverage();
        };

        _status = new TextBlock
        {
            Foreground = muted,
            FontSize = 12.5,
            Margin = new Thickness(0, 14, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400,
            Visibility = Visibility.Collapsed
        };
        _send = new Button
        {
            Content = Strings.GuiFeedbackSend,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            MinWidth = 96,
            IsEnabled = false,
            IsDefault = true
        };
        _send.Click += Send_Click;
        _msg.TextChanged += (_, _) =>
        {
            // Trimmed length decides, so "  a " (length 1 after trimming) keeps Send disabled,
            // while "ok" enables it.
            _send.IsEnabled = _msg.Text.Trim().Length >= 2;
            if (_msg.Text.Trim().Length >= 2) TryStartCoverage();
        };

        var close = new Button
        {
            Content = Strings.GuiBtnClose,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            MinWidth = 96,
            IsCancel = true,
            Margin = new Thickness(10, 0, 0, 0)
        };
        close.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };
        buttons.Children.Add(_send);
        buttons.Children.Add(close);

        var panel = new StackPanel { Margin = new Thickness(26), Width = 420 };
        panel.Children.Add(head);
        panel.Children.Add(_msg);
        panel.Children.Add(emailLabel);
        panel.Children.Add(_email);
        panel.Children.Add(_consent);
        panel.Children.Add(_signPanel);
        panel.Children.Add(_coverage);
        panel.Children.Add(_coverageStatus);
        panel.Children.Add(_coverageToggle);
        panel.Children.Add(_coveragePreview);
        panel.Children.Add(_status);
        panel.Children.Add(buttons);

        Title = Strings.GuiMsgTitleZalvoza;
        Owner = owner;
        Content = panel;
        Background = bg;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MinWidth = 360;
        // Without this cancel, a finished scan would still write report text into the closed
        // window's controls.
        Closed += (_, _) => _coverageCancel.Cancel();
    }

    private void TryStartCoverage()
    {
        // Runs the scan at most once per window and only while coverage is checked. Both callers
        // depend on this guard because they can fire on every keystroke.
        if (_coverageStarted || _coverage.IsChecked != true) return;
        _coverageStarted = true;
        _coverageStatus.Text = Strings.GuiFeedbackCoverageScanning;
        _coverageStatus.Visibility = Visibility.Visible;
        // The task is discarded on purpose. ScanCoverageAsync catches its own exceptions, so
        // nothing is left unobserved.
        _ = ScanCoverageAsync();
    }

    private async Task ScanCoverageAsync()
    {
        try
        {
            // Version, language and OS are read here on the UI thread before the work moves to the
            // thread pool inside Task.Run.
            var token = _coverageCancel.Token;
            var appVer = AppVersion();
            var lang = UiLang();
            var os = Environment.OSVersion.VersionString;
            var report = await Task.Run(
                () => CoverageScanner.ToAnonymousReport(
                    new CoverageScanner().Scan(progress: null, ct: token),
                    appVer, lang, os, maxNames: 60), token);
            // A scan that ignores the token can still finish after the window closes; this check
            // drops that late result instead of updating controls.
            if (token.IsCancellationRequested) return;
            _coverageText = report;
            // Counts newline characters: "a\nb\nc" splits into 3 pieces, so 2 is passed to the
            // ready message.
            var shown = report.Split('\n').Length - 1;
            _coverageStatus.Text = Strings.GuiFeedbackCoverageReady(shown);
            _coveragePreview.Text = report;
            // If the user unchecked coverage during the scan, the report is still kept, but the
            // toggle stays hidden until the box is checked again.
            if (_coverage.IsChecked == true)
                _coverageToggle.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // window closed while scanning — no UI left to update
        }
        catch
        {
            // Anonymous best-effort: scan failure must never block feedback.
            _coverageText = null;
            // The status line keeps its current visibility, so it shows this text only while
            // coverage is checked.
            _coverageStatus.Text = Strings.GuiFeedbackCoverageFailed;
            _coverageToggle.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// async void because it is an event handler. Every exception from the request is caught below,
    /// so none escapes to the dispatcher.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the request is in flight; Failed re-enables it, and Succeeded hides it
        // instead.
        _send.IsEnabled = false;
        _status.Visibility = Visibility.Visible;
        _status.Text = Strings.GuiFeedbackSending;
        // The signature is sent only with consent. Coverage is sent empty when the box is
        // unchecked or no report is ready yet.
        var fields = new Dictionary<string, string>
        {
            ["token"] = Token,
            ["type"] = _type,
            ["message"] = _msg.Text.Trim(),
            ["email"] = _email.Text.Trim(),
            ["consent"] = _consent.IsChecked == true ? "1" : "0",
            ["sign"] = _consent.IsChecked == true ? _sign.Text.Trim() : "",
            ["lang"] = UiLang(),
            ["appver"] = AppVersion(),
            ["os"] = Environment.OSVersion.VersionString,
            // anonymous coverage report, sent only when the coverage checkbox is checked
            ["coverage"] = _coverage.IsChecked == true ? (_coverageText ?? "") : ""
        };
        try
        {
            using var resp = await Http.PostAsync(Endpoint, new FormUrlEncodedContent(fields));
            // Spaces are stripped so that a reply such as {"ok": true} still matches the compact
            // "\"ok\":true" check below.
            var body = (await resp.Content.ReadAsStringAsync()).Replace(" ", "");
            // Both a success status and the ok flag are required. A 200 reply with any other body
            // goes to Failed.
            if (resp.IsSuccessStatusCode && body.Contains("\"ok\":true"))
            {
                Succeeded();
                return;
            }
            Failed();
        }
        catch
        {
            // no connection / timeout
            Failed();
        }
    }

    private void Succeeded()
    {
        _status.Text = Strings.GuiFeedbackSent;
        // Chained assignment disables all four inputs at once so the sent text cannot change while
        // the confirmation shows.
        _msg.IsEnabled = _email.IsEnabled = _consent.IsEnabled = _sign.IsEnabled = false;
        _send.Visibility = Visibility.Collapsed;
        // Closes the window 1.4 seconds after the confirmation. IsLoaded skips Close when the user
        // has already closed it during the wait.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (IsLoaded) Close();
        };
        timer.Start();
    }

    private void Failed()
    {
        _status.Text = Strings.GuiFeedbackError;
        _send.IsEnabled = true;
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets WPF share it between controls without change
    /// tracking.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns "?" when the assembly carries no version.
    /// </summary>
    private static string AppVersion() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

    private static string UiLang()
    {
        // "de-AT" gives "de", which is in Langs and is returned. "ja-JP" gives "ja", which is not,
        // so "en" is returned.
        var n = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Array.IndexOf(Langs, n) >= 0 ? n : "en";
    }
}
