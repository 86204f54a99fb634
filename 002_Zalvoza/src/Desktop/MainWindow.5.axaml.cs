using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Zalvoza.Core;

namespace Zalvoza.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the meter card in code; every binding is resolved against the button's data context,
    /// so the meter view model must expose all the named paths.
    /// </summary>
    private Control BuildMeterButton()
    {
        var button = new Button();
        button.Theme = this.FindResource("MeterButton") as ControlTheme;
        button.Click += Meter_Click;
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(Button.BorderBrushProperty, new Binding("BorderBrush"));
        // Binding Focusable to IsClickable keeps a non-clickable meter out of keyboard tab order.
        button.Bind(InputElement.FocusableProperty, new Binding("IsClickable"));
        button.Bind(InputElement.CursorProperty, new Binding("Cursor"));
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var stack = new StackPanel();
        button.Content = stack;

        // LastChildFill is off so the value docks to the far right instead of stretching beside
        // the title.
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
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        value.FontSize = 11d;
        value.VerticalAlignment = VerticalAlignment.Bottom;
        value.Foreground = this.FindResource("DimBrush") as IBrush;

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
        // MeterStrip lays segments out by their Fraction, so items need no width of their own.
        items.ItemsPanel = new FuncTemplate<Panel>(() => new MeterStrip());
        items.ItemTemplate = new FuncDataTemplate<MeterSegmentVm>((_, _) =>
        {
            var segment = new Border { CornerRadius = new CornerRadius(2d, 2d, 2d, 2d) };
            segment.Bind(Border.BackgroundProperty, new Binding("Brush"));
            segment.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            return segment;
        });

        // Items are wrapped in ContentPresenter containers, which are the panel's direct children;
        // Fraction must be set on them, not on the inner Border, or MeterStrip reads 0.
        var style = new Style(x => x.OfType<ContentPresenter>());
        style.Setters.Add(new Setter(MeterStrip.FractionProperty, new Binding("Fraction")));
        items.Styles.Add(style);

        return button;
    }
}
