/*
 * Starts the desktop app. Main copies launch arguments into two static flag holders, applies the
 * startup culture, then builds the Avalonia app and runs it with a classic desktop lifetime.
 * StartArgs and DevArgs only record values, and their setters are private, so Parse is the only
 * place those values change. The quarantine row model is a small immutable record for the folder
 * view.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Both parsers run before the culture is applied and before the app is built, so every
        // flag is set before Avalonia starts.
        DevArgs.Parse(args);
        StartArgs.Parse(args);
        Localization.ApplyStartupCulture();

        // The int returned by the desktop lifetime becomes the process exit code.
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// The X11 options apply only when platform detection picks X11. Logging goes to trace at
    /// Warning level and above.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions // universal close buttons
            {
                // Force our own minimise/maximise/close
                // instead of the WM's bare X-only decorations (experimental in Avalonia 12.1).
#pragma warning disable AVALONIA_X11_FORCE_CSD
                ForceDrawnDecorations = true
#pragma warning restore AVALONIA_X11_FORCE_CSD
            })
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
}

/// <summary>
/// Startup flags read from the launch args (a first-run open can go clean).
/// </summary>
internal static class StartArgs
{
    public const string OpenCleanArg = "--open-clean";

    /// <summary>
    /// True when the exact, case-sensitive string "--open-clean" appears anywhere in the args.
    /// Stays false until Parse runs.
    /// </summary>
    public static bool OpenClean { get; private set; }

    /// <summary>Reads the launch args. Call from Program.Main.</summary>
    public static void Parse(string[] a) =>
        OpenClean = Array.IndexOf(a, OpenCleanArg) >= 0;
}

/// <summary>
/// Dev/verification flags, read from the launch args.
/// </summary>
internal static class DevArgs
{
    public static string? ShotPath { get; private set; }
    public static string? ShotLoadingPath { get; private set; }
    public static int ShotLoadingDelayMs { get; private set; } = 700;
    public static NoirScene ShotLoadingScene { get; private set; } = NoirScene.Lantern;
    public static string? ShotCellPath { get; private set; }
    public static int ShotCellCount { get; private set; }
    public static string? ShotFeedbackPath { get; private set; }
    public static string ShotFeedbackType { get; private set; } = "praise";
    public static int ShotFeedbackDelayMs { get; private set; } = 300;
    public static string? Feedback { get; private set; }
    public static string? ShotOkno { get; private set; }   // dialog kind shown at launch
    public static string? ShotOknoPath { get; private set; }
    public static int ShotOknoDelayMs { get; private set; } = 2500;
    public static string? MapRoot { get; private set; }
    public static string? QuarRoot { get; private set; }
    public static bool Fonts { get; private set; }
    public static bool CheckMeter { get; private set; }
    public static bool CheckStartup { get; private set; }
    public static string? ShotMeterPath { get; private set; }

    /// <summary>
    /// Only the listed values count, so a run with just --devmap leaves Any false. ShotOknoPath is
    /// set together with ShotOkno, so checking ShotOkno covers it.
    /// </summary>
    public static bool Any => ShotPath is not null || ShotLoadingPath is not null || ShotCellPath is not null
        || ShotFeedbackPath is not null || Feedback is not null || ShotOkno is not null
        || QuarRoot is not null || Fonts || CheckMeter || CheckStartup || ShotMeterPath is not null;

    public static void Parse(string[] a)
    {
        // Each flag is found by its first exact match. Its value comes from the next argument only
        // if one exists, otherwise the default is kept.
        var i = Array.IndexOf(a, "--devshot");
        if (i >= 0 && i + 1 < a.Length) ShotPath = a[i + 1];
        var li = Array.IndexOf(a, "--devshot-loading");
        if (li >= 0 && li + 1 < a.Length) ShotLoadingPath = a[li + 1];
        // Checks at most the two arguments after the loading path. An integer sets the delay, and
        // anything else is tried as a scene name, ignoring case. For example, "--devshot-loading
        // out.png lantern 900" sets the scene and a delay of 900. When the flag is missing, li is
        // -1 and the loop never runs.
        for (var k = li + 2; li >= 0 && k < a.Length && k <= li + 3; k++)
            if (int.TryParse(a[k], out var ms)) ShotLoadingDelayMs = ms;
            else if (Enum.TryParse(a[k], true, out NoirScene s)) ShotLoadingScene = s;
        var ci = Array.IndexOf(a, "--devshot-cell");
        if (ci >= 0 && ci + 1 < a.Length) ShotCellPath = a[ci + 1];
        // The count is read only if the third argument is an integer, otherwise it stays 0.
        if (ci >= 0 && ci + 2 < a.Length && int.TryParse(a[ci + 2], out var cn)) ShotCellCount = cn;
        var fi = Array.IndexOf(a, "--devshot-feedback");
        if (fi >= 0 && fi + 1 < a.Length) ShotFeedbackPath = a[fi + 1];
        // The type is taken as written, even if it is another flag.
        if (fi >= 0 && fi + 2 < a.Length) ShotFeedbackType = a[fi + 2];
        if (fi >= 0 && fi + 3 < a.Length && int.TryParse(a[fi + 3], out var fms)) ShotFeedbackDelayMs = fms;
        var fb = Array.IndexOf(a, "--devfeedback");
        // "--devfeedback --devfonts" gives "praise", because a following "--" argument is never
        // taken as the value.
        if (fb >= 0) Feedback = fb + 1 < a.Length && !a[fb + 1].StartsWith("--") ? a[fb + 1] : "praise";
        var oi = Array.IndexOf(a, "--devshot-okno");
        // Needs both a kind and a path. With only one argument after the flag, neither is set.
        if (oi >= 0 && oi + 2 < a.Length) { ShotOkno = a[oi + 1]; ShotOknoPath = a[oi + 2]; }
        if (oi >= 0 && oi + 3 < a.Length && int.TryParse(a[oi + 3], out var oms)) ShotOknoDelayMs = oms;
        var mi = Array.IndexOf(a, "--devmap");
        if (mi >= 0 && mi + 1 < a.Length) MapRoot = a[mi + 1];
        var qi = Array.IndexOf(a, "--devquar");
        if (qi >= 0 && qi + 1 < a.Length) QuarRoot = a[qi + 1];
        Fonts = Array.IndexOf(a, "--devfonts") >= 0;
        CheckMeter = Array.IndexOf(a, "--devcheck-meter") >= 0;
        CheckStartup = Array.IndexOf(a, "--devcheck-startup") >= 0;
        var mt = Array.IndexOf(a, "--devshot-meter");
        if (mt >= 0 && mt + 1 < a.Length) ShotMeterPath = a[mt + 1];
    }
}

// One Quarantine row, named for the folder view.
public sealed class QuarantineRowVm
{
    /// <summary>
    /// All three are required init-only, so every row must set them in its object initializer.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; } // "Nahrátý soubor nejde načíst" / "Nenačitatelný záznam"
    public required string Detail { get; init; } // why it was set aside
}
