using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Zalvoza.Core.Health;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

/// <summary>One colored piece of the meter's fill bar: a share of the fill, its
/// paint and its hover tip.</summary>
public sealed record MeterSegmentVm(double Fraction, IBrush Brush, string? Tip);

/// <summary>One meter with its immutable brushes. The brushes live here, not in
/// the XAML template, so the view needs no value converters.</summary>
public sealed class MeterVm
{
    /// <summary>Frozen severity and text brushes shared by every meter.</summary>
    private static readonly IBrush Green = Frozen(0x2F, 0xE0, 0x6A);
    private static readonly IBrush Amber = Frozen(0xE0, 0xA5, 0x2F);
    private static readonly IBrush Red = Frozen(0xC8, 0x10, 0x2E);
    private static readonly IBrush Text = Frozen(0xEC, 0xE7, 0xE1);
    private static readonly IBrush Edge = Frozen(0x2A, 0x25, 0x22);

    /// <summary>Thinnest fill the bar shows, so an empty meter is still visible.</summary>
    private const double MarkerSlot = 0.0075;

    public required string Label { get; init; }
    public required IBrush LabelBrush { get; init; }
    public required string Detail { get; init; }
    public required IBrush EdgeBrush { get; init; }

    /// <summary>Absolute path a double-click on this meter opens in the disk map;
    /// null when this meter has nothing to map.</summary>
    public string? MapRoot { get; init; }

    /// <summary>
    /// An empty root counts the same as null: no map, no hand cursor, no click.
    /// </summary>
    private bool HasMap => !string.IsNullOrEmpty(MapRoot);

    /// <summary>The fill split into colored shares. A slice-backed meter is cut by
    /// its slices in bar order, each share painted by where its midpoint sits on
    /// the meter ramp; any other meter is one share in its severity color.</summary>
    public required IReadOnlyList<MeterSegmentVm> Segments { get; init; }

    /// <summary>Hover caption for the row: the mapping hint for a mapped meter,
    /// the slice breakdown for a slice-backed one, absent otherwise.</summary>
    public string? MapTip { get; init; }

    /// <summary>Only a mapped meter invites a click.</summary>
    public bool Clickable => HasMap;

    /// <summary>Hand for an interactive meter, Arrow for a static one.</summary>
    public Cursor CursorShape => new(HasMap ? StandardCursorType.Hand : StandardCursorType.Arrow);

    /// <summary>One <see cref="HealthMeter"/> → one immutable view model.</summary>
    public static MeterVm From(HealthMeter m) => new()
    {
        Label = m.Label,
        LabelBrush = m.Ailing ? Red : Text,
        Detail = m.Detail,
        MapRoot = m.Root,
        EdgeBrush = m.Ailing ? Red : Edge,
        Segments = Cut(m),
        MapTip = !string.IsNullOrEmpty(m.Root)
            ? Strings.GuiMeterOpenMapTip
            : m.Slices.Count > 0 ? Breakdown(m) : null,
    };

    /// <summary>Split the fill into the colored shares. Slices come in
    /// MemoryBreakdown.BarOrder, each share sized by its bytes and colored from
    /// the meter ramp; without slices the bar is one share in its severity color.</summary>
    private static IReadOnlyList<MeterSegmentVm> Cut(HealthMeter m)
    {
        // The meter fraction is clamped to 0..1, so the shares never run past the bar or go
        // negative.
        var total = Math.Clamp(m.Fraction, 0, 1);
        if (m.Slices.Count == 0)
        {
            // No slices: one share, painted by the meter's severity.
            return[new MeterSegmentVm(Math.Max(total, MeterVm.MarkerSlot), BarBrushFor(m), null)];
        }
        // Shares are sized by bytes against the sum of all slices, then scaled to the clamped
        // fill.
        var shareTotal = m.Slices.Sum(s => s.Bytes);
        // Sizes come from division by this sum, so a zero or negative sum falls back to one share
        // instead of dividing by it.
        if (shareTotal <= 0)
        {
            // Slice-backed but the slices hold nothing — fall back to one share.
            return[new MeterSegmentVm(Math.Max(total, MeterVm.MarkerSlot), BarBrushFor(m), null)];
        }
        // Unlike the single-share paths, a slice share gets no minimum width, so a slice of a few
        // bytes can draw as nothing.
        var segs = new List<MeterSegmentVm>(m.Slices.Count);
        var start = 0d;
        foreach (var s in Zalvoza.Core.Health.MemoryBreakdown.BarOrder(m.Slices))
        {
            // Example: slices of 300 and 100 bytes with the fill at 0.8 give shares of 0.6 and
            // 0.2.
            var w = (double)s.Bytes / shareTotal * total;
            // The colour is sampled at the share's midpoint on the whole bar, so a share sitting
            // further right takes a later point of the ramp, wherever its slice ranks.
            segs.Add(new MeterSegmentVm(w, RampaBarva(start + w / 2), SliceTip(s)));
            start += w;
        }
        return segs;
    }

    /// <summary>Hover line for one bar share: "label — size", with a process count
    /// when the slice holds more than one process.</summary>
    private static string SliceTip(MemorySlice s)
    {
        var size = Zalvoza.Core.Health.Checks.DiskUnits.Human(s.Bytes);
        // The remainder slice never shows a process count, and a slice with one process shows none
        // either.
        return !s.IsRest && s.Processes > 1
            ? $"{s.Label} — {size} ({Strings.MemUseSliceProcesses(s.Processes)})"
            : $"{s.Label} — {size}";
    }

    /// <summary>Hover caption of a slice-backed meter: a title, one "label — size"
    /// line per slice, and a closing note.</summary>
    private static string Breakdown(HealthMeter m) =>
        Strings.MemUseBreakdownTitle + "\n\n" +
        string.Join("\n", m.Slices.Select(SliceTip)) + "\n\n" +
        Strings.MemUseBreakdownNote;

    /// <summary>Bar color of a meter without slices: amber for a warning, red for a
    /// critical finding, green otherwise.</summary>
    private static IBrush BarBrushFor(HealthMeter m) => m.Severity switch
    {
        HealthSeverity.Warning => Amber,
        HealthSeverity.Critical => Red,
        _ => Green,
    };

    /// <summary>One spot of the shared meter ramp as a frozen brush.</summary>
    private static IBrush RampaBarva(double t)
    {
        // A new brush is made per share, since the ramp spot differs for each.
        var (r, g, b) = Zalvoza.Core.Health.MeterRamp.Barva(t);
        return Frozen(r, g, b);
    }

    /// <summary>One color as an immutable brush.</summary>
    private static IBrush Frozen(byte r, byte g, byte b) =>
        new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));
}
