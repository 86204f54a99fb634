/*
 * Builds the desktop application: it loads the paired XAML, opens the main window under the
 * classic desktop lifetime, and constructs Button control themes in code. The theme factories
 * resolve named resources through FindResource at the moment they run, so the resources they name
 * must already be loaded. Each bordered or link theme supplies a function template, which builds a
 * fresh visual tree for every button it styles.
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
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Zalvoza.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Loads the XAML markup for this class, which is where resources such as the brushes and base
    /// themes looked up below can come from.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();

        // Only the classic desktop lifetime gets a main window; under any other lifetime no window
        // is assigned here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
    }

    /// <summary>
    /// Parses a color string into an immutable brush; a string Color.Parse cannot read throws.
    /// </summary>
    private static IBrush SolidBrush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Captures the resource key so that every button using this template gets its border brush
    /// from the same key.
    /// </summary>
    private IControlTemplate CreateBorderedButtonTemplate(string borderBrushKey) =>
        new FuncControlTemplate<Button>((_, scope) => BuildBorderedButtonTemplate(borderBrushKey, scope));

    private Control BuildBorderedButtonTemplate(string borderBrushKey, INameScope scope)
    {
        // The presenter is registered in the template's name scope under PART_ContentPresenter,
        // and its template bindings pass the button's Content and ContentTemplate through to it.
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }.RegisterInNameScope(scope);

        // Background and Padding follow the button through template bindings, but BorderBrush is
        // looked up once when the tree is built and does not track the button's BorderBrush; a
        // value that isn't an IBrush leaves it null.
        return new Border
        {
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            CornerRadius = new CornerRadius(6),
            BorderBrush = this.FindResource(borderBrushKey) as IBrush,
            BorderThickness = new Thickness(1),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = presenter
        };
    }

    /// <summary>
    /// Starts from the ToolButton theme's setters and replaces only the background and foreground.
    /// </summary>
    private ControlTheme CreateMeterToolButtonTheme() => new ControlTheme(typeof(Button))
    {
        BasedOn = this.FindResource("ToolButton") as ControlTheme,
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, this.FindResource("MeterBaseBrush")),
            new Setter(TemplatedControl.ForegroundProperty, SolidBrush("#FF0A1A0E"))
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover"))
            {
                // While the pointer is over the button, this nested style swaps in a different
                // background.
                Setters = { new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#FF52BC74")) }
            }
        }
    };

    /// <summary>
    /// Has no BasedOn, so it sets the full look itself, including a template whose border uses the
    /// same CyanBrush resource as the foreground.
    /// </summary>
    private ControlTheme CreateOutlineButtonTheme() => new ControlTheme(typeof(Button))
    {
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.ForegroundProperty, this.FindResource("CyanBrush")),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            new Setter(TemplatedControl.TemplateProperty, CreateBorderedButtonTemplate("CyanBrush"))
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#FF13333B")) }
            }
        }
    };

    /// <summary>
    /// Shared builder for FixButton variants: backgroundKey names a resource, while foreground and
    /// hoverBackground are literal color strings passed to SolidBrush.
    /// </summary>
    private ControlTheme CreateFixButtonVariantTheme(string backgroundKey, string foreground, string hoverBackground) =>
        new ControlTheme(typeof(Button))
        {
            BasedOn = this.FindResource("FixButton") as ControlTheme,
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, this.FindResource(backgroundKey)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(foreground)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6))
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    Setters = { new Setter(TemplatedControl.BackgroundProperty, SolidBrush(hoverBackground)) }
                }
            }
        };

    /// <summary>
    /// For example, this call takes its background from the CyanBrush resource and parses the two
    /// color strings for the text and hover background.
    /// </summary>
    private ControlTheme CreateCyanFixButtonTheme() =>
        CreateFixButtonVariantTheme("CyanBrush", "#FF06232A", "#FF6FD3E5");

    private ControlTheme CreateAquaFixButtonTheme() =>
        CreateFixButtonVariantTheme("AquaBrush", "#FF04211A", "#FF6FE5C6");

    /// <summary>
    /// The template is a bare ContentPresenter with no border; its transparent background keeps the
    /// whole content area hit-testable, so the hover state and clicks register over empty space.
    /// </summary>
    private ControlTheme CreateLinkButtonTheme() => new ControlTheme(typeof(Button))
    {
        Setters =
        {
            new Setter(TemplatedControl.ForegroundProperty, this.FindResource("DimBrush")),
            new Setter(TemplatedControl.FontSizeProperty, 11d),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, scope) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                Background = Brushes.Transparent,
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty)
            }.RegisterInNameScope(scope)))
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover"))
            {
                // The hover style changes the text brush rather than the background, and the
                // disabled style below halves the opacity and restores the arrow cursor.
                Setters = { new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")) }
            },
            new Style(x => x.Nesting().Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.5),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
                }
            }
        }
    };
}
