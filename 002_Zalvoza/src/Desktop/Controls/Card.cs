/*
 * Defines code-built control themes for buttons, flat buttons, toggle rows and expanders. Each
 * theme sets a few plain setters and supplies a template built in code. Colours are read once from
 * application resources when the theme is constructed, so Application.Current and those keys must
 * be set up first. ExpanderTheme uses a toggle whose theme comes from the "SectionExpanderToggle"
 * resource; CheckBoxTheme targets ToggleButton and draws the same chevron-plus-header row such a
 * toggle would need.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zalvoza.Desktop.Controls;

/// <summary>
/// Button theme: rounded, proper padding, pointer cursor, theme border.
/// </summary>
public class ButtonTheme : ControlTheme
{
    public ButtonTheme()
    {
        TargetType = typeof(Button);
        // The hand cursor signals clickability because the template below draws no default button
        // chrome.
        Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // FindResource runs here, at construction, so the brush is fixed then rather than tracking
        // later resource changes.
        Add(new Setter
        {
            Property = Button.BackgroundProperty,
            Value = Application.Current!.FindResource("BgBrush")
        });
        // A 6-unit bottom margin spaces consecutive buttons when they are stacked vertically.
        Add(new Setter(Button.MarginProperty, new Thickness(0, 0, 0, 6)));
        Add(new Setter(Button.TemplateProperty, new FuncControlTemplate<Button>(
            (_, scope) =>
            {
                var border = new Border();
                // Border and background are template-bound, so any change to the button's own
                // properties, including the hover style below, reaches the drawn border.
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(Button.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                border.SetValue(Border.PaddingProperty, new Thickness(10, 7, 10, 7));
                border.Bind(Border.BackgroundProperty, new TemplateBinding(Button.BackgroundProperty));
                // The PART_ContentPresenter name, registered in the template scope, is how the
                // button finds the presenter that shows its content.
                border.Child = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [~ContentPresenter.ContentProperty] = new TemplateBinding(Button.ContentProperty),
                    [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(Button.ContentTemplateProperty),
                    [ContentPresenter.HorizontalContentAlignmentProperty] = HorizontalAlignment.Left
                }.RegisterInNameScope(scope);
                return border;
            })));

        // Hover highlight
        Add(new Style(s => s.Nesting().Class(":pointerover"))
        {
            Setters = { new Setter(Button.BackgroundProperty,
                Application.Current!.FindResource("CardBrush")) }
        });
    }
}

/// <summary>
/// Flat button theme: transparent background, pointer cursor, no border.
/// </summary>
public class PlainButtonTheme : ControlTheme
{
    public PlainButtonTheme()
    {
        TargetType = typeof(Button);
        Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        // Transparent rather than no background keeps the whole presenter area receiving pointer
        // input while drawing nothing.
        Add(new Setter(Button.BackgroundProperty, Brushes.Transparent));
        Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // The template is a bare presenter with no border or padding, so the button takes the size
        // of its content.
        Add(new Setter(Button.TemplateProperty, new FuncControlTemplate<Button>(
            (_, scope) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [~ContentPresenter.BackgroundProperty] = new TemplateBinding(Button.BackgroundProperty),
                [~ContentPresenter.ContentProperty] = new TemplateBinding(Button.ContentProperty),
                [~ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(Button.HorizontalContentAlignmentProperty)
            }.RegisterInNameScope(scope))));
    }
}

/// <summary>
/// Checkbox theme: proper spacing, pointer cursor.
/// </summary>
public class CheckBoxTheme : ControlTheme
{
    public CheckBoxTheme()
    {
        TargetType = typeof(ToggleButton);
        Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        Add(new Setter(ToggleButton.BackgroundProperty, Brushes.Transparent));
        Add(new Setter(ToggleButton.TemplateProperty, new FuncControlTemplate<ToggleButton>(
            (_, scope) =>
            {
                // The transparent background makes the padded area around the chevron and text
                // respond to clicks too.
                var border = new Border
                {
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2, 6, 2, 6)
                };
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                // The chevron sits in a fixed 18-unit column, so header text starts at the same
                // offset whether it shows ▸ or ▾.
                panel.Children.Add(new TextBlock
                {
                    Name = "Chevron",
                    Text = "▸",
                    Width = 18,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current!.FindResource("DimBrush") as IBrush
                }.RegisterInNameScope(scope));
                panel.Children.Add(new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [ContentPresenter.VerticalAlignmentProperty] = VerticalAlignment.Center,
                    [~ContentPresenter.ContentProperty] = new TemplateBinding(Button.ContentProperty),
                    [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(Button.ContentTemplateProperty)
                }.RegisterInNameScope(scope));
                border.Child = panel;
                return border;
            })));
        // Chevron indicator
        Add(new Style(s => s.Nesting().Class(":checked").Template().OfType<TextBlock>().Name("Chevron"))
        {
            Setters = { new Setter(TextBlock.TextProperty, "▾") }
        });
    }
}

/// <summary>
/// Expander theme: toggle header above an indented content presenter.
/// </summary>
public class ExpanderTheme : ControlTheme
{
    public ExpanderTheme()
    {
        TargetType = typeof(Expander);
        Add(new Setter(Expander.MarginProperty, new Thickness(0, 10, 0, 0)));
        Add(new Setter
        {
            Property = Expander.ForegroundProperty,
            Value = Application.Current!.FindResource("TextBrush")
        });
        Add(new Setter(Expander.TemplateProperty, new FuncControlTemplate<Expander>(
            (_, scope) =>
            {
                var panel = new StackPanel();
                // If the resource is missing or isn't a ControlTheme, the as-cast gives null and
                // the toggle keeps its default look.
                panel.Children.Add(new ToggleButton
                {
                    Name = "Toggle",
                    Theme = Application.Current!.FindResource("SectionExpanderToggle") as ControlTheme,
                    [~ToggleButton.IsCheckedProperty] = new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay },
                    [~ContentControl.ContentProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty),
                    [~ContentControl.ContentTemplateProperty] = new TemplateBinding(Expander.HeaderTemplateProperty)
                }.RegisterInNameScope(scope));
                panel.Children.Add(new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    Margin = new Thickness(18, 2, 0, 6),
                    [~Visual.IsVisibleProperty] = new TemplateBinding(Expander.IsExpandedProperty),
                    [~ContentPresenter.ContentProperty] = new TemplateBinding(Expander.ContentProperty),
                    [~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(Expander.ContentTemplateProperty)
                }.RegisterInNameScope(scope));
                return panel;
            })));
    }
}
