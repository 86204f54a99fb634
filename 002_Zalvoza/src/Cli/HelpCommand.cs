/*
 * Prints the command reference as a two-column list, choosing Windows or Linux wording at run
 * time. Unknown prints a warning for an unrecognized command, then the same reference, and returns
 * 1 instead of 0.
 */
using System;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// Nápověda. Neznámý příkaz ji ukáže také, ale vrátí chybový kód 1.
/// </summary>
internal static class HelpCommand
{
    private const int Col = 33;   // šířka sloupce se syntaxí

    public static int Run()
    {
        Ui.Line();
        Ui.Accent("  V I K T O R   the cleaner");
        Ui.Dim("  " + Strings.CliTagline);
        Ui.Line();
        Ui.Line("  " + Strings.CliHelpUsage);
        Ui.Line();
        Ui.Line("  " + Strings.CliHelpCommands);
        Item(Strings.CliHelpNoArgsLabel, Strings.CliHelpNoArgs);
        Item("health", Strings.CliHelpHealth);
        Item("clean [--yes] [--recycle-bin]", Strings.CliHelpClean);
        Item("quarantine", Strings.CliHelpQuarantine);
        Item("  --restore <id|all>", Strings.CliHelpQuarRestore);
        Item("  --empty", Strings.CliHelpQuarEmpty);
        Item("  --purge", Strings.CliHelpQuarPurge);
        // The startup and language notes differ between Windows and Linux, and the administrator
        // hint appears only on Windows.
        Item("startup [--disable <name>]", OperatingSystem.IsWindows() ? Strings.CliHelpStartup : Strings.CliHelpStartupLinux);
        Item("diskmap [<disk|folder>]", Strings.CliHelpDiskMap);
        Item("selftest", Strings.CliHelpSelfTest);
        Item("mcp [--allow-clean]", Strings.CliHelpMcp);
        Item("--help  (-h, /?)", Strings.CliHelpThis);
        Item("--json", Strings.CliHelpJson);
        Ui.Line();
        if (OperatingSystem.IsWindows())
            Ui.Dim(Strings.CliAdminHint);
        Ui.Dim("  " + (OperatingSystem.IsWindows() ? Strings.CliHelpLangNote : Strings.CliHelpLangNoteLinux));
        Ui.Line();
        return 0;
    }

    // Neplatný příkaz: ukáže nápovědu, ale vrátí kód 1.
    public static int Unknown(string cmd)
    {
        Ui.Line();
        Ui.Warn("  " + Strings.CliHelpUnknown(cmd));
        // The 0 that Run returns is ignored, so the caller still sees failure.
        Run();
        return 1;
    }

    private static void Item(string syntax, string desc)
    {
        // Syntax shorter than Col is padded to 33 columns, so "clean [--yes] [--recycle-bin]" (29
        // characters) gets four spaces. Longer syntax gets just two spaces and pushes its
        // description to the right.
        Ui.Line("    " + (syntax.Length >= Col ? syntax + "  " : syntax.PadRight(Col)) + desc);
    }
}
