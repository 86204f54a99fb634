using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Media;
using Zalvoza.Core.Health;

namespace Zalvoza.Desktop;

/// <summary>
/// Main shell window. Its chrome is built in code (MainWindow.Layout.cs).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>True when the presenter shows the memory-pressure health card.</summary>
    private static bool IsMemoryPressureCard(ContentPresenter presenter) =>
        presenter.DataContext is HealthCardVm { Source.Id: "memory-pressure" };

    /// <summary>Adds one language entry to the language menu; the entry of
    /// the current language is checked.</summary>
    private void AddLanguageItem(ContextMenu menu, string current, string code, string display)
    {
        var item = new MenuItem
        {
            Header = display,
            IsChecked = string.Equals(code, current, StringComparison.OrdinalIgnoreCase),
        };
        // Each entry captures its own code, so a click switches to that entry's language.
        item.Click += (_, _) => SwitchLanguage(code);
        menu.Items.Add(item);
    }

    /// <summary>Small dimmed heading shown above a group of items.</summary>
    private Control BuildSectionHeader()
    {
        var header = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = this.FindResource("DimBrush") as IBrush,
            Margin = new Thickness(2, 4, 0, 8),
        };
        // The heading sets no text itself; it binds to "Name" on whatever DataContext it
        // inherits, the GroupHeaderVm it is the template of.
        header.Bind(TextBlock.TextProperty, new Binding("Name"));
        return header;
    }

    /// <summary>The view of one group heading in the card list.</summary>
    private Control CreateGroupHeaderView() => BuildSectionHeader();
}
