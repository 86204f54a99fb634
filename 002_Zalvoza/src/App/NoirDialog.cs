using System.Windows;
using System.Windows.Controls;

namespace Zalvoza.App;

/// <summary>
/// Every Zalvoza message goes through here, in the application's own look
/// instead of an OS message box: a BgBrush window with TextBrush text and a
/// right-aligned row of ToolButton buttons.
/// </summary>
internal static class NoirDialog
{
    /// <summary>Single "OK" button for informational moments, in the same
    /// look as <see cref="Confirm"/>/<see cref="Choose"/> instead of WPF's
    /// default <see cref="MessageBox"/> chrome.</summary>
    public static void Info(Window? owner, string message, string? title = null)
    {
        var (win, buttons) = Build(owner, message, title);
        // OK is both default and cancel, so Enter and Escape each just close the dialog.
        buttons.Children.Add(MakeButton("OK", isDefault: true, isCancel: true,
            onClick: win.Close));
        win.ShowDialog();
    }

    /// <summary>Yes/No. <paramref name="defaultAffirmative"/> picks whether Yes or No is
    /// Enter's button; Escape is always No.</summary>
    public static bool Confirm(Window? owner, string message, string? title = null,
        bool defaultAffirmative = true)
    {
        var (win, buttons) = Build(owner, message, title);
        // Closing through the title bar leaves result false, the same as No.
        bool result = false;
        var yes = MakeButton(Zalvoza.Core.Resources.Strings.GuiBtnYes, isDefault: defaultAffirmative, isCancel: false,
            onClick: () => { result = true; win.Close(); });
        var no = MakeButton(Zalvoza.Core.Resources.Strings.GuiBtnNo, isDefault: !defaultAffirmative, isCancel: true,
            onClick: () => { result = false; win.Close(); });
        // The left margin spaces No away from Yes.
        no.Margin = new Thickness(10, 0, 0, 0);
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        win.ShowDialog();
        return result;
    }

    /// <summary>One button per label. Returns the 0-based index of the
    /// chosen label, <c>-1</c> if the user closed the window otherwise. The first
    /// label is Enter's button, the last Escape's. <paramref name="accents"/> optionally colours a
    /// label's text (index-aligned).</summary>
    public static int Choose(Window? owner, string message, string title, string[] labels,
        System.Windows.Media.Brush?[]? accents = null)
    {
        var (win, buttons) = Build(owner, message, title);
        // This stays -1 when the window is closed without a button. With an empty labels array no
        // buttons exist, so that is the only outcome.
        int result = -1;
        // With a single label, that one button is both Enter's and Escape's.
        int last = labels.Length - 1;
        for (int i = 0; i < labels.Length; i++)
        {
            // idx is a per-iteration copy, so each click handler reports its own index rather than
            // the final loop value.
            int idx = i;
            // Labels without a matching accents entry keep the style's foreground.
            var accent = accents is not null && i < accents.Length ? accents[i] : null;
            var button = MakeButton(labels[i], isDefault: i == 0, isCancel: i == last,
                onClick: () => { result = idx; win.Close(); }, accent);
            if (i > 0) button.Margin = new Thickness(10, 0, 0, 0);
            buttons.Children.Add(button);
        }
        win.ShowDialog();
        return result;
    }

    private static Button MakeButton(string content, bool isDefault, bool isCancel, Action onClick,
        System.Windows.Media.Brush? foreground = null)
    {
        var button = new Button
        {
            Content = content,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            MinWidth = 96,
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        if (foreground is not null) button.Foreground = foreground;
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>The shared dialog chrome: message body + right-aligned button row.</summary>
    private static (Window win, StackPanel buttons) Build(Window? owner, string message, string? title)
    {
        // FindResource throws if BgBrush or TextBrush is missing from the application resources.
        var body = (System.Windows.Media.Brush)Application.Current.FindResource("BgBrush");
        var text = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush");

        var messageText = new TextBlock
        {
            Text = message,
            Foreground = text,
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
            Title = title ?? Zalvoza.Core.Resources.Strings.GuiMsgTitleZalvoza,
            Owner = owner,
            Content = stack,
            Background = body,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            MinWidth = 320
        };
        return (win, buttons);
    }
}
