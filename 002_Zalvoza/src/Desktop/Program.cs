/*
 * Starts the desktop app: configures Avalonia for App with platform detection and trace logging,
 * then runs it.
 */
using Avalonia;

namespace Zalvoza.Desktop;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
