using System.Windows;
using System.Windows.Controls;

namespace Zalvoza.App;

/// <summary>
/// One-pass left→right layout: each child takes a <c>Fraction</c>
/// (0..1, attached property) of the strip width. The running total is
/// rounded once per child, so every child's right edge is the rounded
/// cumulative position and neighbours share their edges without drift.
/// Every child after the first is inset by <see cref="Gap"/>.
/// </summary>
public sealed class MeterStrip : Panel
{
    /// <summary>Share of the strip WIDTH this child takes, 0..1.</summary>
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.RegisterAttached("Fraction", typeof(double), typeof(MeterStrip),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsArrange));

    public static void SetFraction(UIElement e, double v) => e.SetValue(FractionProperty, v);
    public static double GetFraction(UIElement e) => (double)e.GetValue(FractionProperty);

    /// <summary>Pixels left free between adjacent children.</summary>
    public double Gap { get; set; } = 1;

    /// <summary>
    /// Children are measured at zero width because their width comes from Fraction in
    /// ArrangeOverride, so their desired widths are never used.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Width is claimed by Fraction at arrange time: measure children
        // with zero width and the available height.
        foreach (UIElement c in InternalChildren)
            c.Measure(new Size(
                0d,
                availableSize.Height));

        // An unbounded axis reports 0 instead of infinity, which layout does not accept as a
        // desired size.
        double h = double.IsInfinity(availableSize.Height) ? 0d : availableSize.Height;
        double w = double.IsInfinity(availableSize.Width) ? 0d : availableSize.Width;
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The cumulative fraction (capped at 1) is rounded once per child;
        // each child spans from the previous boundary (plus the gap) to its
        // own, clipped to the strip width.
        double fraction = 0;
        double prevRight = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Negative fractions count as 0, so they can't pull later boundaries left.
            double f = Math.Max(0, GetFraction(c));
            // Once the running total reaches 1, every later child gets zero width at the right
            // edge.
            fraction = Math.Min(1, fraction + f);

            // Example: width 101 with fractions 0.5 and 0.5. The first boundary, 50.5, rounds to
            // 50 (Math.Round rounds halves to even). The second child then runs from 51 to 101
            // with width 50.
            double right = Math.Round(finalSize.Width * fraction);   // rounded cumulative boundary

            // The gap is skipped while prevRight is still 0, so leading zero-width children don't
            // push the first visible child right.
            double avail = Math.Max(0, right - prevRight - (prevRight > 0 ? Gap : 0));
            double left = prevRight + (prevRight > 0 ? Gap : 0);

            c.Arrange(new Rect(left, 0,
                Math.Min(avail, Math.Max(0, finalSize.Width - left)),
                finalSize.Height));

            // The next child starts from the rounded boundary, not from this child's clipped
            // width, so rounding never accumulates.
            prevRight = right;
        }
        return finalSize;
    }
}
