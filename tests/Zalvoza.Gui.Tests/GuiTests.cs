using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;
using Zalvoza.Core.Update;
using Zalvoza.Desktop;

namespace Zalvoza.Gui.Tests;

/// <summary>The GUI's windows, headless, as the program wires them, under a home made in a temp folder.</summary>
public sealed class GuiTests : IDisposable
{
    // One headless session for every GUI test; each dispatch gets a fresh App with the program's resources.
    static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    static readonly string[] Vars = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CONFIG_DIRS", "XDG_CURRENT_DESKTOP"];
    readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    readonly string _root = Directory.CreateTempSubdirectory("zalvoza-gui-").FullName;
    string Home => Path.Combine(_root, "home");

    public GuiTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Path.Combine(_root, "etc"));
        // No update check over the network from a test.
        new UserSettings { UpdateCheck = UpdateCheck.ModeKey(UpdateCheckMode.Manual) }.Save();
    }

    public void Dispose()
    {
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
        Directory.Delete(_root, recursive: true);
    }

    static void Ui(Func<Task> test) => Session.Value.Dispatch(async () => { await test(); return 0; }, default).GetAwaiter().GetResult();

    /// <summary>Waits on the UI thread, up to 30 s, for what the window's background work shows.</summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static string Write(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Fact]
    public void MainWindowShowsTheHealthRunAsScoreSummaryAndCards() => Ui(async () =>
    {
        var w = new MainWindow();
        w.Show();
        var score = w.FindControl<TextBlock>("ScoreText")!;
        await Until(() => score.Text != "…");
        Assert.InRange(int.Parse(score.Text!), 0, 100);
        Assert.NotEqual(Strings.GuiMainScanning, w.FindControl<TextBlock>("SummaryText")!.Text);
        w.UpdateLayout();
        var cards = w.GetVisualDescendants().OfType<ContentPresenter>().Select(p => p.DataContext).OfType<HealthCardVm>();
        Assert.Contains(cards, c => c.Source.Id == "disk-space");
        w.Close();
    });

    [Fact]
    public void DialogsAnswerByKeyAndByButton() => Ui(async () =>
    {
        var owner = new Window();
        owner.Show();
        // A dangerous question leaves No on Enter.
        var confirm = NoirDialog.ConfirmAsync(owner, "Empty it?", danger: true);
        owner.OwnedWindows.Single().KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.False(await confirm);
        var choose = NoirDialog.ChooseAsync(owner, "Pick", null, ["a", "b", "c"]);
        Click(owner.OwnedWindows.Single().GetVisualDescendants().OfType<Button>().ElementAt(1));
        Assert.Equal(1, await choose);
        owner.Close();
    });
}
