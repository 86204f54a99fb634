/*
 * Builds, in code, the control themes that give scroll bars a slim look: a track bound to the
 * scroll bar's range, two invisible page buttons either side of it, and a rounded thumb whose
 * opacity rises on hover and press. CreateScrollBarTheme picks a vertical or horizontal template
 * by pseudo-class, and both paths go through CreateScrollTrack. That method and CreatePageButton
 * look up the thumb and page themes by the keys "NoirScrollThumb" and "NoirScrollPage", so themes
 * under those keys, plus "DimBrush", must be resolvable whenever a scroll bar applies its
 * template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Zalvoza.Desktop.ViewModels;
using Zalvoza.Desktop.Views;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    private ControlTheme CreateScrollThumbTheme()
    {
        var theme = new ControlTheme(typeof(Thumb));
        theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Thumb>((_, scope) =>
        {
            // The bar is named and registered so the nested styles below can select it inside the
            // template.
            var bar = new Border { Name = "Bar" };
            scope.Register("Bar", bar);
            bar.SetValue(Border.BackgroundProperty, this.FindResource("DimBrush"), BindingPriority.Template);
            bar.SetValue(Border.CornerRadiusProperty, new CornerRadius(4), BindingPriority.Template);
            // Template priority lets the :pointerover and :pressed style setters override this
            // 0.35 resting opacity.
            bar.SetValue(Visual.OpacityProperty, 0.35, BindingPriority.Template);
            bar.SetValue(Layoutable.MarginProperty, new Thickness(2), BindingPriority.Template);
            return bar;
        })));
        theme.Add(new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Bar"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.7) }
        });
        theme.Add(new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Bar"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.9) }
        });
        return theme;
    }

    private static ControlTheme CreateScrollPageTheme()
    {
        var theme = new ControlTheme(typeof(RepeatButton));
        // Stretching lets each page button fill the whole track space on its side of the thumb.
        theme.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        theme.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RepeatButton>((_, _) =>
        {
            var area = new Border();
            // Fully transparent rather than null, because a null background is not hit-testable
            // and clicks on the empty track would not page.
            area.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            return area;
        })));
        return theme;
    }

    private ControlTheme CreateScrollBarTheme()
    {
        var theme = new ControlTheme(typeof(ScrollBar));
        // Each orientation pseudo-class supplies its own template and a fixed 10-pixel thickness
        // across the bar.
        theme.Add(new Style(x => x.Nesting().Class(":vertical"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ScrollBar>((_, scope) => CreateScrollTrack(scope, true))),
            }
        });
        theme.Add(new Style(x => x.Nesting().Class(":horizontal"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 10d),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ScrollBar>((_, scope) => CreateScrollTrack(scope, false))),
            }
        });
        return theme;
    }

    private Track CreateScrollTrack(INameScope scope, bool vertical)
    {
        var track = new Track();
        track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
        track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
        // Only Value is two-way, so dragging the thumb or paging writes the new position back to
        // the scroll bar.
        track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay });
        track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty));
        track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty));
        // Reversing a vertical track puts the minimum at the top, so the value grows downward.
        if (vertical)
            track.SetValue(Track.IsDirectionReversedProperty, true, BindingPriority.Template);

        // The PART_ names are registered in the template scope so the scroll bar can find the
        // buttons and wire up paging.
        track.SetValue(Track.DecreaseButtonProperty, CreatePageButton(scope, "PART_PageUpButton"), BindingPriority.Template);
        track.SetValue(Track.IncreaseButtonProperty, CreatePageButton(scope, "PART_PageDownButton"), BindingPriority.Template);

        var thumb = new Thumb();
        track.Thumb = thumb;
        thumb.SetValue(StyledElement.ThemeProperty, this.FindResource("NoirScrollThumb"), BindingPriority.Template);
        // A 24-pixel floor along the scroll axis keeps the thumb grabbable when the viewport is
        // tiny compared with the range.
        thumb.SetValue(vertical ? Layoutable.MinHeightProperty : Layoutable.MinWidthProperty, 24d, BindingPriority.Template);
        return track;
    }

    private RepeatButton CreatePageButton(INameScope scope, string name)
    {
        var button = new RepeatButton { Name = name };
        scope.Register(name, button);
        button.SetValue(StyledElement.ThemeProperty, this.FindResource("NoirScrollPage"), BindingPriority.Template);
        // Keeping page buttons unfocusable stops a track click from taking keyboard focus from the
        // scrolled content.
        button.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
        return button;
    }
}
