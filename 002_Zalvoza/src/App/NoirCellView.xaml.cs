using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Zalvoza.App;

/// <summary>
/// Count mark. At <c>0</c> the empty group is shown and its ambient
/// storyboards run; above zero the bar group is shown, the first cell from
/// 1 and the second from 10, with tally strokes drawn for the count.
/// </summary>
public partial class NoirCellView : UserControl
{
    /// <summary>
    /// This starts at -1 so that setting Count = 0 in the constructor differs from the stored value
    /// and runs UpdateState.
    /// </summary>
    private int _count = -1;

    public NoirCellView()
    {
        InitializeComponent();
        // Storyboards are only started once loaded; ApplyAmbient returns early before then.
        Loaded += (_, _) => ApplyAmbient();
        Unloaded += (_, _) => StopAmbient();
        Count = 0;
    }

    /// <summary>Which mark to show: <c>0</c> = empty group, above zero =
    /// bars, cells and tally.</summary>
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
        // Negative counts show the same empty mark as 0.
        bool zero = _count <= 0;

        EmptyGroup.Visibility = zero ? Visibility.Visible : Visibility.Collapsed;
        BarsGroup.Visibility = zero ? Visibility.Collapsed : Visibility.Visible;
        Cell1.Visibility = _count >= 1 ? Visibility.Visible : Visibility.Collapsed;
        Cell2.Visibility = _count >= 10 ? Visibility.Visible : Visibility.Collapsed;
        BuildTally(_count);

        ApplyAmbient();
    }

    /// <summary>
    /// Both ambient storyboards (<c>BulbSb</c> and <c>NeonSb</c>) play only
    /// while the empty group is the visible mark; otherwise they are stopped.
    /// </summary>
    private void ApplyAmbient()
    {
        if (!IsLoaded) return;

        Storyboard bulb = (Storyboard)Resources["BulbSb"];
        Storyboard neon = (Storyboard)Resources["NeonSb"];
        if (_count <= 0)
        {
            // Both storyboards begin as controllable, which lets the later Stop(this) calls reach
            // them.
            bulb.Begin(this, isControllable: true);
            neon.Begin(this, isControllable: true);
        }
        else
        {
            bulb.Stop(this);
            neon.Stop(this);
        }
    }

    private void StopAmbient()
    {
        ((Storyboard)Resources["BulbSb"]).Stop(this);
        ((Storyboard)Resources["NeonSb"]).Stop(this);
    }

    // ── Tally ──────────────────────────────────────────────────────

    /// <summary>
    /// Tally: groups of five, four upright strokes crossed by a diagonal
    /// fifth, at most 20 strokes. Drawn in a light <c>0xECE7E1</c> brush at
    /// 0.55 opacity.
    /// </summary>
    private void BuildTally(int count)
    {
        TallyCanvas.Children.Clear();
        if (count <= 0) return;

        // This is set on every non-zero build, even though Clear above leaves the canvas opacity
        // unchanged.
        TallyCanvas.Opacity = 0.55;

        var brush = new SolidColorBrush(Color.FromRgb(0xEC, 0xE7, 0xE1));
        int bunch = Math.Min(count, 20);           // at most 20 strokes
        double x0 = 90, ytop = 70, ybot = 98;
        int i = 0;
        while (i < bunch)
        {
            // The last group may hold fewer than 5 strokes; it then gets only uprights and no
            // crossing line.
            int inThisGroup = Math.Min(5, bunch - i);

            for (int s = 0; s < Math.Min(4, inThisGroup); s++)
                AddLine(brush, x0 + s * 11, ytop, x0 + s * 11, ybot);

            if (inThisGroup == 5)
                AddLine(brush, x0 - 3, ybot, x0 + 33 + 3, ytop);  // the 5th, crossed

            i += inThisGroup;
            x0 += 64;
            // Groups sit at x0 = 90, 154 and 218. The next one, at 282, wraps to a new row 40 px
            // lower, so 20 strokes fill two rows.
            if (x0 > 250) { x0 = 90; ytop += 40; ybot += 40; }
        }
    }

    private void AddLine(System.Windows.Media.Brush brush, double x1, double y1, double x2, double y2) =>
        TallyCanvas.Children.Add(new Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = brush, StrokeThickness = 2.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
}
