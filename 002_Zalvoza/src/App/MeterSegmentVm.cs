using System.Windows.Media;

namespace Zalvoza.App;

/// <summary>
/// One segment of a segmented maintenance meter bar: its share of the bar,
/// the brush it is drawn with and its tooltip text.
/// </summary>
public sealed record MeterSegmentVm(double Fraction, Brush Brush, string Tip)
{
    /// <summary>0.0–1.0 fraction of the bar this segment occupies.</summary>
    public double Fraction { get; init; } = Fraction;
    /// <summary>
    /// Set from the constructor parameter; init-only, so only a with-expression copy can change it.
    /// </summary>
    public Brush Brush { get; init; } = Brush;
    public string Tip { get; init; } = Tip;
}
