using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

/// <summary>
/// Every Zalvoza message goes through here, in the application's own look
/// instead of an OS message box: a BgBrush window with TextBrush text and a
/// right-aligned row of ToolButton buttons. Each dialog is modal to its owner.
/// </summary>
internal static class NoirDialog
{
    /// <summary>Single "OK" button for informational moments.</summary>
    public static async Task InfoAsync(Window owner, string message, string? title = null)
    {
        var (win, buttons) = Build(message, title);
        // OK is both default and cancel, so Enter and Escape each just close the dialog.
        buttons.Children.Add(MakeButton("OK", isDefault: true, isCancel: true, onClick: win.Close));
        await win.ShowDialog(owner);
    }

    /// <summary>Yes/No; Escape is always No. With <paramref name="danger"/> the action
    /// cannot be taken back lightly, so No is Enter's button and Yes is painted red.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string message, string? title = null,
        bool danger = false)
    {
        var (win, buttons) = Build(message, title);
        // Closing through the title bar leaves result false, the same as No.
        bool result = false;
        var yes = MakeButton(Strings.GuiBtnYes, isDefault: !danger, isCancel: false,
            onClick: () => { result = true; win.Close(); }, danger ? App.Res<IBrush>("RedBrush") : null);
        var no = MakeButton(Strings.GuiBtnNo, isDefault: danger, isCancel: true,
            onClick: () => { result = false; win.Close(); });
        // The left margin spaces No away from Yes.
        no.Margin = new Thickness(10, 0, 0, 0);
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>One button per label. Returns the 0-based index of the
    /// chosen label, <c>-1</c> if the user closed the window otherwise. The first
    /// label is Enter's button, the last Escape's. <paramref name="accents"/> optionally colours a
    /// label's text (index-aligned).</summary>
    public static async Task<int> ChooseAsync(Window owner, string message, string? title, string[] labels,
        IBrush?[]? accents = null)
    {
        var (win, buttons) = Build(message, title);
        // This stays -1 when the window is closed without a button.
        int result = -1;
        int last = labels.Length - 1;
        for (int i = 0; i < labels.Length; i++)
        {
            // idx is a per-iteration copy, so each click handler reports its own index.
            int idx = i;
            // Labels without a matching accents entry keep the theme's foreground.
            var accent = accents is not null && i < accents.Length ? accents[i] : null;
            var button = MakeButton(labels[i], isDefault: i == 0, isCancel: i == last,
                onClick: () => { result = idx; win.Close(); }, accent);
            if (i > 0) button.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(button);
        }
        await win.ShowDialog(owner);
        return result;
    }

    private static Button MakeButton(string content, bool isDefault, bool isCancel, Action onClick,
        IBrush? foreground = null)
    {
        var button = new Button
        {
            Content = content,
            Theme = App.Res<ControlTheme>("ToolButton"),
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        if (foreground is not null) button.Foreground = foreground;
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>The shared dialog chrome: message body + right-aligned button row.</summary>
    private static (Window win, StackPanel buttons) Build(string message, string? title)
    {
        var messageText = new TextBlock
        {
            Text = message,
            Foreground = App.Res<IBrush>("TextBrush"),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };

        var stack = new StackPanel { Margin = new Thickness(26) };
        stack.Children.Add(messageText);
        stack.Children.Add(buttons);

        var win = new Window
        {
            Title = title ?? Strings.GuiMsgTitleZalvoza,
            Content = stack,
            Background = App.Res<IBrush>("BgBrush"),
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            MinWidth = 320
        };
        return (win, buttons);
    }
}
