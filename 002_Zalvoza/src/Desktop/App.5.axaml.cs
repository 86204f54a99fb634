using Avalonia;

namespace Zalvoza.Desktop;

public partial class App : Avalonia.Application
{
}
