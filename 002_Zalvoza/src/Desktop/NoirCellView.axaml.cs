/*
 * Shows a cell whose content depends on Count: at zero or below, an empty scene plays a looping
 * ambient animation, and above zero chalk tally marks are drawn instead. Setting Count updates
 * visibility and tallies, then starts or stops the animation through ApplyAmbient. The animation
 * runs only while the control is in the visual tree, driven by a 50 ms timer that reads a shared
 * stopwatch.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

public partial class NoirCellView : UserControl
{
    private readonly Stopwatch _clock = new();
    private readonly RotateTransform _bulbSwing = new();
    private readonly DispatcherTimer _frame;
    private bool _attached;
    /// <summary>
    /// Starts at -1 so the constructor's Count = 0 counts as a change and UpdateState runs once.
    /// </summary>
    private int _count = -1;

    public NoirCellView()
    {
        InitializeComponent();
        Bulb.RenderTransform = _bulbSwing;
        _frame = new DispatcherTimer(TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Render, (_, _) => Frame());
        AttachedToVisualTree += (_, _) => { _attached = true; ApplyAmbient(); };
        DetachedFromVisualTree += (_, _) => { _attached = false; StopAmbient(); };
        Count = 0;
    }

    public int Count
    {
        get => _count;
        set
        {
            if (_count == value) return;
            _count = value;
            UpdateState();
        }
    }

    private void UpdateState()
    {
        bool empty = _count <= 0;
        EmptyGroup.IsVisible = empty;
        BarsGroup.IsVisible = !empty;
        Cell1.IsVisible = _count >= 1;
        Cell2.IsVisible = _count >= 10;
        BuildTally(_count);
        ApplyAmbient();
    }

    private void ApplyAmbient()
    {
        // Before attachment nothing starts; the attach handler calls this again.
        if (!_attached) return;
        if (_count <= 0)
        {
            // Restarting the clock begins each empty period at -9 degrees. The direct Frame call
            // sets that state before the first tick.
            _clock.Restart();
            Frame();
            _frame.Start();
        }
        else StopAmbient();
    }

    private void StopAmbient()
    {
        _frame.Stop();
        _clock.Stop();
        _bulbSwing.Angle = 0;
        Volno.Opacity = 1;
    }

    private void Frame()
    {
        double t = _clock.Elapsed.TotalSeconds;
        double swing = t % 6.8;
        double p = swing < 3.4 ? swing / 3.4 : (6.8 - swing) / 3.4;
        // A 6.8 s triangle wave is eased with a cosine into an angle between -9 and +9 degrees; at
        // t = 1.7, p = 0.5, so the angle is 0.
        _bulbSwing.Angle = -9 + 18 * (0.5 * (1 - Math.Cos(Math.PI * p)));

        double blink = t % 3.1;
        // Two short dips to 0.25 opacity in each 3.1 s cycle make a flicker.
        Volno.Opacity = blink >= 2.23 && blink < 2.29 || blink >= 2.35 && blink < 2.42
            ? 0.25 : 1;
    }

    private void BuildTally(int count)
    {
        TallyCanvas.Children.Clear();
        if (count <= 0) return;
        TallyCanvas.Opacity = 0.55;
        var chalk = new ImmutableSolidColorBrush(Color.FromRgb(236, 231, 225));
        // At most 20 marks, in groups of five: four strokes 11 apart, with a diagonal for the
        // fifth.
        int rem = Math.Min(count, 20);
        double x0 = 90, y0 = 70, y1 = 98;
        for (int start = 0; start < rem; start += 5)
        {
            int n = Math.Min(5, rem - start);
            for (int k = 0; k < Math.Min(4, n); k++)
                AddLine(chalk, x0 + k * 11, y0, x0 + k * 11, y1);
            if (n == 5)
                AddLine(chalk, x0 - 3, y1, x0 + 33 + 3, y0);
            x0 += 64;
            // Groups sit at x 90, 154 and 218; the next would be 282, past 250, so it wraps to a
            // row 40 lower.
            if (x0 > 90 + 160) { x0 = 90; y0 += 40; y1 += 40; }
        }
    }

    private void AddLine(IBrush brush, double x1, double y1, double x2, double y2)
    {
        TallyCanvas.Children.Add(new Line
        {
            StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2),
            Stroke = brush, StrokeThickness = 2.6, StrokeLineCap = PenLineCap.Round
        });
    }
}
