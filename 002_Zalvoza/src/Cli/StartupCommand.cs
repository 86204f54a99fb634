using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// <c>zalvoza startup</c> — výpis programů, které se spouštějí po přihlášení, a jejich vypnutí (<c>--disable jméno</c>).
/// </summary>
internal static class StartupCommand
{
    /// <returns>Kód pro příkazovou řádku: 0 = v pořádku, 1 = položka nenalezena, chráněná, vyžaduje správce nebo se ji nepodařilo vypnout.</returns>
    public static int Run(string[] args, bool isAdmin)
    {
        var mgr = new StartupManager();
        var list = mgr.List();

        // JSON mode is checked first and handles both listing and --disable, so no human text is
        // printed in JSON mode.
        if (JsonOut.Requested(args)) return RunJson(mgr, list, args, isAdmin);

        // The checks run in a fixed order: not found, sensitive, policy, then admin. The first
        // failing check sets the message, and the exit code is always 1.
        if (ValueAfter(args, "--disable") is { } name)
        {
            // Names match ignoring case. If two entries share a name, the first in the list wins.
            var one = list.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (one is null) { Ui.Warn(Strings.CliStartupNotFound(name)); return 1; }
            if (one.Sensitive) { Ui.Warn(Strings.CliStartupSensitive(one.Name)); return 1; }
            if (one.ZalvozaCannotDisable) { Ui.Warn(Strings.GuiStartupWhyPolicy); return 1; }   // stejná zpráva jako v GUI
            if (one.RequiresAdmin && !isAdmin) { Ui.Warn(Strings.CliStartupNeedsAdmin); return 1; }
            // Disable receives a quarantine store, and only its bool result decides between exit
            // code 0 and 1.
            var quar = new QuarantineStore();
            if (mgr.Disable(one, quar)) { Ui.Good(Strings.CliStartupDisabled(one.Name)); return 0; }
            Ui.Warn(Strings.CliStartupDisableFailed);
            return 1;
        }

        Ui.Line("");
        Ui.Accent($"  {Strings.CliStartupTitle}");
        Ui.Line("");
        if (list.Count == 0) { Ui.Line(Strings.CliStartupNone); Ui.Line(""); return 0; }

        // OrderBy is stable, so non-sensitive entries come first and keep their original order
        // within each group.
        foreach (var e in list.OrderBy(x => x.Sensitive))
        {
            // Only one tag is shown. Sensitive takes precedence over policy, and policy takes
            // precedence over admin.
            var tag = e.Sensitive ? Strings.CliStartupTagSensitive
                    : e.ZalvozaCannotDisable ? Strings.GuiStartupTagPolicy
                    : e.RequiresAdmin ? Strings.CliStartupTagAdmin : "";
            // Names are padded to 34 columns but not truncated, so a longer name shifts the
            // columns after it.
            Ui.Line($"   • {e.Name,-34} {Loc(e.Location),-22} {tag}");
        }
        Ui.Line("");
        Ui.Dim(Strings.CliStartupDisableHint);
        Ui.Line("");
        return 0;
    }

    /// <summary>
    /// JSON rozhraní — stejná validace proti seznamu jako v režimu pro člověka; chyba se vrací jako JSON chyba s kódem,
    /// nepovedené vypnutí vrací kód 1.
    /// </summary>
    private static int RunJson(StartupManager mgr, List<StartupEntry> list, string[] args, bool isAdmin)
    {
        if (ValueAfter(args, "--disable") is not { } name) return JsonOut.Write("startup", Payloads.StartupList(), isAdmin);

        // This repeats the validation order of the text mode so both modes refuse the same
        // entries.
        var one = list.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (one is null) return JsonOut.Error("startup", "not-found", name);
        if (one.Sensitive) return JsonOut.Error("startup", "sensitive", one.Name);
        if (one.ZalvozaCannotDisable) return JsonOut.Error("startup", "policy", one.Name);
        if (one.RequiresAdmin && !isAdmin) return JsonOut.Error("startup", "needs-admin", one.Name);

        var ok = mgr.Disable(one, new QuarantineStore());
        // ok is also reported in the payload, and the exit code is 1 when disabling failed.
        return JsonOut.Write("startup", new { action = "disable", name = one.Name, ok }, isAdmin, ok ? 0 : 1);
    }

    /// <summary>Umístění záznamu po spuštění, srozumitelně pro člověka.</summary>
    private static string Loc(StartupLocation l) => l switch
    {
        StartupLocation.HkcuRun => Strings.CliLocHkcuRun,
        StartupLocation.HklmRun => Strings.CliLocHklmRun,
        StartupLocation.HklmRunWow6432 => Strings.CliLocHklmRunWow,
        StartupLocation.UserStartupFolder => Strings.CliLocUserStartup,
        StartupLocation.CommonStartupFolder => Strings.CliLocCommonStartup,
        StartupLocation.PackagedTask => Strings.CliLocStore,
        StartupLocation.XdgAutostart => Strings.CliLocXdgAutostart,
        StartupLocation.XdgAutostartSystem => Strings.CliLocXdgAutostartSystem,
        StartupLocation.SystemdUser => Strings.CliLocSystemdUser,
        _ => l.ToString(),
    };

    /// <summary>Hodnota za přepínačem (např. <c>--disable jméno</c>), nebo null, když přepínač či hodnota chybí.</summary>
    private static string? ValueAfter(string[] args, string flag)
    {
        // The loop stops one before the end, so a flag given as the last argument yields null. The
        // first occurrence of the flag wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
