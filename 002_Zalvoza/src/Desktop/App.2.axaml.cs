using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Zalvoza.Desktop;

/// <summary>Application root; loads the dark theme resources and styles from App.axaml.</summary>
public partial class App : Application
{
	/// <summary>
	/// Populates the XAML-declared palette, control themes and styles before any window is created.
	/// </summary>
	public override void Initialize()
	{
		// Without this load, StaticResource lookups for brushes and templates fail at runtime.
		AvaloniaXamlLoader.Load(this);
	}
}
