/*
 * Reads developer command-line switches into static properties, then prepares the process before
 * any window opens. Each switch is found by exact match with Array.IndexOf, so only its first
 * occurrence counts, and its values are read from the arguments that follow it. A property keeps
 * its default when its switch is absent or has too few arguments after it. After parsing, the UI
 * culture is applied, every window gets the title-bar hook, old downloads are removed, and only
 * then does base startup run.
 */
using System.Windows;

namespace Zalvoza.App;

public partial class App
{
    /// <summary>
    /// Stays null unless "--devshot" is followed by at least one argument. "--devshot-loading" does
    /// not match it, because the search compares whole strings.
    /// </summary>
    internal static string? DevShotPath { get; private set; }

    /// <summary>Interní vývojářský příznak: výchozí doba trvání loading screenu (ms) v screenshot-módu.</summary>
    internal static int DevShotLoadingDelayMs { get; private set; } = 700;
    /// <summary>
    /// Replaced only when an argument after the loading path names a NoirScene member, ignoring
    /// case.
    /// </summary>
    internal static NoirScene DevShotLoadingScene { get; private set; } = NoirScene.Lantern;
    internal static string? DevShotLoadingPath { get; private set; }

    internal static string? DevShotCellPath { get; private set; }
    internal static int DevShotCellCount { get; private set; }
    internal static string DevShotFeedbackType { get; private set; } = "praise";
    internal static string? DevShotFeedbackPath { get; private set; }
    internal static int DevShotFeedbackDelayMs { get; private set; } = 300;
    internal static bool DevCheckMeter { get; private set; }
    internal static bool DevCheckStartup { get; private set; }
    internal static string? DevShotOkno { get; private set; }
    internal static int DevShotOknoDelayMs { get; private set; } = 2500;
    internal static string? DevShotOknoPath { get; private set; }
    internal static string? DevShotMeterPath { get; private set; }
    internal static string? DevFeedback { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        var i = Array.IndexOf(e.Args, "--devshot");
        if (i >= 0 && i + 1 < e.Args.Length) DevShotPath = e.Args[i + 1];
        var l = Array.IndexOf(e.Args, "--devshot-loading");
        if (l >= 0 && l + 1 < e.Args.Length) DevShotLoadingPath = e.Args[l + 1];
        // Looks at up to two arguments after the loading path, in either order. An integer sets
        // the delay and anything else is tried as a scene name. For example, "--devshot-loading
        // a.png 1200 bags" sets the delay to 1200 and the scene to Bags. A value that is neither
        // is ignored.
        for (int k = l + 2; l >= 0 && k < e.Args.Length && k <= l + 3; k++)
        {
            if (int.TryParse(e.Args[k], out var ms)) DevShotLoadingDelayMs = ms;
            else if (Enum.TryParse<NoirScene>(e.Args[k], ignoreCase: true, out var scena)) DevShotLoadingScene = scena;
        }
        var c = Array.IndexOf(e.Args, "--devshot-cell");
        if (c >= 0 && c + 1 < e.Args.Length) DevShotCellPath = e.Args[c + 1];
        // The count is optional and is taken only when it parses as an integer, so a missing or
        // non-numeric count leaves it at 0.
        if (c >= 0 && c + 2 < e.Args.Length && int.TryParse(e.Args[c + 2], out var cc)) DevShotCellCount = cc;
        var f = Array.IndexOf(e.Args, "--devshot-feedback");
        if (f >= 0 && f + 1 < e.Args.Length) DevShotFeedbackPath = e.Args[f + 1];
        // The type text is copied without any check, so any word can replace "praise".
        if (f >= 0 && f + 2 < e.Args.Length) DevShotFeedbackType = e.Args[f + 2];
        if (f >= 0 && f + 3 < e.Args.Length && int.TryParse(e.Args[f + 3], out var fr)) DevShotFeedbackDelayMs = fr;
        DevCheckMeter = Array.IndexOf(e.Args, "--devcheck-meter") >= 0;
        DevCheckStartup = Array.IndexOf(e.Args, "--devcheck-startup") >= 0;
        var ok = Array.IndexOf(e.Args, "--devshot-okno");
        // Name and path are set together, so a switch followed by only one argument sets neither.
        if (ok >= 0 && ok + 2 < e.Args.Length) { DevShotOkno = e.Args[ok + 1]; DevShotOknoPath = e.Args[ok + 2]; }
        if (ok >= 0 && ok + 3 < e.Args.Length && int.TryParse(e.Args[ok + 3], out var okDelay)) DevShotOknoDelayMs = okDelay;
        var df = Array.IndexOf(e.Args, "--devfeedback");
        // The value is optional. If the switch is last, or is directly followed by another "--"
        // switch, the type becomes "praise".
        if (df >= 0) DevFeedback = df + 1 < e.Args.Length && !e.Args[df + 1].StartsWith("--") ? e.Args[df + 1] : "praise";
        var dm = Array.IndexOf(e.Args, "--devshot-meter");
        if (dm >= 0 && dm + 1 < e.Args.Length) DevShotMeterPath = e.Args[dm + 1];
        // Jazyk se MUSÍ nastavit před InitializeComponent v MainWindow — ta
        // su XAML řetězce ihned vrací přes x:Static Strings.*; změněná
        // CurrentUICulture až od dalšího okna by nechala hlavní okno v jazyce OS.
        Core.Resources.Localization.ApplyStartupCulture();
        // Finální UI vrstva zamíchá custom title bar do KAŽDÉHO okna aplikace.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            WindowTheme.ApplyTitleBar((Window)sender)));
        // Po aktualizaci uklidí z temp složky zastaralé stažené soubory.
        Core.Update.UpdateInstaller.CleanupDownloads();
        base.OnStartup(e);
    }
}
