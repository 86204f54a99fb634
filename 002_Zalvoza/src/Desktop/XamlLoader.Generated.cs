/*
 * Builds the window's drawn decorations in code: an underlay holding the frame border and a title
 * bar that serves as the drag handle, an overlay with the title text and the minimize, maximize
 * and close buttons, and a fullscreen popover with the title and its own close button. Build_79 is
 * the entry point and assembles the tree, using CreateTitleText and CreateCaptionButton for the
 * repeated pieces. Register gives each named element its name and adds it to one shared name
 * scope, so the PART_ elements can be found by name later. Sizes, visibility and title follow
 * WindowDrawnDecorations properties through template bindings, and brushes and themes are read
 * once from application resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Zalvoza.Desktop
{
    public partial class App : Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// The glyphs are path markup strings. Each button parses its own Geometry from one of
            /// them, so no two buttons share a geometry instance.
            /// </summary>
            private const string MinimizeGlyph = "M2048 1229v-205h-2048v205h2048z";
            private const string MaximizeGlyph = "M2048 2048v-2048h-2048v2048h2048zM1843 1843h-1638v-1638h1638v1638z";
            private const string CloseGlyph = "M1169 1024l879 -879l-145 -145l-879 879l-879 -879l-145 145l879 879l-879 879l145 145l879 -879l879 879l145 -145z";

            /// <summary>
            /// Returns a WindowDrawnDecorationsContent typed as object. It uses the caller's name
            /// scope if the service provider supplies one, and otherwise creates a scope and
            /// attaches it to the content.
            /// </summary>
            public static object Build_79(IServiceProvider serviceProvider)
            {
                var content = new WindowDrawnDecorationsContent();
                // A null serviceProvider also ends up here with a null scope, because ?. yields
                // null. A new scope is then made, so Register never receives a null scope.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;
                if (nameScope == null)
                {
                    nameScope = new NameScope();
                    // Attaching the new scope to the content lets names registered below be looked
                    // up from the content.
                    NameScope.SetNameScope(content, nameScope);
                }

                // Underlay: window frame and draggable title bar.
                var underlayWrapper = new Panel();
                content.Underlay = underlayWrapper;
                Register(nameScope, underlayWrapper, "PART_UnderlayWrapper");

                var windowBorder = new Border();
                underlayWrapper.Children.Add(windowBorder);
                Register(nameScope, windowBorder, "PART_WindowBorder");
                windowBorder.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent), BindingPriority.Template);
                // The TemplateBinding makes the frame width track FrameThickness on the templated
                // parent instead of being fixed here.
                windowBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(WindowDrawnDecorations.FrameThicknessProperty));
                // If the CardEdge resource is missing, FindStaticResource returns null and the
                // border is drawn without a brush.
                windowBorder.SetValue(Border.BorderBrushProperty, FindStaticResource<IBrush>("CardEdge"), BindingPriority.Template);
                // With hit testing off, the frame border takes no pointer input, so input goes to
                // elements beneath it.
                windowBorder.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

                var titleBar = new Panel();
                underlayWrapper.Children.Add(titleBar);
                Register(nameScope, titleBar, "PART_TitleBar");
                titleBar.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                titleBar.Bind(Layoutable.HeightProperty, new TemplateBinding(WindowDrawnDecorations.TitleBarHeightProperty));
                // A non-null Background makes Avalonia hit-test the whole panel area, which the
                // drag-handle role needs. A null background would let clicks fall through.
                titleBar.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Black), BindingPriority.Template);
                titleBar.Bind(Visual.IsVisibleProperty, new TemplateBinding(WindowDrawnDecorations.HasTitleBarProperty));
                titleBar.SetValue(WindowDecorationProperties.ElementRoleProperty, WindowDecorationsElementRole.TopBarDragHandle, BindingPriority.Template);

                // Overlay: title text and caption buttons.
                var overlayWrapper = new Panel();
                content.Overlay = overlayWrapper;
                Register(nameScope, overlayWrapper, "PART_OverlayWrapper");

                var titleTextPanel = new Panel();
                overlayWrapper.Children.Add(titleTextPanel);
                Register(nameScope, titleTextPanel, "PART_TitleTextPanel");
                titleTextPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                titleTextPanel.Bind(Layoutable.HeightProperty, new TemplateBinding(WindowDrawnDecorations.TitleBarHeightProperty));
                // Hit testing is off so the title text does not capture input meant for the
                // drag-handle title bar in the underlay.
                titleTextPanel.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
                titleTextPanel.Bind(Visual.IsVisibleProperty, new TemplateBinding(WindowDrawnDecorations.HasTitleBarProperty));
                // The title TextBlock is built fresh for each use because a control can have only
                // one visual parent.
                titleTextPanel.Children.Add(CreateTitleText());

                var overlayPanel = new StackPanel();
                overlayWrapper.Children.Add(overlayPanel);
                Register(nameScope, overlayPanel, "PART_OverlayPanel");
                overlayPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                overlayPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
                overlayPanel.Bind(Layoutable.HeightProperty, new TemplateBinding(WindowDrawnDecorations.TitleBarHeightProperty));
                overlayPanel.Bind(Visual.IsVisibleProperty, new TemplateBinding(WindowDrawnDecorations.HasTitleBarProperty));
                // In the horizontal, right-aligned stack the buttons run minimize, maximize, close
                // from left to right, in the order they are added below.
                overlayPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);

                overlayPanel.Children.Add(CreateCaptionButton(nameScope, "PART_MinimizeButton", WindowDecorationsElementRole.MinimizeButton, MinimizeGlyph, false));
                // Only the maximize button names its glyph path, as RestoreButtonPath, so that
                // path can be found through the name scope. The other paths get no name.
                overlayPanel.Children.Add(CreateCaptionButton(nameScope, "PART_MaximizeButton", WindowDecorationsElementRole.MaximizeButton, MaximizeGlyph, false, "RestoreButtonPath"));
                overlayPanel.Children.Add(CreateCaptionButton(nameScope, "PART_CloseButton", WindowDecorationsElementRole.CloseButton, CloseGlyph, true));

                // Fullscreen popover: system bar with title and close button.
                var fullscreenPopover = new Panel();
                content.FullscreenPopover = fullscreenPopover;
                // The popover uses DefaultTitleBarHeight and has no HasTitleBar binding, so it
                // keeps its height and visibility even when the regular title bar is resized or
                // hidden.
                fullscreenPopover.Bind(Layoutable.HeightProperty, new TemplateBinding(WindowDrawnDecorations.DefaultTitleBarHeightProperty));
                fullscreenPopover.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                fullscreenPopover.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Black), BindingPriority.Template);
                fullscreenPopover.SetValue(WindowDecorationProperties.ElementRoleProperty, WindowDecorationsElementRole.SystemBar, BindingPriority.Template);
                fullscreenPopover.Children.Add(CreateTitleText());

                // The popover is a plain Panel, so its children overlap. Aligning the close button
                // right keeps it apart from the title text, which sits at the left behind a
                // 12-unit margin.
                var popoverCloseButton = CreateCaptionButton(nameScope, "PART_PopoverCloseButton", WindowDecorationsElementRole.CloseButton, CloseGlyph, true);
                popoverCloseButton.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
                fullscreenPopover.Children.Add(popoverCloseButton);

                return content;
            }

            /// <summary>
            /// The text is bound to the decorations' Title. The font family uses
            /// GetResourceObservable, so it follows later changes to NoirFont, while the foreground
            /// brush is a one-time lookup.
            /// </summary>
            private static TextBlock CreateTitleText()
            {
                var titleText = new TextBlock();
                titleText.Bind(TextBlock.TextProperty, new TemplateBinding(WindowDrawnDecorations.TitleProperty));
                titleText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                titleText.SetValue(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0), BindingPriority.Template);
                titleText.SetValue(TextBlock.FontSizeProperty, 12d, BindingPriority.Template);
                titleText.Bind(TextBlock.FontFamilyProperty, titleText.GetResourceObservable("NoirFont"), BindingPriority.Template);
                titleText.SetValue(TextBlock.ForegroundProperty, FindStaticResource<IBrush>("DimBrush"), BindingPriority.Template);
                return titleText;
            }

            /// <summary>
            /// Builds one caption button: it registers the name, applies the NoirCaptionButton
            /// theme and the element role, and puts the glyph in a Viewbox. glyphName is optional
            /// and names the inner path when given.
            /// </summary>
            private static Button CreateCaptionButton(INameScope nameScope, string name, WindowDecorationsElementRole role, string glyph, bool isClose, string glyphName = null)
            {
                var button = new Button();
                Register(nameScope, button, name);
                button.SetValue(StyledElement.ThemeProperty, FindStaticResource<ControlTheme>("NoirCaptionButton"), BindingPriority.Template);
                // Only the close button overrides background and border brush. The others keep
                // whatever the theme gives them.
                if (isClose)
                {
                    button.SetValue(TemplatedControl.BackgroundProperty, FindStaticResource<IBrush>("RedBrush"), BindingPriority.Template);
                    button.SetValue(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(Color.FromUInt32(0xFF8E0B20)), BindingPriority.Template);
                }
                button.SetValue(WindowDecorationProperties.ElementRoleProperty, role, BindingPriority.Template);

                var viewbox = new Viewbox();
                button.Content = viewbox;
                // The Viewbox is fixed at width 10, and the path stretches UniformToFill inside
                // it, so each glyph is scaled to that width whatever its raw coordinate range.
                viewbox.SetValue(Layoutable.WidthProperty, 10d, BindingPriority.Template);

                var path = new Path();
                viewbox.Child = path;
                if (glyphName != null)
                {
                    Register(nameScope, path, glyphName);
                }
                path.SetValue(Shape.StretchProperty, Stretch.UniformToFill, BindingPriority.Template);
                path.SetValue(Shape.FillProperty, FindStaticResource<IBrush>("TextBrush"), BindingPriority.Template);
                path.SetValue(Path.DataProperty, Geometry.Parse(glyph), BindingPriority.Template);

                return button;
            }

            /// <summary>
            /// Sets the element's Name and registers it under the same name, so lookups by name and
            /// the Name property agree. The eleven names used in Build_79 are all distinct.
            /// </summary>
            private static void Register(INameScope nameScope, StyledElement element, string name)
            {
                element.Name = name;
                nameScope.Register(name, element);
            }

            /// <summary>
            /// Resolves a resource once, at build time. It returns null when there is no
            /// Application.Current, when the key is absent, or when the value is not a T. Later
            /// changes to the resource are not picked up.
            /// </summary>
            private static T FindStaticResource<T>(string key) where T : class
            {
                return Application.Current?.FindResource(key) as T;
            }
        }
    }
}
