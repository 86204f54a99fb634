/*
 * Sets up the Avalonia application by loading its XAML markup and, once the framework is ready,
 * installing a localization manager read from the "locales" folder next to the executable. Private
 * builders create control themes for Separator, ComboBoxItem and ComboBox. Each builder looks up
 * its brushes from application resources by key when it runs, so later changes to those resources
 * do not reach themes that were already built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Zalvoza.Core.Localization;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML markup paired with this class; the framework calls this before
        // OnFrameworkInitializationCompleted.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Any exception from creating, loading or registering the manager is swallowed, so a
        // missing or unreadable locales folder leaves Loc without this manager and startup
        // continues.
        try
        {
            var mgr = new LocalizationManager(Path.Combine(AppContext.BaseDirectory, "locales"));
            mgr.LoadAvailableLanguages();
            // Registration comes only after LoadAvailableLanguages returns, so a manager whose
            // loading threw is never installed.
            Loc.Set(mgr);
        }
        catch { }
    }

    // Thin horizontal divider line.
    private ControlTheme BuildSeparatorTheme()
    {
        var theme = new ControlTheme(typeof(Separator));
        // The "as IBrush" cast gives a null background if CardEdge is missing or is not a brush,
        // and the 1-pixel line then draws nothing.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Separator>((_, _) => new Border
            {
                Height = 1,
                Background = this.FindResource("CardEdge") as IBrush,
                Margin = new Thickness(8, 4, 8, 4)
            })));
        return theme;
    }

    // Drop-down items: transparent by default, dark overlay on hover/focus/selection.
    private ControlTheme BuildComboBoxItemTheme()
    {
        var theme = new ControlTheme(typeof(ComboBoxItem));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ComboBoxItem>((_, scope) =>
            {
                var presenter = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Registering the part name in the template scope lets lookups by that name find
                // this presenter.
                scope.Register("PART_ContentPresenter", presenter);
                presenter.Bind(ContentPresenter.ContentProperty,
                    new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty,
                    new TemplateBinding(ContentControl.ContentTemplateProperty));

                var border = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(2, 1, 2, 1),
                    Child = presenter
                };
                // The nested state styles below change only the item's Background, and this
                // binding passes that value on to the border.
                border.Bind(Border.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                return border;
            })));

        var hover = new Style(x => x.Nesting().Class(":pointerover"));
        hover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new ImmutableSolidColorBrush(0xFF2A2522u)));
        theme.Children.Add(hover);

        var focus = new Style(x => x.Nesting().Class(":focus"));
        focus.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new ImmutableSolidColorBrush(0xFF2A2522u)));
        theme.Children.Add(focus);

        // This style is added after the hover and focus styles, so an item that is both selected
        // and hovered shows the selected colour.
        var selected = new Style(x => x.Nesting().Class(":selected"));
        selected.Setters.Add(new Setter(TemplatedControl.BackgroundProperty,
            new ImmutableSolidColorBrush(0xFF332D28u)));
        theme.Children.Add(selected);

        return theme;
    }

    // Drop-down box: card colours, thin edge that dims on hover.
    private ControlTheme BuildComboBoxTheme()
    {
        var theme = new ControlTheme(typeof(ComboBox));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, this.FindResource("CardBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, this.FindResource("CardEdge")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        // BuildComboBoxChrome is called once for each ComboBox the theme templates.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ComboBox>(BuildComboBoxChrome)));

        // This selector reaches into the template and matches only a Border named "Chrome", so the
        // dimming applies only if the chrome template uses that name.
        var chromeHover = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"));
        chromeHover.Setters.Add(new Setter(Border.BorderBrushProperty, this.FindResource("DimBrush")));
        theme.Children.Add(chromeHover);

        return theme;
    }
}
