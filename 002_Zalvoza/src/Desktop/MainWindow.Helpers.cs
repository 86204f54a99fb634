/*
 * Partial window code that copies card text to the clipboard, formats byte counts, restarts the
 * process elevated, and runs a one-shot test mode. In test mode, each entry point renders the
 * window or dumps its state and then calls Shutdown from a finally block, so the application exits
 * even when a step throws or returns early. The two screenshot methods share DevRender. The state
 * dumps share DevVystup, VykreslenePozadi and Hex.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Zalvoza.Core;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

/// <summary>Hlavní okno: skóre, souhrn a karty.</summary>
public partial class MainWindow : Window
{
    /// <summary>Kopíruje Viktorův text z karty do schránky.</summary>
    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        // Only a Button whose DataContext is a HealthCardVm is handled; other senders and empty
        // copy text are ignored without feedback.
        if (sender is not Button btn || btn.DataContext is not HealthCardVm hvm) return;
        if (string.IsNullOrEmpty(hvm.Source.CopyText)) return;
        // The label is captured before the button content changes, so the timer below can put it
        // back.
        var puvodni = hvm.CopyLabel;
        try
        {
            // A missing clipboard is turned into an exception so it lands in the same
            // failure-label path as a clipboard that does not answer.
            if (Clipboard is null) throw new InvalidOperationException();
            await Clipboard.SetTextAsync(hvm.Source.CopyText);
            btn.Content = Strings.GuiCopied;
        }
        catch (Exception)   // schránka nemusí zrovna odpovědět
        {
            btn.Content = Strings.GuiCopyFailed;
        }
        // This runs after both success and failure, restoring the saved label after two seconds.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => btn.Content = puvodni, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example, 1536
    /// becomes "1.5 KB" and 5 becomes "5.0 B". Negative input stays in B, and the decimal separator
    /// follows the current culture.
    /// </summary>
    public static string HumanSize(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.0} {u[i]}";
    }

    /// <summary>Spustí Viktora jako správce. Vrací false, když to nejde.</summary>
    internal static bool RestartAsAdmin(string? args = null)
    {
        // With UseShellExecute, the "runas" verb asks Windows for elevation. If the user declines,
        // Process.Start throws, the catch returns false, and this instance keeps running.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args ?? "")
            { UseShellExecute = true, Verb = "runas" });
            // Shutdown is reached only after the elevated process has started, so a failed launch
            // never closes the current window.
            Shutdown();
            return true;
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------
    // Testovací režim: záběry okna a výpisy jeho stavu, potom konec.
    // ---------------------------------------------------------------------

    /// <summary>Uloží celé okno do souboru PNG a ukončí se.</summary>
    private static void DevShotWindow(Window w, string path)
    {
        try
        {
            using var bitmap = DevRender(w, out _);
            bitmap.Save(path, new PngBitmapEncoderOptions());
        }
        finally { Shutdown(); }
    }

    /// <summary>
    /// Vykreslí uzel do bitmapy — celý vizuální strom od jeho kořene.
    /// </summary>
    private static RenderTargetBitmap DevRender(Window w, out Visual root)
    {
        // Climbs to the topmost visual so the render covers the whole tree. Its size is truncated
        // to whole pixels at 96 DPI.
        root = w;
        while (root.GetVisualParent() is { } p) root = p;
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)root.Bounds.Width, (int)root.Bounds.Height), new Vector(96, 96));
        bitmap.Render(root);
        return bitmap;
    }

    /// <summary>
    /// Vyfotí teploměr samotný — připnutou kartu tlaku na paměť.
    /// </summary>
    private void DevShotMeter(string path)
    {
        try
        {
            // Finds the pinned card's presenter by the card's Id rather than by position.
            var meter = PinnedCards.GetVisualDescendants()
                .OfType<ContentPresenter>()
                .FirstOrDefault(c => c.DataContext is HealthCardVm v && v.Source?.Id == "memory-pressure");
            // If the card is missing or not yet laid out, no file is written, but the finally
            // block still shuts down.
            if (meter is null || meter.Bounds.Width < 1) return;
            using var whole = DevRender(this, out var root);
            if (meter.TranslatePoint(new Point(0, 0), root) is not { } at) return;
            // The card's rectangle, translated into root coordinates, is cut out of the full
            // render and drawn at the origin of a bitmap of the card's size.
            var crop = new Rect(at, meter.Bounds.Size);
            using var sized = new RenderTargetBitmap(
                new PixelSize((int)crop.Width, (int)crop.Height), new Vector(96, 96));
            using (var ctx = sized.CreateDrawingContext())
                ctx.DrawImage(whole, crop, new Rect(crop.Size));
            sized.Save(path, new PngBitmapEncoderOptions());
        }
        finally { Shutdown(); }
    }

    /// <summary>Zapíše do diagnostického souboru okna, co se z jeho stavu nedá vyfotit.</summary>
    private void DevCheckMeters()
    {
        try
        {
            using var f = DevVystup();
            foreach (var meter in this.GetVisualDescendants().OfType<MeterStrip>())
            {
                // Strips with at most one child are skipped.
                if (meter.Children.Count <= 1) continue;
                f.WriteLine($"teploměr: {meter.Children.Count} dílů, šířka {meter.Bounds.Width:F0} px");
                // Children are listed by X position, so the output reads left to right whatever
                // their child order is.
                foreach (var seg in meter.Children.OrderBy(c => c.Bounds.X))
                {
                    var tip = (seg.DataContext as MeterSegmentVm)?.Tip ?? "?";
                    f.WriteLine($"   x={seg.Bounds.X,6:F1}  š={seg.Bounds.Width,6:F1}  {VykreslenePozadi(seg)}  {tip}");
                }
            }
            // připnuté karty a karty ve skupinách — z VM
            f.WriteLine();
            f.WriteLine("vlevo napevno:");
            // A null ItemsSource is treated as empty, and items that are not HealthCardVm are
            // skipped.
            foreach (var v in (PinnedCards.ItemsSource ?? Array.Empty<object>()).OfType<HealthCardVm>())
                f.WriteLine($"   {v.Source.Id}  ({v.Title})");
            f.WriteLine("vpravo ve skupinách:");
            foreach (var v in (Cards.ItemsSource ?? Array.Empty<object>()).OfType<HealthCardVm>())
                f.WriteLine($"   [{v.GroupName}] {v.Source.Id}");

            // tlačítka okna — vykreslené pozadí, popředí, poloha na kartě
            f.WriteLine();
            f.WriteLine("tlačítka (vykreslené pozadí):");
            foreach (var btn in this.GetVisualDescendants().OfType<Button>())
            {
                // The label prefers the automation name and falls back to string content. Buttons
                // with neither are left out. DevCheckButtons uses the opposite order.
                var popis = AutomationProperties.GetName(btn) ?? "";
                if (string.IsNullOrWhiteSpace(popis)) popis = (btn.Content as string) ?? "";
                if (string.IsNullOrWhiteSpace(popis)) continue;
                var osa = "";
                if (btn.IsEffectivelyVisible)
                {
                    // The nearest ContentPresenter ancestor is treated as the card, and y is the
                    // button's offset within it.
                    var karta = btn.GetVisualAncestors().OfType<ContentPresenter>().FirstOrDefault();
                    if (karta?.Bounds.Height > 0
                        && btn.TranslatePoint(new Point(0, 0), karta) is { } at)
                        osa = $"  y={at.Y:F0} z {karta.Bounds.Height:F0} px karty";
                }
                var skryte = btn.IsEffectivelyVisible ? "" : "  (skryté)";
                f.WriteLine($"   {VykreslenePozadi(btn)} na {Hex(btn.Foreground)}  "
                    + $"[styl {Hex(btn.Background)}]  {popis}{osa}{skryte}");
            }
            // Quarantine note: hidden in empty state
            f.WriteLine();
            f.WriteLine("stav Díry u tlačítka: " + (QuarantineNote.IsVisible
                ? $"vidět — „{QuarantineNote.Text}“"
                : "skrytý (Díra je prázdná)"));
        }
        finally { Shutdown(); }
    }

    /// <summary>Vypíše barvy tlačítek jiného okna.</summary>
    private static void DevCheckButtons(Window okno)
    {
        try
        {
            using var f = DevVystup();
            f.WriteLine($"okno „{okno.Title}“ — tlačítka:");
            foreach (var btn in okno.GetVisualDescendants().OfType<Button>())
            {
                var popis = (btn.Content as string) ?? AutomationProperties.GetName(btn) ?? "";
                if (string.IsNullOrWhiteSpace(popis)) continue;
                f.WriteLine($"   {VykreslenePozadi(btn)}  {popis}");
            }
        }
        finally { Shutdown(); }
    }

    /// <summary>
    /// Writes to standard output in UTF-8 without a byte order mark. AutoFlush pushes each line out
    /// before the shutdown that follows.
    /// </summary>
    private static StreamWriter DevVystup() => new(
        System.Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };

    /// <summary>
    /// Barva, která se pod ovládacím prvkem skutečně kreslí — i po aplikaci
    /// šablony: první pozadí, které nese některý Border nebo ContentPresenter uvnitř.
    /// </summary>
    private static string VykreslenePozadi(Control c) => Hex(c.GetVisualDescendants()
        .Select(v => (v as Border)?.Background ?? (v as ContentPresenter)?.Background)
        .FirstOrDefault(b => b is not null));

    /// <summary>
    /// Alpha is included only when the color is not fully opaque. For example, A=128, R=255, G=0,
    /// B=0 gives "#80FF0000", while the opaque version gives "#FF0000". A null or non-solid brush
    /// gives a dash.
    /// </summary>
    private static string Hex(IBrush? b) => b is ISolidColorBrush sb
        ? $"#{(sb.Color.A < 255 ? $"{sb.Color.A:X2}" : "")}{sb.Color.R:X2}{sb.Color.G:X2}{sb.Color.B:X2}"
        : "—";

    /// <summary>
    /// Skončí stejně jako křížek — přes životní cyklus aplikace.
    /// </summary>
    private static void Shutdown()
    {
        // Under any other lifetime type this does nothing, so the process is not ended.
        if (Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
