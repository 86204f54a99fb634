/*
 * Builds the health card layout in code instead of markup, with every text, brush, visibility and
 * command-related property bound by name to the card's DataContext. CreateHealthCardView lays out
 * the card and uses BuildMeterButton as the item template for its Meters collection, so each meter
 * item gets its own freshly built button. Inside each meter button, the segment list is laid out
 * by a MeterStrip panel. A style hands each segment's Fraction to the panel, which turns it into a
 * width. The click handlers are only attached here; they run elsewhere and depend on each button's
 * DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Zalvoza.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zalvoza.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Called once per meter item by the Meters template below, so all bindings here resolve
    /// against that item's view model rather than against the card.
    /// </summary>
    private Control BuildMeterButton()
    {
        var button = new Button();
        // If the resource is missing or is not a ControlTheme, the as-cast leaves Theme null.
        button.Theme = this.FindResource("MeterButton") as ControlTheme;
        button.Click += Meter_Click;
        // The automation name uses the same Label as the visible title, so screen readers announce
        // what is shown.
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(Button.BorderBrushProperty, new Binding("EdgeBrush"));
        // Focusable follows Clickable, so a meter whose Clickable is false is skipped when
        // tabbing.
        button.Bind(InputElement.FocusableProperty, new Binding("Clickable"));
        button.Bind(InputElement.CursorProperty, new Binding("CursorShape"));
        button.Bind(ToolTip.TipProperty, new Binding("MapTip"));

        var stack = new StackPanel();
        button.Content = stack;

        // With LastChildFill off, the value TextBlock keeps its docked right position instead of
        // stretching over the remaining width, so title and value sit at opposite ends of the row.
        var header = new DockPanel { LastChildFill = false };
        stack.Children.Add(header);

        var title = new TextBlock();
        header.Children.Add(title);
        DockPanel.SetDock(title, Dock.Left);
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        title.FontSize = 12d;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.ForegroundProperty, new Binding("LabelBrush"));

        var value = new TextBlock();
        header.Children.Add(value);
        DockPanel.SetDock(value, Dock.Right);
        value.Bind(TextBlock.TextProperty, new Binding("Detail"));
        value.FontSize = 11d;
        // Bottom alignment lines the smaller 11pt detail text up with the bottom of the 12pt title
        // in the shared row.
        value.VerticalAlignment = VerticalAlignment.Bottom;
        value.Foreground = this.FindResource("DimBrush") as IBrush;

        // The track's own background shows wherever segments do not cover it, marking the unfilled
        // part of the meter. A corner radius of half the 7px height gives it rounded ends.
        var track = new Border
        {
            Height = 7d,
            CornerRadius = new CornerRadius(3.5, 3.5, 3.5, 3.5),
            Margin = new Thickness(0d, 6d, 0d, 0d),
            Background = this.FindResource("CardEdge") as IBrush
        };
        stack.Children.Add(track);

        var items = new ItemsControl();
        track.Child = items;
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Segments"));
        // MeterStrip replaces the default stacking panel, so segments sit side by side and are
        // sized by their fractions.
        items.ItemsPanel = new FuncTemplate<Panel>(() => new MeterStrip());
        // The template ignores its arguments; the Brush and Tip bindings resolve against each
        // MeterSegmentVm through the inherited DataContext.
        items.ItemTemplate = new FuncDataTemplate<MeterSegmentVm>((_, _) =>
        {
            var segment = new Border { CornerRadius = new CornerRadius(2d, 2d, 2d, 2d) };
            segment.Bind(Border.BackgroundProperty, new Binding("Brush"));
            segment.Bind(ToolTip.TipProperty, new Binding("Tip"));
            return segment;
        });

        // The ItemsControl wraps each segment in a ContentPresenter, and that presenter is the
        // panel's direct child, which is where MeterStrip reads Fraction. The attached property
        // must therefore be set on the presenter, not on the inner Border. Example: a segment
        // whose Fraction is 0.25 in a 200px track ends up 50px wide.
        var style = new Style(x => x.OfType<ContentPresenter>());
        style.Setters.Add(new Setter(MeterStrip.FractionProperty, new Binding("Fraction")));
        items.Styles.Add(style);

        return button;
    }

    /// <summary>
    /// Builds one health card in code, bound to its HealthCardVm: glyph, title, finding, advice,
    /// meter rows and action tag on the left, the Fix, Launch and Copy buttons on the right.
    /// The buttons inherit the card as DataContext, which their click handlers read.
    /// </summary>
    private Control CreateHealthCardView()
    {
        var card = new Border
        {
            Background = this.FindResource("CardBrush") as IBrush,
            BorderBrush = this.FindResource("CardEdge") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 12),
        };
        // The glyph and action columns size to their content, and the middle column takes the
        // rest, so the wrapping texts wrap within whatever width is left.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        // The glyph has no Grid.SetColumn call, so it stays in column 0.
        var glyph = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 1, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
        grid.Children.Add(glyph);

        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var ailing = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 2) };
        ailing.Bind(TextBlock.TextProperty, new Binding("AilingNote"));
        ailing.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
        // The note takes no space at all when AilingVisible is false, so the title moves up.
        ailing.Bind(Visual.IsVisibleProperty, new Binding("AilingVisible"));
        text.Children.Add(ailing);

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("TextBrush") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var finding = new TextBlock
        {
            FontSize = 13,
            Foreground = this.FindResource("TextBrush") as IBrush,
            Opacity = 0.85,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        finding.Bind(TextBlock.TextProperty, new Binding("Finding"));
        text.Children.Add(finding);

        var advice = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("RedBrush") as IBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        };
        advice.Bind(TextBlock.TextProperty, new Binding("Advice"));
        advice.Bind(Visual.IsVisibleProperty, new Binding("AdviceVisible"));
        text.Children.Add(advice);

        // Each meter item gets a new button from BuildMeterButton. A template must produce a fresh
        // control per item rather than share one instance.
        var meters = new ItemsControl
        {
            Margin = new Thickness(0, 8, 0, 0),
            ItemTemplate = new FuncDataTemplate<MeterVm>((_, _) => BuildMeterButton()),
        };
        meters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Meters"));
        meters.Bind(Visual.IsVisibleProperty, new Binding("MetersVisible"));
        text.Children.Add(meters);

        var tag = new TextBlock
        {
            FontSize = 12,
            Foreground = this.FindResource("DimBrush") as IBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        tag.Bind(TextBlock.TextProperty, new Binding("ActionTag"));
        tag.Bind(Visual.IsVisibleProperty, new Binding("TagVisible"));
        text.Children.Add(tag);

        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var fix = new Button { Margin = new Thickness(0, 0, 0, 8) };
        fix.Click += Fix_Click;
        fix.Bind(ToolTip.TipProperty, new Binding("FixTip"));
        fix.Bind(AutomationProperties.NameProperty, new Binding("FixLabel"));
        fix.Bind(AutomationProperties.HelpTextProperty, new Binding("FixTip"));
        // Theme comes from the view model, so the Fix button's look can differ per card. Any
        // failed or null binding leaves the default theme.
        fix.Bind(StyledElement.ThemeProperty, new Binding("FixTheme"));
        fix.Bind(Visual.IsVisibleProperty, new Binding("FixVisible"));
        var fixContent = new StackPanel { Orientation = Orientation.Horizontal };
        // Uniform stretch scales whatever geometry FixIcon supplies into the 17x17 box without
        // distorting its aspect ratio.
        var icon = new Path
        {
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 17,
            Height = 17,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(Path.DataProperty, new Binding("FixIcon"));
        icon.Bind(Shape.FillProperty, new Binding("FixIconFill"));
        icon.Bind(Shape.StrokeProperty, new Binding("FixIconStroke"));
        icon.Bind(Shape.StrokeThicknessProperty, new Binding("FixIconThickness"));
        // A hidden icon takes no layout space, so its right margin disappears with it and the
        // label sits flush.
        icon.Bind(Visual.IsVisibleProperty, new Binding("FixIconVisible"));
        fixContent.Children.Add(icon);
        var fixLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        fixLabel.Bind(TextBlock.TextProperty, new Binding("FixLabel"));
        fixContent.Children.Add(fixLabel);
        fix.Content = fixContent;
        actions.Children.Add(fix);

        // Launch and Copy share the LaunchButton theme. Their content is bound directly to a label
        // string rather than built from child controls.
        var launch = new Button { Theme = this.FindResource("LaunchButton") as ControlTheme };
        launch.Click += Launch_Click;
        launch.Bind(ContentControl.ContentProperty, new Binding("LaunchLabel"));
        launch.Bind(Visual.IsVisibleProperty, new Binding("LaunchVisible"));
        actions.Children.Add(launch);

        var copy = new Button { Theme = this.FindResource("LaunchButton") as ControlTheme };
        copy.Click += Copy_Click;
        copy.Bind(ContentControl.ContentProperty, new Binding("CopyLabel"));
        copy.Bind(ToolTip.TipProperty, new Binding("CopyTip"));
        copy.Bind(AutomationProperties.HelpTextProperty, new Binding("CopyTip"));
        copy.Bind(Visual.IsVisibleProperty, new Binding("CopyVisible"));
        actions.Children.Add(copy);

        return card;
    }
}
