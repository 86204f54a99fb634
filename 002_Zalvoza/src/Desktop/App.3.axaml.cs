/*
 * Starts the desktop app and holds a single-instance lock for its lifetime. When the lifetime is a
 * classic desktop one, it loads settings, takes a named lock under the policy those settings
 * resolve to, works out the start directory from the command-line arguments, and opens the main
 * window. The lock is released when the app exits, when a timeout stops startup, or when another
 * error escapes. Private helpers build brushes, icon geometries and button control themes, and the
 * themes read application resources by key at the moment they are built.
 */
using System;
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
using Zalvoza.Desktop;

namespace Zalvoza.Desktop;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        // Fills the application from its paired XAML markup, and this must finish before anything
        // reads application resources by key.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes skip the settings, lock and window setup and only reach the base call
        // below.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = AppSettings.Load();

            // The lock is declared outside the try so that both catch blocks and the Exit handler
            // can dispose it, whichever step fails.
            DesktopInstanceLock? instanceLock = null;
            // The lock name joins a fixed prefix with whatever AppIdentity.UserSuffix returns, so
            // two processes only contend when both parts match.
            var mutexName = AppIdentity.MutexPrefix + AppIdentity.UserSuffix();
            try
            {
                // The policy comes from the settings just loaded, so changing those settings
                // changes how a second launch is handled.
                instanceLock = DesktopInstancePolicy.Acquire(AppSettings.ResolveDesktopInstancePolicy(settings), mutexName);
                // Relative arguments can be resolved against the process's current directory,
                // which is captured once here.
                var initialDirectory = CommandLineProjectDirectoryResolver.Resolve(
                    desktop.Args,
                    Environment.CurrentDirectory);

                // The lambda captures the local variable, so it disposes whichever lock was
                // actually acquired, and nothing if Acquire returned null.
                desktop.Exit += (_, _) => instanceLock?.Dispose();
                // The window is created only after the lock and start directory are settled, so a
                // failure above means no window is ever shown.
                desktop.MainWindow = new MainWindow(settings, initialDirectory);
            }
            catch (TimeoutException)
            {
                // A TimeoutException from any step above ends the app with exit code 0 before a
                // main window is assigned, and any lock already taken is released first.
                instanceLock?.Dispose();
                desktop.Shutdown(0);
                // Returning here skips the base call, which is the one path where it does not run.
                return;
            }
            catch
            {
                // Any other failure releases the lock and then rethrows the same exception with
                // its original stack trace.
                instanceLock?.Dispose();
                throw;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Each brush factory returns a new mutable brush on every call, so callers never share one
    /// instance.
    /// </summary>
    private static IBrush CreateStoneBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(0xFF8A827B) };

    private static IBrush CreateCyanBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(0xFF4FC3D9) };

    private static IBrush CreateTealBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(0xFF4FD9B4) };

    private static IBrush CreateGreenBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(0xFF3FA55F) };

    private static FontFamily CreateUiFontFamily() =>
        new FontFamily("Segoe UI");

    /// <summary>
    /// The geometry string is parsed again on every call. Paths that begin with F1 use the nonzero
    /// fill rule, and those without it use the default even-odd rule.
    /// </summary>
    private static Geometry CreateDeviceIcon() =>
        StreamGeometry.Parse("F1 M1.6,8.6 L8.5,8.6 L8.5,10.9 L1.6,10.9 Z M2.1,7.6 L3.3,7.6 L3.3,8.6 L2.1,8.6 Z M8.5,7.6 L15.5,7.6 L15.5,12.3 L8.5,12.3 Z M9.3,6.7 A0.9,0.9 0 0 1 10.2,5.8 L13,5.8 A0.9,0.9 0 0 1 13.9,6.7 L13.9,12.6 A0.9,0.9 0 0 1 13,13.5 L10.2,13.5 A0.9,0.9 0 0 1 9.3,12.6 Z M15.2,7.9 L16.8,6.1 L17.9,7.1 L16.3,8.9 Z M14.7,9.8 L18.7,11.2 A1.1,1.1 0 0 1 19.3,12.6 L17.7,17.3 A1.1,1.1 0 0 1 16.3,18 L13.9,17.2 Z M9.3,14.1 A2.3,2.3 0 1 1 13.9,14.1 A2.3,2.3 0 1 1 9.3,14.1 Z M10.2,14.1 A1.4,1.4 0 1 0 13,14.1 A1.4,1.4 0 1 0 10.2,14.1 Z");

    private static Geometry CreatePinDriveIcon() =>
        StreamGeometry.Parse("F1 M4,15.6 A1.2,1.2 0 0 0 2.8,16.8 L2.8,19.4 A1.2,1.2 0 0 0 4,20.6 L20,20.6 A1.2,1.2 0 0 0 21.2,19.4 L21.2,16.8 A1.2,1.2 0 0 0 20,15.6 Z M17.8,18.1 A0.9,0.9 0 1 1 19.6,18.1 A0.9,0.9 0 1 1 17.8,18.1 Z M7.5,6.9 A4.5,4.5 0 1 1 16.5,6.9 A4.5,4.5 0 1 1 7.5,6.9 Z M8.9,10.6 L12,15.6 L15.1,10.6 Z M10.3,6.9 A1.7,1.7 0 1 0 13.7,6.9 A1.7,1.7 0 1 0 10.3,6.9 Z");

    private static Geometry CreateDomeIcon() =>
        StreamGeometry.Parse("M5,18.6 L5,11.5 A7,7 0 0 1 19,11.5 L19,18.6 M8.5,7.3 L8.5,18.6 M12,4.7 L12,18.6 M15.5,7.3 L15.5,18.6 M3.4,18.6 L20.6,18.6 M12,4.5 A1.3,1.3 0 1 1 12.01,2 A1.3,1.3 0 1 1 12,4.5");

    private static Geometry CreateTrashIcon() =>
        StreamGeometry.Parse("M4,6.2 L20,6.2 M9.4,6.2 L9.4,4.2 L14.6,4.2 L14.6,6.2 M6.3,6.2 L7.4,19.8 A0.9,0.9 0 0 0 8.3,20.6 L15.7,20.6 A0.9,0.9 0 0 0 16.6,19.8 L17.7,6.2 M9.8,9.3 L10.1,17.4 M12,9.3 L12,17.4 M14.2,9.3 L13.9,17.4");

    private static Geometry CreateHeartRingIcon() =>
        StreamGeometry.Parse("F1 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,4.6 A7.4,7.4 0 1 0 12,19.4 A7.4,7.4 0 1 0 12,4.6 Z M12,16.8 C9.6,14.8 7.4,12.9 7.4,10.9 A2.3,2.3 0 0 1 12,9.7 A2.3,2.3 0 0 1 16.6,10.9 C16.6,12.9 14.4,14.8 12,16.8 Z");

    private static Geometry CreateGlobeIcon() =>
        StreamGeometry.Parse("M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 M12,3 A4.2,9 0 1 0 12,21 A4.2,9 0 1 0 12,3 M3,12 L21,12");

    private static Geometry CreateHeartIcon() =>
        StreamGeometry.Parse("F1 M12,21 C4.8,15.2 2,11.4 2,7.9 A4.6,4.6 0 0 1 12,5.6 A4.6,4.6 0 0 1 22,7.9 C22,11.4 19.2,15.2 12,21 Z");

    private static Geometry CreateListPowerIcon() =>
        StreamGeometry.Parse("M3,5.2 L19.5,5.2 M3,9.7 L19.5,9.7 M3,14.2 L12,14.2 M17.5,14.0 L17.5,17.6 M15.1,15.0 A3.8,3.8 0 1 0 19.9,15.0");

    private static Geometry CreateRefreshIcon() =>
        StreamGeometry.Parse("M16,5.1 A8,8 0 1 1 8,5.1 M8,5.1 L4.6,4.8 M8,5.1 L6.6,8.2");

    private static Geometry CreateChatIcon() =>
        StreamGeometry.Parse("M6,4.5 L18,4.5 A3,3 0 0 1 21,7.5 L21,13.5 A3,3 0 0 1 18,16.5 L11.5,16.5 L7,20.2 L7.6,16.5 L6,16.5 A3,3 0 0 1 3,13.5 L3,7.5 A3,3 0 0 1 6,4.5 Z M7.5,9 L16.5,9 M7.5,12.3 L13.5,12.3");

    /// <summary>
    /// Builds a Button theme whose base setters apply in every state. The pointer-over style
    /// replaces only the background, and the disabled style swaps background, foreground and
    /// cursor. Resource values are fetched once, when the theme is built, so later changes to those
    /// resources do not reach it.
    /// </summary>
    private ControlTheme CreateGreenButtonTheme() =>
        new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, this.FindResource("GreenBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF0A1A0E)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7, 14, 7)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, CreateRoundedButtonTemplate()),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    // While the pointer is over the button, this background overrides the base
                    // one, and the base setter applies again when the pointer leaves.
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF3CF579)),
                    }
                },
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, this.FindResource("CardEdge")),
                        new Setter(TemplatedControl.ForegroundProperty, this.FindResource("DimBrush")),
                        new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)),
                    }
                },
            }
        };

    /// <summary>
    /// The template draws a Border with 6-pixel rounded corners whose background and padding follow
    /// the button's own properties through template bindings, so the theme setters reach the
    /// visuals.
    /// </summary>
    private static FuncControlTemplate<Button> CreateRoundedButtonTemplate() =>
        new FuncControlTemplate<Button>((_, scope) =>
        {
            var border = new Border { CornerRadius = new CornerRadius(6) };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Registering the presenter under this name in the template scope lets it be found by
            // that name from the template.
            scope.Register("PART_ContentPresenter", presenter);
            // Content and content template both flow from the button, so text or any other content
            // supplied to it is shown centred inside the border.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

            border.Child = presenter;
            return border;
        });

    /// <summary>
    /// Starts from the theme stored under FixButton. If that lookup finds nothing, the cast gives
    /// null and this theme stands on its own setters.
    /// </summary>
    private ControlTheme CreateAquaButtonTheme() =>
        new ControlTheme(typeof(Button))
        {
            BasedOn = (ControlTheme?)this.FindResource("FixButton"),
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, this.FindResource("AquaBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF04211A)),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    // Only the background changes on hover, and every other property comes from
                    // the base theme or the setters above.
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF6FE5C6)),
                    }
                },
            }
        };

    /// <summary>
    /// The base background is fully transparent because its alpha byte is zero, so the button shows
    /// whatever is behind it until it is hovered.
    /// </summary>
    private ControlTheme CreateGhostButtonTheme() =>
        new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, this.FindResource("TextBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, CreateGhostButtonTemplate()),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    // Hover paints a solid fill over the transparent base.
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A2522)),
                    }
                },
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.ForegroundProperty, this.FindResource("DimBrush")),
                        new Setter(Visual.OpacityProperty, 0.5),
                        new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)),
                    }
                },
            }
        };
}
