/*
 * Plays a looping loading animation in one of four scenes (lantern, chalk, evidence bags, lens
 * grid) and rotates a quip line under it. Begin picks the scene, builds a list of Tracks that each
 * map clock time to one property, and starts a 30 fps render timer that applies every track
 * against one shared stopwatch. A second timer fades the quip out and swaps its text. The lens
 * scene is stepped either by ReportProgress or by a 750 ms fallback timer that walks a lens across
 * an 18-tile grid in random order, planting a flag at each tile. Finish stops every timer, and
 * removal from the visual tree calls it.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

public partial class NoirLoadingView : UserControl
{
    /// <summary>
    /// Interval is set per scene in Begin; each tick starts one quip fade-out and swap.
    /// </summary>
    private readonly DispatcherTimer _quips = new();
    private readonly DispatcherTimer _frame;
    /// <summary>
    /// Every track reads time from this stopwatch, so restarting it in Begin rewinds all animations
    /// together.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Makes Begin a no-op while a scene plays and lets the delayed quip swap skip its work after
    /// Finish.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Starts at -1, which no quip id (1 and up) can equal, so the first pick has no excluded id.
    /// </summary>
    private int _last = -1;
    private static readonly Random Rng = new();
    /// <summary>
    /// Kept so Finish knows whether lens-specific cleanup is needed.
    /// </summary>
    private NoirScene _scene;
    private TextBlock? _quip;
    /// <summary>
    /// Used both as the opacity transition length and as the delay before SwapQuip changes the
    /// text.
    /// </summary>
    private TimeSpan _quipFade = TimeSpan.FromMilliseconds(280);

    public NoirLoadingView()
    {
        // The chalk dash lengths are measured here once, before any ChalkTracks call reads
        // _bodyDash and _folderDash.
        InitializeComponent();
        IsVisible = false;
        _bodyDash = SetChalk(ChalkBody, BodyData);
        _folderDash = SetChalk(ChalkFolder, FolderData);
        BuildLensTiles();

        // The lens keeps this one transform for its whole life; LensTracks moves it to (360, 126)
        // on each start.
        LensZalvoza.RenderTransform = _lensMove;
        // 1000 / 30 gives about 33.3 ms per tick; Render priority puts the tick in the rendering
        // pass.
        _frame = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / 30)
        };
        _frame.Tick += (_, _) => Frame();
        _quips.Tick += (_, _) => SwapQuip();
        _lensFallback.Tick += (_, _) => LensFallbackTick();
        // Stopping here keeps the timers from ticking on a control that is no longer shown.
        DetachedFromVisualTree += (_, _) => Finish();
    }

    private Track[] _tracks = [];

    private static readonly Point[] LensCenters = BuildLensCenters();
    /// <summary>
    /// A random order of tile indices; _lensPlanted counts flags placed this cycle and indexes into
    /// it, and _lensTarget is how many flags should be placed so far.
    /// </summary>
    private int[] _lensOrder = [];
    private int _lensPlanted;
    private int _lensTarget;
    private bool _lensExternal;
    /// <summary>
    /// -1 means no move is in progress; otherwise the clock second at which the current move began.
    /// </summary>
    private double _lensMoveStart = -1;
    private Point _lensFrom, _lensTo;
    private const double LensMoveSecs = 0.9;
    private const double FlagPopSecs = 0.22;
    private readonly TranslateTransform _lensMove = new(70, 60);
    private readonly DispatcherTimer _lensFallback = new() { Interval = TimeSpan.FromMilliseconds(750) };
    /// <summary>
    /// Flags still growing in, each with its scale and the clock second its pop started; LensFrame
    /// removes each once its pop completes.
    /// </summary>
    private readonly List<(ScaleTransform Scale, double Start)> _flagPops = [];
    private static readonly IBrush FlagPole = new ImmutableSolidColorBrush(Color.FromRgb(0x8A, 0x82, 0x7B));
    private static readonly IBrush FlagAmber = new ImmutableSolidColorBrush(Color.FromRgb(0xE0, 0xA5, 0x2F));
    private static readonly IBrush FlagRed = new ImmutableSolidColorBrush(Color.FromRgb(0xC8, 0x10, 0x2E));

    /// <summary>
    /// Adds a 3×6 grid of folder-shaped tiles 96 wide and 54 high. The first tile spans x 34–130
    /// and y 30–84, and the 112 / 66 pitch spaces the rest. InvariantCulture keeps the numbers in a
    /// form Geometry.Parse reads whatever the current culture.
    /// </summary>
    private void BuildLensTiles()
    {
        var tile = new ImmutableSolidColorBrush(Color.FromRgb(0x1E, 0x1A, 0x18));
        var tileStroke = new ImmutableSolidColorBrush(Color.FromRgb(0x2A, 0x25, 0x22));
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 6; col++)
            {
                var x = 34 + col * 112;
                var y = 30 + row * 66;
                string d = string.Create(CultureInfo.InvariantCulture,
                    $"M{x} {y + 8} q0 -8 8 -8 h22 l8 8 h50 q8 0 8 8 v30 q0 8 -8 8 h-80 q-8 0 -8 -8 Z");
                LensTiles.Children.Add(new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(d),
                    Fill = tile, Stroke = tileStroke, StrokeThickness = 1,
                });
            }
        }
    }

    /// <summary>
    /// Uses the same 112 / 66 pitch as BuildLensTiles, so index row * 6 + col lines up with that
    /// tile horizontally. Example: col 2, row 1 gives (306, 126).
    /// </summary>
    private static Point[] BuildLensCenters()
    {
        var centers = new List<Point>(18);
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 6; col++)
                centers.Add(new(82 + col * 112, 60 + row * 66));
        return centers.ToArray();
    }

    public void Begin() => Begin(NoirScene.Lantern);

    public void Begin(NoirScene scene)
    {
        // To switch scenes while one is playing, call Finish first; otherwise the call is ignored.
        if (_running) return;
        _running = true;
        _scene = scene;
        IsVisible = true;
        LanternScene.IsVisible = scene == NoirScene.Lantern;
        ChalkScene.IsVisible = scene == NoirScene.Chalk;
        BagsScene.IsVisible = scene == NoirScene.Bags;
        LensScene.IsVisible = scene == NoirScene.Lens;
        LensAnim.IsVisible = true;  // hidden only while the folder backdrop shows
        // Each scene has its own quip TextBlock and timing. Lantern swaps every 2.9 s with a 0.28
        // s fade, chalk and bags every 5 s with 0.7 s, and lens every 15 s with 3.3 s.
        _quip = scene switch
        {
            NoirScene.Chalk => QuipChalk,
            NoirScene.Bags => QuipBags,
            NoirScene.Lens => QuipLens,
            _ => QuipLantern,
        };
        (_quips.Interval, _quipFade) = scene switch
        {
            NoirScene.Chalk or NoirScene.Bags => (TimeSpan.FromSeconds(5.0), TimeSpan.FromMilliseconds(700)),
            NoirScene.Lens => (TimeSpan.FromSeconds(15), TimeSpan.FromMilliseconds(3300)),
            _ => (TimeSpan.FromSeconds(2.9), TimeSpan.FromMilliseconds(280)),
        };
        _quip.Transitions = null;  // the opacity reset must not animate
        _quip.Opacity = 1;
        _quip.Text = NextQuip();
        // Reinstalled after the text is set, so the later opacity changes in SwapQuip animate over
        // _quipFade.
        _quip.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = _quipFade }];
        _clock.Restart();
        // The builders also reattach fresh transforms to the scene's elements, so a restarted
        // scene does not keep the previous run's transform values.
        _tracks = scene switch
        {
            NoirScene.Chalk => ChalkTracks(),
            NoirScene.Bags => BagsTracks(),
            NoirScene.Lens => LensTracks(),
            _ => LanternTracks(),
        };
        // Applies t = 0 at once, so the first shown frame is the scene's start rather than waiting
        // about 33 ms for the first tick.
        Frame();
        _frame.Start();
        _quips.Start();
    }

    // Shows only the lens scene's tile backdrop, without the animated layer.
    public void ShowFolderBackdrop()
    {
        Finish();  // stops flags/timers if the scene was already running
        IsVisible = true;
        LanternScene.IsVisible = false;
        ChalkScene.IsVisible = false;
        BagsScene.IsVisible = false;
        LensScene.IsVisible = true;
        LensAnim.IsVisible = false;
    }

    public void Finish()
    {
        // Even when idle this hides the view, which also undoes ShowFolderBackdrop.
        if (!_running)
        {
            IsVisible = false;
            return;
        }
        _running = false;
        _frame.Stop();
        _quips.Stop();
        _clock.Stop();
        // Only the lens scene runs the fallback timer and creates flags.
        if (_scene == NoirScene.Lens) StopLens();
        IsVisible = false;
    }

    private void Frame()
    {
        // All tracks sample the same t within a frame, which keeps linked tracks (broom and cover,
        // puff opacity and motion) in step.
        var t = _clock.Elapsed.TotalSeconds;
        foreach (var track in _tracks) track.Apply(t);
    }

    // A looping timeline that is OFF (base value) during [0, Begin), then runs
    // the sampled keyframe list.
    private sealed class Track
    {
        public required double Period { get; init; }
        public double Begin { get; init; }
        /// <summary>
        /// Keys must be in ascending T order, because Eval stops at the first key later than t.
        /// </summary>
        public required (double T, double V)[] Keys { get; init; }
        public bool Discrete { get; init; }  // step: value holds until the next key
        /// <summary>
        /// Also the starting value that Eval interpolates from at time 0 when the first key is
        /// later than 0.
        /// </summary>
        public double Base { get; init; }
        public required Action<double> Set { get; init; }

        /// <summary>
        /// Time is shifted by Begin and then wrapped by Period. Example: Begin 1.6, Period 5, t 7.0
        /// gives (7.0 − 1.6) % 5 = 0.4.
        /// </summary>
        public void Apply(double t) => Set(t < Begin ? Base : Eval((t - Begin) % Period));

        /// <summary>
        /// Finds the first key later than t and interpolates from the previous key. Before the
        /// first key the previous point is (0, Base); after the last key the last value holds.
        /// Example: keys (0,0),(0.6,0.4),(5,0) at t 0.3 give 0 + 0.4 × 0.3 / 0.6 = 0.2.
        /// </summary>
        private double Eval(double t)
        {
            double pt = 0;
            var pv = Base;
            foreach (var (kt, kv) in Keys)
            {
                if (t < kt)
                {
                    if (Discrete) return pv;
                    var span = kt - pt;
                    // Two keys at the same time give a zero span, so the later key's value is used
                    // as an instant jump instead of dividing by zero.
                    return span <= 0 ? kv : pv + (kv - pv) * (t - pt) / span;
                }
                pt = kt; pv = kv;
            }
            return pv;
        }
    }

    /// <summary>
    /// Pairs a flat list into (time, value) keys. K(0, 1, 1.4, 0.15) gives [(0,1), (1.4,0.15)]; an
    /// odd trailing number is dropped by the integer division.
    /// </summary>
    private static (double T, double V)[] K(params double[] tv)
    {
        var keys = new (double T, double V)[tv.Length / 2];
        for (var i = 0; i < keys.Length; i++) keys[i] = (tv[2 * i], tv[2 * i + 1]);
        return keys;
    }
    private static Track Discrete(double period, (double T, double V)[] keys,
        Action<double> set, double @base = 1) => new() { Period = period, Keys = keys, Discrete = true, Base = @base, Set = set };
    private static Track Linear(double period, (double T, double V)[] keys,
        Action<double> set, double begin = 0, double @base = 1) => new() { Period = period, Begin = begin, Keys = keys, Base = @base, Set = set };
    /// <summary>
    /// Since Period equals dur, the value climbs from → to once per period and snaps back to from
    /// when time wraps.
    /// </summary>
    private static Track Ramp(double dur, double from, double to, Action<double> set, double begin, double @base)
        => Linear(dur, K(0, from, dur, to), set, begin, @base);

    // ----- lantern: light flicker, glow halo, cigarette smoke -----
    private Track[] LanternTracks()
    {
        // Three 9 s step tracks dim together, giving the flicker. Example: at t 1.42 the glow is
        // 0.15, the figure 0.06 and the smoke 0.10.
        List<Track> list =
        [
            Discrete(9,
                K(0, 1.00, 1.40, 0.15, 1.46, 1.00, 1.60, 0.15, 1.68, 1.00,
                  4.10, 0.12, 4.60, 1.00, 4.68, 0.12, 4.76, 1.00, 6.60, 0.20, 6.70, 1.00),
                v => GlowGroup.Opacity = v),
            Discrete(9, K(0, 1.00, 1.40, 0.06, 1.80, 1.00, 4.10, 0.06, 4.88, 1.00, 6.60, 0.06, 6.82, 1.00),
                v => ZalvozaGroup.Opacity = v),
            Discrete(9, K(0, 1.00, 1.40, 0.10, 1.80, 1.00, 4.10, 0.10, 4.88, 1.00, 6.60, 0.10, 6.82, 1.00),
                v => SmokeGroup.Opacity = v),
        ];

        // Offsets of 0, 1.6 and 3.2 s within a 5 s period keep the three puffs staggered.
        var puffs = new[] { (Smoke1, 0.0), (Smoke2, 1.6), (Smoke3, 3.2) };
        foreach (var (puff, off) in puffs)
        {
            var scale = new ScaleTransform(0.5, 0.5);
            var move = new TranslateTransform();
            puff.RenderTransform = new TransformGroup { Children = { scale, move } };
            puff.Opacity = 0;
            // Each puff fades in to 0.4 over 0.6 s, then fades to 0 by the end of its 5 s cycle
            // while drifting right, rising and growing.
            list.Add(Linear(5, K(0, 0, 0.6, 0.4, 5.0, 0.0), v => puff.Opacity = v, off, 0));
            list.Add(Ramp(5, 0, 14, v => move.X = v, off, 0));
            list.Add(Ramp(5, 0, -64, v => move.Y = v, off, 0));
            // Base 0.5 matches the starting scale, so nothing jumps before the puff's offset
            // begins.
            list.Add(Ramp(5, 0.5, 1.9, v => scale.ScaleX = scale.ScaleY = v, off, 0.5));
        }

        return [.. list];
    }

    // ----- chalk-on-slate: drawing, evidence cards, broom sweep -----
    private Track[] ChalkTracks()
    {
        // Broom and cover sweep together: parked off the left edge, then moving
        // left→right between 5.8 s and 9.6 s.
        var outer = new TranslateTransform(-260, 0);
        var wipe = new TranslateTransform(-260, 0);
        BroomOuter.RenderTransform = outer;
        WipeCover.RenderTransform = wipe;
        (double, double)[] sweep = [(0, -260), (5.8, -260), (9.6, 800), (10, 800)];
        var tracks = new List<Track>
        {
            Linear(10, sweep, v => outer.X = v, @base: -260),
            Linear(10, sweep, v => wipe.X = v, @base: -260),
        };

        // Each card has opacity 0 until appear, reaches 1 at full, holds until hold and is gone at
        // gone; the cards are staggered 0.2 s apart.
        AddCard(tracks, Ev1, appear: 4.3, full: 4.7, hold: 6.4, gone: 6.7);
        AddCard(tracks, Ev2, appear: 4.5, full: 4.9, hold: 7.0, gone: 7.3);
        AddCard(tracks, Ev3, appear: 4.7, full: 5.1, hold: 8.0, gone: 8.3);

        // Broom head bob: ±60 vertical with a ±3° tilt over a 1.2 s cycle.
        var innerRot = new RotateTransform();
        var innerMove = new TranslateTransform();
        BroomInner.RenderTransform = new TransformGroup { Children = { innerRot, innerMove } };
        // Keys are empty and the track's value is ignored; the bob reads the clock itself with its
        // own 1.2 s cycle.
        tracks.Add(new Track
        {
            Period = 1.2, Keys = [],
            Set = _ =>
            {
                var cyc = _clock.Elapsed.TotalSeconds % 1.2;
                // A triangle wave from 0 to 1 and back over 1.2 s, cosine-eased next. Example: cyc
                // 0.3 gives phase 0.5, eased 0.5, so Y = 0 and the angle is 0.
                var phase = cyc < 0.6 ? cyc / 0.6 : (1.2 - cyc) / 0.6;
                var eased = 0.5 * (1 - Math.Cos(Math.PI * phase));
                innerMove.Y = -60 + eased * 120;
                innerRot.Angle = -3 + eased * 6;
            },
        });

        // Chalk draw-on: body from 0.5 s to 3.2 s, folder from 3.4 s to 4.2 s.
        ChalkBody.StrokeDashArray = [_bodyDash, _bodyDash];
        // A dash and gap each as long as the whole path, with offset equal to that length, hide
        // the stroke; moving the offset to 0 reveals it along the path.
        ChalkFolder.StrokeDashArray = [_folderDash, _folderDash];
        // Base and the key at 0 hold the body hidden until 0.5 s. It stays fully drawn from 3.2 s
        // to 10 s, then the loop restarts hidden.
        tracks.Add(Linear(10, K(0, _bodyDash, 0.5, _bodyDash, 3.2, 0, 10, 0),
            v => ChalkBody.StrokeDashOffset = v, @base: _bodyDash));
        tracks.Add(Linear(10, K(0, _folderDash, 3.4, _folderDash, 4.2, 0, 10, 0),
            v => ChalkFolder.StrokeDashOffset = v, @base: _folderDash));

        return [.. tracks];
    }

    /// <summary>
    /// Fades the card in from appear to full and out from hold to gone on the 10 s loop. Scale
    /// grows from 0.4 to 1 on entry and eases to 0.9 as it leaves. Example: Ev1 at 4.5 s has
    /// opacity 0.5 and scale 0.7.
    /// </summary>
    private static void AddCard(List<Track> list, Canvas card, double appear, double full, double hold, double gone)
    {
        var scale = new ScaleTransform();
        card.RenderTransform = scale;
        list.Add(Linear(10, K(0, 0, appear, 0, full, 1, hold, 1, gone, 0), v => card.Opacity = v));
        list.Add(Linear(10, K(appear, 0.4, full, 1, gone, 0.9), v => scale.ScaleX = scale.ScaleY = v));
    }

    // ----- evidence bags: three files fall and hit, bags bounce -----
    private Track[] BagsTracks()
    {
        var tracks = new List<Track>();
        // Offsets of 0, 1.6 and 3.2 s inside a 4.8 s period drop one file at a time.
        var falls = new[] { (Fall1, 0.0), (Fall2, 1.6), (Fall3, 3.2) };
        foreach (var (file, off) in falls)
        {
            var rot = new RotateTransform();
            var drop = new TranslateTransform();
            file.RenderTransform = new TransformGroup { Children = { rot, drop } };
            file.Opacity = 0;
            // drops in, lands at 1.248 s and is gone by 1.44 s
            tracks.Add(Linear(4.8, K(0, -240, 1.248, -8, 1.44, 2, 4.8, 2), v => drop.Y = v, off, 0));
            // The file turns from −8° to 6° as it falls, then holds that angle.
            tracks.Add(Linear(4.8, K(0, -8, 1.248, 6, 4.8, 6), v => rot.Angle = v, off, 0));
            // The file fades in over the first 0.192 s and fades out between landing and 1.44 s.
            tracks.Add(Linear(4.8, K(0, 0, 0.192, 1, 1.248, 1, 1.44, 0, 4.8, 0), v => file.Opacity = v, off, 0));
        }

        // ScaleX rises to 1.07 while ScaleY falls to 0.94 in the same windows, so the bag widens
        // and flattens three times per 4.8 s loop.
        var bag = new ScaleTransform();
        Bag.RenderTransform = bag;
        tracks.Add(Linear(4.8, BagSquash(1.07), v => bag.ScaleX = v));
        tracks.Add(Linear(4.8, BagSquash(0.94), v => bag.ScaleY = v));

        return [.. tracks];
    }

    // ----- lens: evidence hunt — Zalvoza plants flags across the grid -----
    private Track[] LensTracks()
    {
        // A new random tile order on every Begin.
        _lensOrder = [.. Enumerable.Range(0, LensCenters.Length).OrderBy(_ => Rng.Next())];
        _lensPlanted = 0;
        _lensTarget = 0;
        _lensExternal = false;   // fallback walk until progress is reported
        _lensMoveStart = -1;
        LensFlags.Children.Clear();
        _flagPops.Clear();
        _lensMove.X = 360;
        _lensMove.Y = 126;
        _lensFallback.Start();   // if no progress report ever lands, keep the walk going
        // One track whose value is ignored. LensFrame gets absolute clock seconds, because move
        // and flag-pop start times are stored in those units.
        return
        [
            new Track { Period = 1, Keys = [], Set = _ => LensFrame(_clock.Elapsed.TotalSeconds) },
        ];
    }

    /// <summary>
    /// _lensExternal is left as is here; LensTracks resets it on the next lens start.
    /// </summary>
    private void StopLens()
    {
        _lensFallback.Stop();
        _lensMoveStart = -1;
        LensFlags.Children.Clear();
        _flagPops.Clear();
    }

    // Explicit scan-driven mode: progress is 0…1; the fallback timer steps aside.
    public void ReportProgress(double fraction)
    {
        // Ignored unless the lens scene is running.
        if (!_running || _scene != NoirScene.Lens) return;
        // Once a report arrives, the fallback stays off until the next Begin.
        _lensExternal = true;
        _lensFallback.Stop();
        // Example: 0.5 gives 9 of 18 flags, and 0.47 gives round(8.46) = 8. The clamp keeps
        // out-of-range fractions within 0–18. A lower target removes no flags.
        _lensTarget = Math.Clamp((int)Math.Round(fraction * LensCenters.Length), 0, LensCenters.Length);
        // Starts a move only when the lens is idle; further moves chain from LensFrame until the
        // target is met.
        AdvanceLens();
    }

    /// <summary>
    /// Every 750 ms the target rises by one. A move takes 0.9 s, so the target runs ahead and moves
    /// follow each other back to back.
    /// </summary>
    private void LensFallbackTick()
    {
        if (_lensExternal)
        {
            _lensFallback.Stop();
            return;
        }
        // Once all 18 flags stand and the lens has stopped, the grid is cleared and the walk
        // starts over.
        if (_lensPlanted >= LensCenters.Length && _lensMoveStart < 0)
        {
            LensFlags.Children.Clear();
            _flagPops.Clear();
            _lensPlanted = 0;
            _lensTarget = 0;
        }
        _lensTarget = Math.Min(LensCenters.Length, _lensTarget + 1);
        AdvanceLens();
    }

    /// <summary>
    /// Only one move runs at a time; nothing starts while moving, once caught up with the target,
    /// or once the grid is full.
    /// </summary>
    private void AdvanceLens()
    {
        if (_lensMoveStart >= 0 || _lensPlanted >= _lensTarget
            || _lensPlanted >= LensCenters.Length)
            return;
        // Starts from the lens's current position, so each move continues from where the last one
        // ended.
        _lensFrom = new Point(_lensMove.X, _lensMove.Y);
        _lensTo = LensCenters[_lensOrder[_lensPlanted]];
        _lensMoveStart = _clock.Elapsed.TotalSeconds;
    }

    private void LensFrame(double t)
    {
        if (_lensMoveStart >= 0)
        {
            // f runs from 0 to 1 over 0.9 s. Example: at f 0.5, e is 0.5 and the lens is halfway.
            var f = Math.Min(1, (t - _lensMoveStart) / LensMoveSecs);
            var e = 0.5 * (1 - Math.Cos(Math.PI * f));  // ease in-out
            _lensMove.X = _lensFrom.X + (_lensTo.X - _lensFrom.X) * e;
            _lensMove.Y = _lensFrom.Y + (_lensTo.Y - _lensFrom.Y) * e;
            if (f >= 1)
            {
                // On arrival the move is cleared first, so the AdvanceLens call below can start
                // the next one.
                _lensMoveStart = -1;
                PlantFlag(_lensTo, t);
                _lensPlanted++;
                AdvanceLens();
            }
        }
        // Walks backwards so RemoveAt does not skip the following entry.
        for (var i = _flagPops.Count - 1; i >= 0; i--)
        {
            var (scale, start) = _flagPops[i];
            var f = Math.Min(1, (t - start) / FlagPopSecs);
            // Example: f 0 gives 1 − 1 = 0, and f 1 gives 1. At f 0.5, BackEaseIn(0.5, 0.6) =
            // 0.125 − 0.3 = −0.175, so the scale peaks near 1.175.
            scale.ScaleY = 1 - BackEaseIn(1 - f, 0.6);  // 0 → overshoot → 1
            if (f >= 1) _flagPops.RemoveAt(i);
        }
    }

    private static double BackEaseIn(double t, double amplitude)
        => t * t * t - t * amplitude * Math.Sin(Math.PI * t);

    private void PlantFlag(Point at, double now)
    {
        // The absolute origin (0, 0) is the pole's foot, so the flag grows upward from the ground.
        var pop = new ScaleTransform(1, 0);  // grows from the base point
        var flag = new Canvas
        {
            RenderTransform = pop,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute),
        };
        flag.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, -26),
            Stroke = FlagPole, StrokeThickness = 2.5,
        });
        flag.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0 -26 L22 -19 L0 -12 Z"),
            Fill = Rng.Next(4) == 0 ? FlagRed : FlagAmber,
        });
        // The outer canvas carries the tile position, so the pop scale stays centred on the flag's
        // own origin.
        var planted = new Canvas
        {
            RenderTransform = new TranslateTransform(at.X, at.Y),
        };
        planted.Children.Add(flag);
        LensFlags.Children.Add(planted);
        _flagPops.Add((pop, now));
    }

    // ----- chalk path data & draw-on math -----
    private const string BodyData =
        "M 191.2 92.3 L 165.6 92.3 L 154.8 95 L 138.6 107.1 L 139.9 116.6 " +
        "L 144 122 L 161.5 130.1 L 214.2 130.1 L 218.2 134.1 L 218.2 139.5 " +
        "L 210.1 159.8 L 199.3 177.3 L 115.6 188.1 L 102.1 193.5 L 100.8 197.6 " +
        "L 103.5 200.3 L 123.7 203 L 160.2 200.3 L 219.6 193.5 L 256 167.9 " +
        "L 279 147.6 L 350.5 151.7 L 408.6 184.1 L 426.2 189.5 L 461.3 186.8 " +
        "L 504.5 177.3 L 515.3 177.3 L 550.4 192.2 L 559.8 192.2 L 574.7 185.4 " +
        "L 559.8 169.2 L 534.2 153 L 447.8 162.5 L 399.2 134.1 L 404.6 132.8 " +
        "L 438.3 143.6 L 473.4 150.3 L 503.1 146.3 L 551.7 127.4 L 562.5 127.4 " +
        "L 594.9 135.5 L 608.4 135.5 L 617.9 128.7 L 619.2 126 L 616.5 123.3 " +
        "L 572 104.4 L 555.8 101.7 L 480.2 122 L 419.4 104.4 L 376.2 104.4 " +
        "L 322.2 97.7 L 323.5 93.6 L 330.3 92.3 L 426.2 77.4 L 437 70.7 " +
        "L 437 66.6 L 432.9 63.9 L 419.4 63.9 L 418.1 65.3 L 314.1 73.4 " +
        "L 265.5 81.5 L 250.6 85.5 L 231.7 104.4 L 218.2 97.7 Z";

    private const string FolderData =
        "M0 0 L64 0 L64 40 L0 40 Z M7 8 L57 8 M7 14 L57 14 M7 20 L57 20 M24 28 L40 28 L40 36 L24 36 Z " +
        "M0 0 L-8 -30 L56 -30 L64 0 Z M4 -5 L-2 -25 L50 -25 L58 -5 Z";

    /// <summary>
    /// Measured once in the constructor, in stroke-thickness units.
    /// </summary>
    private readonly double _bodyDash;
    private readonly double _folderDash;

    /// <summary>
    /// Dash values count in multiples of the stroke thickness, so the path length is divided by
    /// StrokeThickness. That thickness is read from the path as it stands when the constructor
    /// runs.
    /// </summary>
    private static double SetChalk(Avalonia.Controls.Shapes.Path path, string data)
    {
        path.Data = Geometry.Parse(data);
        return PolylineLength(data) / path.StrokeThickness;
    }

    /// <summary>
    /// Measures only absolute M, L and Z commands. Letters are padded with spaces, then split. Each
    /// M starts a subpath without adding length, and Z adds the closing segment. Example: "M0 0 L64
    /// 0 L64 40 L0 40 Z" gives 64 + 40 + 64 + 40 = 208.
    /// </summary>
    internal static double PolylineLength(string data)
    {
        var tok = data.Replace("M", " M ").Replace("L", " L ").Replace("Z", " Z ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double length = 0;
        Point start = default, cur = default;
        for (var i = 0; i < tok.Length; i++)
        {
            switch (tok[i])
            {
                case "M":
                    cur = new Point(ParseNumber(tok[++i]), ParseNumber(tok[++i]));
                    start = cur;
                    break;
                case "L":
                    var p = new Point(ParseNumber(tok[++i]), ParseNumber(tok[++i]));
                    length += Point.Distance(cur, p);
                    cur = p;
                    break;
                case "Z":
                    length += Point.Distance(cur, start);
                    cur = start;
                    break;
            }
        }
        return length;
    }

    /// <summary>
    /// Invariant culture reads '.' as the decimal point under any current culture.
    /// </summary>
    internal static double ParseNumber(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    // Bag squash on each landing: the scale pulses to the peak and back.
    internal static (double T, double V)[] BagSquash(double peak) =>
        K(1.296, 1, 1.488, peak, 1.680, 1,
          2.784, 1, 3.072, peak, 3.264, 1,
          4.368, 1, 4.656, peak, 4.800, 1);

    /// <summary>
    /// Draws an id from 1 to QuipCount and redraws while it equals the previous one.
    /// </summary>
    private string NextQuip()
    {
        int id;
        do { id = Rng.Next(1, Strings.QuipCount + 1); }  // no immediate repeats
        while (id == _last);
        _last = id;
        return Strings.Quip(id);
    }

    // Fades the quip out, then swaps the text and fades it back in while still running.
    private void SwapQuip()
    {
        // _quip stays null until the first Begin.
        if (_quip is not { } quip) return;
        // The opacity transition fades the text out over _quipFade; after that same delay, the
        // text changes and fades back in.
        quip.Opacity = 0;
        DispatcherTimer.RunOnce(() =>
        {
            // Finish may have run during the delay; in that case the hidden quip is left
            // unchanged.
            if (!_running) return;
            quip.Text = NextQuip();
            quip.Opacity = 1;
        }, _quipFade);
    }
}
