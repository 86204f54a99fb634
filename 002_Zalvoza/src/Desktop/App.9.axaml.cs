/*
 * Sets up the main window at startup and builds a check box control template in code. The template
 * is a two-column grid, with a small bordered box holding a hidden stroked path on the left and a
 * content presenter on the right. Template bindings let several properties follow the templated
 * owner. Each named part is registered in the supplied name scope so it can be found by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Zalvoza.Desktop.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is created only under a classic desktop lifetime; under any other lifetime
        // no window is set here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal static Control BuildCheckBoxTemplate(TemplatedControl owner, INameScope scope)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        // The grid background follows the owner's Background, so a background set on the check box
        // fills both columns.
        grid.Bind(Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var box = new Border
        {
            Name = "Box",
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(2),
            Background = new ImmutableSolidColorBrush(0xFFECE7E1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF8A827B),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(box, 0);
        // The box and the content presenter both follow VerticalContentAlignment, so they stay
        // aligned with each other.
        box.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        scope.Register("Box", box);

        var mark = new Path
        {
            Name = "Mark",
            Data = Geometry.Parse("M2.5,6.8 L5.3,9.6 L10.8,3.6"),
            Stroke = new ImmutableSolidColorBrush(0xFF14110F),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsVisible = false,
        };
        scope.Register("Mark", mark);
        box.Child = mark;
        grid.Children.Add(box);

        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
        };
        Grid.SetColumn(presenter, 1);
        // The owner's Padding becomes the presenter's margin, which spaces the content away from
        // the box column.
        presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        scope.Register("PART_ContentPresenter", presenter);
        grid.Children.Add(presenter);

        // The grid is returned as the root of the built tree.
        return grid;
    }
}
