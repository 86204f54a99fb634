/*
 * Builds three Avalonia control themes in code, for tooltips, context menus and menu items,
 * styling them from the application's resources. Each method creates a ControlTheme, adds property
 * setters and supplies a FuncControlTemplate that constructs the visual tree and registers its
 * named parts in the template's name scope. Brushes are read with FindResource when the method
 * runs, so those values are fixed into the theme; the font goes through DynamicResourceExtension
 * and follows later changes to the "NoirFont" resource. The menu item theme adds nested styles
 * that swap the background on hover and selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using MsBtn = MsBox.Avalonia.Dto.ButtonDefinition;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Gives tooltips the card look with a rounded border, and caps their width at 420 so long text
    /// wraps instead of stretching across the screen.
    /// </summary>
    internal ControlTheme BuildToolTipTheme()
    {
        var theme = new ControlTheme(typeof(ToolTip));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, this.FindResource("CardBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, this.FindResource("CardEdge")));
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        // A DynamicResourceExtension is used here rather than FindResource, so the font stays tied
        // to the resource.
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("NoirFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 8, 11, 8)));
        theme.Setters.Add(new Setter(Layoutable.MaxWidthProperty, 420d));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToolTip>((tip, scope) =>
        {
            // The wrapping set here only takes effect because MaxWidth limits the tooltip.
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                TextWrapping = TextWrapping.Wrap
            };
            // Registering the presenter under this part name lets the ToolTip control locate its
            // content host in the template.
            scope.Register("PART_ContentPresenter", presenter);
            // TemplateBinding passes the tooltip's Content and ContentTemplate through, so string
            // and object tips both render.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

            var border = new Border
            {
                CornerRadius = new CornerRadius(7),
                Child = presenter
            };
            // Border takes its brushes, thickness and padding from the tooltip's own properties,
            // so the setters above, or local values on a tooltip, decide the look.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            return border;
        })));
        return theme;
    }

    /// <summary>
    /// Sets WindowManagerAddShadowHint to false, so no shadow hint is passed to the window manager
    /// for the menu popup.
    /// </summary>
    internal ControlTheme BuildContextMenuTheme()
    {
        var theme = new ControlTheme(typeof(ContextMenu));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new DynamicResourceExtension("NoirFont")));
        theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        theme.Setters.Add(new Setter(ContextMenu.WindowManagerAddShadowHintProperty, false));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ContextMenu>((menu, scope) =>
        {
            var items = new ItemsPresenter { Name = "PART_ItemsPresenter" };
            // The ItemsPresenter is registered as PART_ItemsPresenter so the menu's items are
            // placed inside it.
            scope.Register("PART_ItemsPresenter", items);
            items.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            // With Continue mode, Tab moves through the menu items and carries on past the
            // presenter instead of being held inside it.
            KeyboardNavigation.SetTabNavigation(items, KeyboardNavigationMode.Continue);

            // Unlike the tooltip, this border's background and edge come from FindResource when
            // the template runs, not from the ContextMenu's own Background or BorderBrush.
            return new Border
            {
                Background = this.FindResource("CardBrush") as IBrush,
                BorderBrush = this.FindResource("CardEdge") as IBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
                Child = items
            };
        })));
        return theme;
    }

    /// <summary>
    /// Lays each item out as a two-column grid: an 18-wide check mark column, then the header in
    /// the remaining space.
    /// </summary>
    internal ControlTheme BuildMenuItemTheme()
    {
        var theme = new ControlTheme(typeof(MenuItem));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<MenuItem>((item, scope) =>
        {
            var check = new TextBlock
            {
                Text = "✓",
                FontWeight = FontWeight.Bold,
                Foreground = this.FindResource("AmberBrush") as IBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 0);
            // Binding IsVisible to IsChecked shows the mark only on checked items; unchecked items
            // still keep the 18-wide column, so headers stay aligned.
            check.Bind(Visual.IsVisibleProperty, new TemplateBinding(MenuItem.IsCheckedProperty));

            var header = new ContentPresenter
            {
                Name = "PART_HeaderPresenter",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(header, 1);
            scope.Register("PART_HeaderPresenter", header);
            // MenuItem's header comes from HeaderedSelectingItemsControl, so Header and
            // HeaderTemplate are relayed from there.
            header.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedSelectingItemsControl.HeaderProperty));
            header.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedSelectingItemsControl.HeaderTemplateProperty));

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
            grid.Children.Add(check);
            grid.Children.Add(header);

            var border = new Border
            {
                Name = "Bd",
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 7, 10, 7),
                Child = grid
            };
            scope.Register("Bd", border);
            // The border's background follows the item's Background property, which is what lets
            // the nested hover and selected styles below recolour the row.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            return border;
        })));

        // The ":"-prefixed class matches the pointerover pseudo-class of the item this theme is
        // applied to.
        var hover = new Style(x => x.Nesting().Class(":pointerover"));
        hover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A2522)));
        theme.Children.Add(hover);

        // Uses the same opaque brush as hover, so a row highlighted by keyboard selection looks
        // the same as one under the pointer.
        var selected = new Style(x => x.Nesting().Class(":selected"));
        selected.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A2522)));
        theme.Children.Add(selected);

        return theme;
    }
}
