using Zalvoza.Cli;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvoza.Tests;

/// <summary>Runs `zalvoza` in-process through its own start and captures what it prints.</summary>
internal static class CliRun
{
    public static (int Code, string Out) Run(params string[] args)
    {
        var oldOut = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (Program.Main(args), sw.ToString()); }
        finally { Console.SetOut(oldOut); }
    }
}
