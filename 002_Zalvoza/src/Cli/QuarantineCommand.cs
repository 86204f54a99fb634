/*
 * Handles the quarantine command, choosing one action from the arguments. The order of checks is
 * JSON mode, then --empty, then --purge, then --restore <id|all>, and finally listing. JSON mode
 * follows the same order in RunJson and uses the shared payload builders. Console output goes
 * through Ui with text from Strings. The exit code is 0 except when a restore has any failure,
 * which gives 1.
 */
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// Quarantine — the undo window: list what cleaning set aside, restore it by id (or all),
/// purge expired items or empty it. Startup snapshots are listed as permanent.
/// </summary>
internal static class QuarantineCommand
{
    public static int Run(string[] args)
    {
        var store = new QuarantineStore();

        // JSON is checked first, so `--json` combined with any other flag produces JSON output.
        if (JsonOut.Requested(args)) return RunJson(store, args);

        // If several flags are given, --empty wins over --purge and --restore.
        if (HasFlag(args, "--empty"))
        {
            int purged = store.EmptyAll();
            Ui.Line(""); Ui.Good(Strings.CliQuarEmptied(purged)); Ui.Line(""); return 0;
        }
        if (HasFlag(args, "--purge"))
        {
            int purged = store.PurgeOlderThan();
            Ui.Line(""); Ui.Good(Strings.CliQuarPurged(purged)); Ui.Line(""); return 0;
        }

        // A trailing --restore with no value yields null and falls through to listing.
        var restore = ValueAfter(args, "--restore");
        if (restore is not null)
        {
            var ids = restore.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? store.List().Select(e => e.Id).ToList()
                : new List<string> { restore };
            int ok = 0, failed = 0;
            bool needsElevation = false;
            foreach (var id in ids)
            {
                var r = store.Restore(id);
                if (r.Ok) ok++;
                else
                {
                    failed++;
                    // A single AccessDenied failure is enough to show the admin hint once after
                    // the summary.
                    if (r.Reason == RestoreFailure.AccessDenied) needsElevation = true;
                }
            }
            Ui.Line("");
            Ui.Good(Strings.CliQuarRestored(ok, ids.Count));
            if (failed > 0)
            {
                Ui.Warn(Strings.CliQuarRestoreFailed(failed));
                if (needsElevation) Ui.Dim("  " + Strings.CliQuarRestoreNeedsAdmin);
            }
            Ui.Line("");
            // "all" on an empty store reports 0 of 0 and exits 0.
            return failed > 0 ? 1 : 0;
        }

        // Default / --list: what's held, and how long the undo window has left.
        var entries = store.List();
        Ui.Line("");
        Ui.Accent("  " + Strings.CliQuarTitle);
        Ui.Dim("  " + store.Root);
        Ui.Line("");
        if (entries.Count == 0)
        {
            Ui.Line(Strings.CliQuarEmpty);
            Ui.Line("");
            return 0;
        }
        Ui.Line(Strings.CliQuarHolding(entries.Count, Ui.Human(store.HeldBytes())));
        Ui.Line("");
        // Shows the newest 40 entries; the remainder is counted in the final note.
        foreach (var e in entries.OrderByDescending(x => x.QuarantinedAt).Take(40))
        {
            bool startup = e.IsStartup;
            string size = startup ? "" : " · " + Ui.Human(e.SizeBytes);
            // Days left is the ceiling of the window still remaining, and any non-positive result
            // shows as 0. Startup snapshots print the permanent label instead.
            string left = startup
                ? Strings.CliQuarPermanent
                : Strings.CliQuarDaysLeft((int)Math.Ceiling(
                    (QuarantineStore.UndoWindow - (DateTimeOffset.Now - e.QuarantinedAt)).TotalDays)
                    is var d && d > 0 ? Math.Max(0, d) : 0);
            Ui.Line($"   • {e.Label,-40}{size}  {left}");
        }
        if (entries.Count > 40) Ui.Dim(Strings.CliQuarAndMore(entries.Count - 40));
        Ui.Line("");
        Ui.Dim(Strings.CliQuarRestoreAllHint);
        Ui.Dim(Strings.CliQuarEmptyHint);
        Ui.Line("");
        return 0;
    }

    private static int RunJson(QuarantineStore store, string[] args)
    {
        if (HasFlag(args, "--empty")) return JsonOut.Write("quarantine", new { action = "empty", purged = store.EmptyAll() });
        if (HasFlag(args, "--purge")) return JsonOut.Write("quarantine", new { action = "purge", purged = store.PurgeOlderThan() });
        var restore = ValueAfter(args, "--restore");
        if (restore is not null)
        {
            var (payload, ok) = Payloads.QuarantineRestore(store, restore);
            // The exit code is 1 whenever any restore failed.
            return JsonOut.Write("quarantine", payload, false, ok ? 0 : 1);
        }
        return JsonOut.Write("quarantine", Payloads.QuarantineList(store)); // default: what's held + days left in the undo window
    }

    private static bool HasFlag(string[] args, string flag) =>
        args.Any(a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    private static string? ValueAfter(string[] args, string flag)
    {
        // The loop stops before the last element so args[i + 1] is always in range. The first
        // matching flag wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
