/*
 * Sets up the desktop application: loads the XAML resources, swaps in a bundled font when not on
 * Windows, and adds one key handler to every ScrollViewer. When the framework is ready, it clears
 * old update downloads. It then either prints a font-resolution report and shuts down, or opens
 * the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Zalvoza.Core.Update;
using System;
using System.IO;
using System.Text;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Must follow the XAML load, otherwise the loaded resources would overwrite this font.
        // Selawik is taken only when its files ship in Assets/Fonts; without them the XAML list stays.
        if (!OperatingSystem.IsWindows() && AssetLoader.GetAssets(new Uri("avares://Zalvoza/Assets/Fonts"), null).Any())
            Resources["NoirFont"] = new FontFamily("avares://Zalvoza/Assets/Fonts#Selawik");
        // The handler is registered on the ScrollViewer class, so every scroll viewer gets it.
        // With handledEventsToo false, keys a child has already handled are not taken over.
        InputElement.KeyDownEvent.AddClassHandler<ScrollViewer>(ScrollKeys, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private static void ScrollKeys(ScrollViewer sv, KeyEventArgs e)
    {
        // When the content fits, the key stays unhandled and keeps routing to parent elements.
        if (sv.Extent.Height <= sv.Viewport.Height) return;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        switch (e.Key)
        {
            case Key.Up: sv.LineUp(); break;
            case Key.Down: sv.LineDown(); break;
            case Key.Home when ctrl: sv.ScrollToHome(); break;
            case Key.End when ctrl: sv.ScrollToEnd(); break;
            // Other keys, and Home or End without Ctrl, return here before being marked handled.
            default: return;
        }
        e.Handled = true;
    }
    

    public override void OnFrameworkInitializationCompleted()
    {
        UpdateInstaller.CleanupDownloads();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (DevArgs.Fonts)
            {
                PrintFonts();
                // Posted to the dispatcher, so shutdown runs after this method returns.
                Dispatcher.UIThread.Post(() => desktop.Shutdown());
                return;
            }
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void PrintFonts()
    {
        // UTF-8 without a byte-order mark keeps stray marker bytes out of the output, and
        // AutoFlush writes each line at once.
        using var o = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        const string key = "NoirFont";
        var fam = Res<FontFamily>(key) ?? FontFamily.Default;

        o.WriteLine($"{key} = {fam}");
        foreach (var w in new[] { FontWeight.Normal, FontWeight.SemiBold, FontWeight.Bold, FontWeight.ExtraBold })
        foreach (var s in new[] { FontStyle.Normal, FontStyle.Italic })
        {
            // Across four weights and two styles, eight lines report the face actually resolved,
            // including any synthetic simulation.
            var desc = FontManager.Current.TryGetGlyphTypeface(new Typeface(fam, s, w), out var face)
                ? $"{face.FamilyName} / {face.TypographicFamilyName} · {face.Weight} ({(int)face.Weight}) · {face.Style} · simulace {face.FontSimulations}"
                : "NENALEZENO";
            o.WriteLine($"   {w,-10} {s,-7} → {desc}");
        }
    }
    
    public static Size MaxClientSize(Window w, Screen screen)
    {
        // ToSize divides physical pixels by the scaling, so 2560 px at 1.25 gives 2048 units.
        var desktopSize = screen.WorkingArea.Size.ToSize(screen.Scaling);
        // A null FrameSize gives zero chrome, and Math.Max keeps a negative difference from
        // enlarging the result.
        var chrome = w.FrameSize is { } frame ? frame - w.ClientSize : new Size();
        return new(desktopSize.Width - Math.Max(0, chrome.Width),
                   desktopSize.Height - Math.Max(0, chrome.Height));
    }
    
    /// <summary>
    /// Returns null when there is no application, the key is missing for the current theme variant,
    /// or the value is of another type.
    /// </summary>
    public static T? Res<T>(string key) where T : class =>
        Current is { } a && a.TryGetResource(key, a.ActualThemeVariant, out var v) ? v as T : null;
}
