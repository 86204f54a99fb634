using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Zalvoza.Core.Resources;

namespace Zalvoza.App;

/// <summary>The loading stage, in four skins: the original lantern scene, a "chalk" one, a bag-drop
/// one, and a lens board that plants a flag per reported step. Each shows a witty line that is
/// swapped every few seconds.</summary>
public partial class NoirLoadingView : UserControl
{
    /// <summary>
    /// One generator serves the tile shuffle, the pennant colour and the quip picks for every
    /// instance.
    /// </summary>
    private static readonly Random Rng = new();
    /// <summary>
    /// Tile centres: column 0 spans x 34..130, so its centre is 82. Rows share the 66 pitch used by
    /// the tiles, so each flag lands on its tile.
    /// </summary>
    private static readonly (double X, double Y)[] LensCenters = BuildLensCenters();

    private readonly DispatcherTimer _quips = new();
    /// <summary>
    /// The idle tick is shorter than the 0.9 s magnifier trip, so the target runs ahead and the
    /// move chain sets the real pace.
    /// </summary>
    private readonly DispatcherTimer _lensFallback = new() { Interval = TimeSpan.FromMilliseconds(750) };
    private bool _running;
    private NoirScene _scene;
    /// <summary>
    /// -1 matches no quip index, so the first pick is never rejected.
    /// </summary>
    private int _last = -1;
    private UIElement? _activeSceneBox;
    private TextBlock? _quip;
    private int _quipFadeMs = 280;
    private int[] _lensOrder = [];
    private int _lensPlanted;
    private int _lensTarget;
    private bool _lensMoving;
    private bool _lensExternal;

    public NoirLoadingView()
    {
        InitializeComponent();
        BuildLensTiles();
        _quips.Tick += (_, _) => SwapQuip();
        _lensFallback.Tick += (_, _) => LensFallbackTick();
        Unloaded += (_, _) => Finish(); // never leave the storyboards running on a leaked view
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Lay the eighteen tiles of the lens board, each a folder-tab outline.</summary>
    private void BuildLensTiles()
    {
        var fill = new SolidColorBrush(Color.FromRgb(30, 26, 24));
        var edge = new SolidColorBrush(Color.FromRgb(42, 37, 34));
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 6; col++)
            {
                // Each tile is 96 wide (8+22+8+50+8) and 54 tall including the tab. The path
                // starts at y+8 because the tab rises 8 above it.
                var x = 34 + col * 112;
                var y = 30 + row * 66;
                var data = string.Format(CultureInfo.InvariantCulture,
                    "M{0} {1} q0 -8 8 -8 h22 l8 8 h50 q8 0 8 8 v30 q0 8 -8 8 h-80 q-8 0 -8 -8 Z", x, y + 8);
                LensTiles.Children.Add(new Path
                {
                    Data = Geometry.Parse(data),
                    Fill = fill,
                    Stroke = edge,
                    StrokeThickness = 1,
                });
            }
        }
    }

    public void Begin()
        => Begin(NoirScene.Lantern);

    public void Begin(NoirScene scene)
    {
        // A second Begin is ignored, even with another scene. Call Finish first to switch.
        if (_running)
            return;
        _running = true;
        _scene = scene;
        Visibility = Visibility.Visible;

        (_activeSceneBox, _quip) = scene switch
        {
            NoirScene.Chalk => (ChalkScene, QuipChalk),
            NoirScene.Bags => (BagsScene, QuipBags),
            NoirScene.Lens => (LensScene, QuipLens),
            _ => (LanternScene, QuipLantern),
        };
        LanternScene.Visibility = scene == NoirScene.Lantern ? Visibility.Visible : Visibility.Collapsed;
        ChalkScene.Visibility = scene == NoirScene.Chalk ? Visibility.Visible : Visibility.Collapsed;
        BagsScene.Visibility = scene == NoirScene.Bags ? Visibility.Visible : Visibility.Collapsed;
        LensScene.Visibility = scene == NoirScene.Lens ? Visibility.Visible : Visibility.Collapsed;
        LensAnim.Visibility = Visibility.Visible; // Finish() tucks this away for the folder welcome; restore it per run

        // Quip pacing per scene.
        (_quips.Interval, _quipFadeMs) = scene switch
        {
            NoirScene.Chalk or NoirScene.Bags => (TimeSpan.FromSeconds(5), 700),
            NoirScene.Lens => (TimeSpan.FromSeconds(15), 3300),
            _ => (TimeSpan.FromSeconds(2.9), 280),
        };
        // Drop any half-done fade from SwapQuip. A held animation would override the opacity set
        // below.
        _quip!.BeginAnimation(OpacityProperty, null);
        _quip!.Opacity = 1;
        _quip!.Text = NextQuip();

        foreach (var name in SceneStoryboards(scene))
            ((Storyboard)Resources[name]).Begin(this, true);
        if (scene == NoirScene.Chalk)
            StartChalkDraw();
        if (scene == NoirScene.Lens)
            StartLens();
        _quips.Start();
    }

    /// <summary>Welcome-folder backdrop: the lens board alone, with its animated layer tucked away.</summary>
    public void ShowFolderBackdrop()
    {
        // Stops any running scene first. This leaves _running false, so a later Begin starts
        // normally.
        Finish();
        Visibility = Visibility.Visible;
        LanternScene.Visibility = Visibility.Collapsed;
        ChalkScene.Visibility = Visibility.Collapsed;
        BagsScene.Visibility = Visibility.Collapsed;
        LensScene.Visibility = Visibility.Visible;
        LensAnim.Visibility = Visibility.Collapsed;
    }

    public void Finish()
    {
        // Always collapses, even when idle, so Unloaded and ShowFolderBackdrop can call this
        // freely.
        if (!_running)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        _running = false;
        _quips.Stop();
        foreach (var name in SceneStoryboards(_scene))
            ((Storyboard)Resources[name]).Stop(this);
        if (_scene == NoirScene.Chalk)
            StopChalkDraw();
        if (_scene == NoirScene.Lens)
            StopLens();
        Visibility = Visibility.Collapsed;
    }

    private static string[] SceneStoryboards(NoirScene scene) => scene switch
    {
        NoirScene.Chalk => ["ChalkSb", "BroomSweepSb"],
        NoirScene.Bags => ["FallSb1", "FallSb2", "FallSb3", "BagSb"],
        NoirScene.Lens => [],
        _ => ["GlowSb", "SmokeSb1", "SmokeSb2", "SmokeSb3"],
    };

    // ---- chalk drawing: the scan scene's strokes write themselves (dash-offset animation) ----

    private void StartChalkDraw()
    {
        SetupDraw(ChalkBody, start: 0.5, end: 3.2);     // Zalvoza draws in 0.5-3.2s of the 10s loop…
        SetupDraw(ChalkFolder, start: 3.4, end: 4.2);   // …then the folder prop
    }

    /// <summary>Hide a stroke by giving it a dash as long as itself, phase-shift the gap in, and
    /// leave it legible for the rest of the loop.</summary>
    private static void SetupDraw(Path path, double start, double end)
    {
        // Dashes are measured in stroke widths. For example, a path 300 long drawn 2 wide gives
        // 150-unit dashes.
        var len = GeometryLength(path.Data) / path.StrokeThickness; // dash units = length / width
        path.StrokeDashArray = [len, len];
        var anim = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(10),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // An offset equal to the dash length shows only the gap. At 0 the whole stroke shows.
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(len, KeyTime.FromTimeSpan(TimeSpan.Zero))); // hidden — matches the markup
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(len, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(start))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(end))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(10))));
        // Capped at 30 fps; the slow draw needs no more.
        Timeline.SetDesiredFrameRate(anim, 30);
        path.BeginAnimation(Shape.StrokeDashOffsetProperty, anim);
    }

    private void StopChalkDraw()
    {
        ChalkBody.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
        ChalkFolder.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
    }

    /// <summary>Polyline length of a geometry's flattened path (curves approximated closely enough
    /// for one-loop-per-10s drawing: the dash stops at the advertised time regardless).</summary>
    private static double GeometryLength(Geometry geo)
    {
        // After flattening, only line and polyline segments are counted. Other segment types add
        // nothing.
        var pg = geo.GetFlattenedPathGeometry();
        var total = 0.0;
        foreach (var fig in pg.Figures)
        {
            var p = fig.StartPoint;
            foreach (PathSegment seg in fig.Segments)
            {
                if (seg is PolyLineSegment poly)
                {
                    foreach (var q in poly.Points)
                    {
                        total += (q - p).Length;
                        p = q;
                    }
                }
                else if (seg is LineSegment line)
                {
                    total += (line.Point - p).Length;
                    p = line.Point;
                }
            }
            // A closed figure's stroke also runs back to its start.
            if (fig.IsClosed)
                total += (fig.StartPoint - p).Length;
        }
        return total;
    }

    // ---- plant-the-flag progress scene ------------------------------------------------------
    //
    // Eighteen tiles in a 6×3 grid. Each step the install loader reports takes one tile, planting
    // a little pole-and-pennant that rises in when the magnifier lands. Until real progress
    // arrives, an idle pace plants one tile at a time and starts the board over once it is full.

    private static (double X, double Y)[] BuildLensCenters()
    {
        var centers = new List<(double X, double Y)>(18);
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 6; col++)
                centers.Add((82 + col * 112, 60 + row * 66));
        }
        return centers.ToArray();
    }

    private void StartLens()
    {
        // A fresh random tile order for each run.
        _lensOrder = Enumerable.Range(0, LensCenters.Length).OrderBy(_ => Rng.Next()).ToArray();
        _lensPlanted = 0;
        _lensTarget = 0;
        _lensMoving = false;
        _lensExternal = false;
        LensFlags.Children.Clear();
        // Clear held animations first, or the local X and Y values below would not take effect.
        LensT.BeginAnimation(TranslateTransform.XProperty, null);
        LensT.BeginAnimation(TranslateTransform.YProperty, null);
        LensT.X = 360;
        LensT.Y = 126;
        _lensFallback.Start();
    }

    private void StopLens()
    {
        _lensFallback.Stop();
        LensT.BeginAnimation(TranslateTransform.XProperty, null);
        LensT.BeginAnimation(TranslateTransform.YProperty, null);
        LensFlags.Children.Clear();
    }

    /// <summary>Called by the host as install steps complete (values 0..1); each planted flag takes
    /// one tile. The idle timer steps aside once real progress is arriving.</summary>
    public void ReportProgress(double fraction)
    {
        if (!_running || _scene != NoirScene.Lens)
            return;
        // Once set, this stays set until the next StartLens, so the idle timer never resumes this
        // run.
        _lensExternal = true;
        _lensFallback.Stop();
        // 0.5 gives 9 tiles. 0.25 gives 4 (4.5 rounds to even). Values outside 0..1 clamp to
        // 0..18. A lower value never removes planted flags.
        _lensTarget = Math.Clamp((int)Math.Round(fraction * LensCenters.Length), 0, LensCenters.Length);
        AdvanceLens();
    }

    private void LensFallbackTick()
    {
        if (_lensExternal) // real progress arrived mid-run — the loader owns the pace now
        {
            _lensFallback.Stop();
            return;
        }
        // Reset only between moves; a trip in flight would otherwise count its flag against the
        // cleared board.
        if (_lensPlanted >= LensCenters.Length && !_lensMoving)
        {
            LensFlags.Children.Clear(); // the board is full — start it over
            _lensPlanted = 0;
            _lensTarget = 0;
        }
        // Raised even mid-move. The Completed chain in AdvanceLens drains the backlog one tile at
        // a time.
        _lensTarget = Math.Min(LensCenters.Length, _lensTarget + 1);
        AdvanceLens();
    }

    /// <summary>Move the magnifier to the next unplanted tile in the shuffled order (one at a time),
    /// easing in, and draw a flag there on arrival.</summary>
    private void AdvanceLens()
    {
        // One trip at a time. Keeping _lensPlanted below 18 also keeps the _lensOrder index in
        // range.
        if (_lensMoving || _lensPlanted >= _lensTarget || _lensPlanted >= LensCenters.Length)
            return;
        _lensMoving = true;
        var (tx, ty) = LensCenters[_lensOrder[_lensPlanted]];
        var dur = TimeSpan.FromSeconds(0.9);
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var travelX = new DoubleAnimation(tx, dur) { EasingFunction = ease };
        var travelY = new DoubleAnimation(ty, dur) { EasingFunction = ease };
        Timeline.SetDesiredFrameRate(travelX, 30);
        // Both axes share one duration and ease, so Y finishing marks arrival. The handler is
        // attached before the animation starts.
        travelY.Completed += (_, _) =>
        {
            PlantFlag(tx, ty);
            _lensPlanted++;
            _lensMoving = false;
            // Go on at once if the target is still ahead.
            AdvanceLens();
        };
        LensT.BeginAnimation(TranslateTransform.XProperty, travelX);
        LensT.BeginAnimation(TranslateTransform.YProperty, travelY);
    }

    /// <summary>A tiny flag: a pole standing on the tile with a red or gold pennant that rises in
    /// (scales up from the pole).</summary>
    private void PlantFlag(double x, double y)
    {
        // Scaling about the origin, the pole's foot, makes the flag grow upward from the tile.
        var fly = new ScaleTransform(1, 0); // 0 → full height at animation start
        var flag = new Canvas { RenderTransform = fly };
        flag.Children.Add(new Line
        {
            X1 = 0, Y1 = 0, X2 = 0, Y2 = -26,
            Stroke = new SolidColorBrush(Color.FromRgb(138, 130, 123)),
            StrokeThickness = 2.5,
        });
        flag.Children.Add(new Path
        {
            Data = Geometry.Parse("M0 -26 L22 -19 L0 -12 Z"),
            Fill = new SolidColorBrush(Rng.Next(4) == 0 ? Color.FromRgb(200, 16, 46) : Color.FromRgb(224, 165, 47)),
        });
        // The offset sits on an outer canvas so the inner scale stays anchored at the pole's foot.
        var planted = new Canvas { RenderTransform = new TranslateTransform(x, y) };
        planted.Children.Add(flag);
        LensFlags.Children.Add(planted);
        var rise = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut },
        };
        fly.BeginAnimation(ScaleTransform.ScaleYProperty, rise);
    }

    // ---- the quips ---------------------------------------------------------------------------

    private string NextQuip()
    {
        int i;
        do
            i = Rng.Next(1, 26);
        while (i == _last);
        _last = i;
        return Strings.Quip(i);
    }

    private void SwapQuip()
    {
        if (_quip is null)
            return;
        // Captured so an in-flight fade updates the block it started on, even if a later Begin
        // picks another scene's block.
        var quip = _quip;
        var fade = TimeSpan.FromMilliseconds(_quipFadeMs);
        // Out and in each take this long. In the lens scene that is 3.3 s + 3.3 s of the 15 s
        // interval. The lantern takes 0.56 s of 2.9 s.
        var fadeOut = new DoubleAnimation(1, 0, fade);
        fadeOut.Completed += (_, _) =>
        {
            quip.Text = NextQuip();
            quip.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, fade));
        };
        quip.BeginAnimation(OpacityProperty, fadeOut);
    }
}
