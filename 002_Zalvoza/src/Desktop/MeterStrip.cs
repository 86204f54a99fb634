/*
 * MeterStrip is a panel that places its children in a single row, each one as wide as its attached
 * Fraction of the panel width. Fractions add up from the left and are capped at 1, and each
 * child's right edge is rounded to a whole pixel, with Gap pixels left between neighbours.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zalvoza.Desktop;

public sealed class MeterStrip : Panel
{
    public double Gap { get; set; } = 1;

    public static readonly AttachedProperty<double> FractionProperty =
        AvaloniaProperty.RegisterAttached<MeterStrip, Control, double>(
            "Fraction", 0, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Changing Fraction on a child triggers a new arrange pass of its MeterStrip parent.
    /// </summary>
    static MeterStrip() => AffectsParentArrange<MeterStrip>(FractionProperty);

    public static void SetFraction(Control e, double v) => e.SetValue(FractionProperty, v);
    public static double GetFraction(Control e) => e.GetValue(FractionProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured at zero width because their widths are only decided in
        // ArrangeOverride. An infinite available size yields zero for that dimension.
        foreach (var child in Children)
            child.Measure(new Size(0, availableSize.Height));
        var height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
        return new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double cumulative = 0, pxSoFar = 0;
        foreach (var child in Children)
        {
            // Negative fractions count as zero.
            var f = Math.Max(0, GetFraction(child));
            cumulative = Math.Min(1, cumulative + f);
            // Rounding the cumulative end rather than each width keeps rounding errors from adding
            // up. Example with width 100 and fractions 0.3, 0.3, 0.5: ends are 30, 60 and 100,
            // since the third is capped at 1. The children land at x=0 w=30, x=31 w=29, and x=61
            // w=39.
            var pxEnd = Math.Round(finalSize.Width * cumulative);
            var w = Math.Max(0, pxEnd - pxSoFar - (pxSoFar > 0 ? Gap : 0));
            var x = pxSoFar + (pxSoFar > 0 ? Gap : 0);
            // The width is clipped so no child extends past the panel's right edge.
            child.Arrange(new Rect(x, 0, Math.Min(w, Math.Max(0, finalSize.Width - x)), finalSize.Height));
            pxSoFar = pxEnd;
        }
        return finalSize;
    }
}
