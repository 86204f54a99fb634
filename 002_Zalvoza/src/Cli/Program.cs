using System.Text;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// The `zalvoza` start: sets up the console, then hands the whole args array to the command
/// that args[0] names and returns its exit code. Nothing is printed before that, since `mcp`
/// and `--json` own stdout.
/// </summary>
internal static class Program
{
    internal static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        Localization.ApplyStartupCulture();
        bool isAdmin = Environment.IsPrivilegedProcess;

        if (args.Length == 0) return CleanCommand.Report(args, isAdmin);
        return args[0].ToLowerInvariant() switch
        {
            "health" => HealthCommand.Run(args),
            "clean" => CleanCommand.Run(args, isAdmin),
            "quarantine" => QuarantineCommand.Run(args),
            "startup" => StartupCommand.Run(args, isAdmin),
            "diskmap" => DiskMapCommand.Run(args),
            "selftest" => SelfTestCommand.Run(),
            "mcp" => McpCommand.Run(args, isAdmin),
            "coverage" => CoverageCommand.Run(args),
            "--help" or "-h" or "/?" => HelpCommand.Run(),
            "--json" => CleanCommand.Report(args, isAdmin),
            _ => HelpCommand.Unknown(args[0]),
        };
    }
}
