using System.Globalization;
using Zalvoza.Cli;
using Zalvoza.Core.Resources;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvoza.Tests;

/// <summary>Runs `zalvoza` in-process through its own start and captures what it prints.</summary>
internal static class CliRun
{
    public static (int Code, string Out) Run(params string[] args)
    {
        var oldOut = Console.Out;
        var culture = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (Program.Main(args), sw.ToString()); }
        finally
        {
            Console.SetOut(oldOut);
            // The start applies the user's language to the whole process; the tests go on in theirs.
            Localization.Apply(culture.CurrentCulture);
            CultureInfo.CurrentUICulture = culture.CurrentUICulture;
        }
    }
}

/// <summary>
/// A home of its own under a temp folder for the length of a test: HOME points at it and the XDG
/// variables are unset, so the program's data, trash and quarantine land there.
/// </summary>
internal sealed class TempHome : IDisposable
{
    private static readonly string[] Vars = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CONFIG_DIRS", "XDG_CURRENT_DESKTOP"];
    private readonly Dictionary<string, string?> _old = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("zalvoza-home-").FullName;

    public TempHome()
    {
        foreach (var v in Vars) Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    public string Put(string rel, int size)
    {
        var p = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[size]);
        return p;
    }

    /// <summary>
    /// Writes the user's rules overlay: every shipped rule but the bin is replaced by an empty one,
    /// so that a clean reaches this home only, then the given rules (JSON objects) are added.
    /// </summary>
    public void Rules(params string[] rules)
    {
        var emptied = Zalvoza.Core.RuleProvider.Load().Rules
            .Where(r => r.Category != Zalvoza.Core.CleanupCategory.RecycleBin).Select(r => $"{{\"Id\":\"{r.Id}\"}}");
        File.WriteAllText(Put(".local/share/Zalvoza/rules.json", 0), $"{{\"Rules\":[{string.Join(",", emptied.Concat(rules))}]}}");
    }

    public void Dispose()
    {
        foreach (var (name, value) in _old) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, true);
    }
}
