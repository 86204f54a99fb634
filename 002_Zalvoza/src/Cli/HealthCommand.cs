/*
 * Shows a health check in the terminal or, with --json, prints the same report as a JSON envelope
 * and draws nothing else. Run makes one HealthChecker pass behind a progress line and prints the
 * score in a colored box. It then lists health and performance findings in two groups, followed by
 * operational findings that are not Ok, and ends with how many items Zalvoza can fix.
 * SeverityColor and SeverityGlyph give findings and meter bars a matching color and symbol.
 */
using System;
using System.Linq;
using Zalvoza.Core.Health;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// „zalvoza health" – prohlídka zdraví a diagnóza v terminálu. Používá stejné
/// kontroly jako GUI (Zalvoza.Core.Health) a jen čte.
///
/// `--json` vezme skóre a karty z Payloads.Health() – tytéž
/// bytes jako nástroj health_report v MCP.
/// </summary>
internal static class HealthCommand
{
    /// <summary>
    /// The exit code is whatever JsonOut.Write returns, which is 0 here because no exit code is
    /// passed.
    /// </summary>
    private static int RunJson() =>
        JsonOut.Write("health", Payloads.Health());

    public static int Run(string[] args)
    {
        if (JsonOut.Requested(args))
        {
            return RunJson();
        }
        Console.WriteLine();
        Accent("  " + Strings.CliHealthTitle);
        Dim("  " + Strings.CliHealthTagline + "\n");

        var checker = new HealthChecker();
        // Each progress id is written after a carriage return, so it overwrites the previous one
        // on the same line. Padding to 40 characters blanks out what a longer earlier id left
        // behind.
        var progress = new Progress<string>(id =>
            Console.Write("\r" + Strings.CliHealthChecking(id.PadRight(40))));
        var report = checker.Run(progress);
        // Sixty spaces between two carriage returns wipe the last progress text, so the score box
        // starts on a clean line.
        Console.Write("\r" + new string(' ', 60) + "\r");

        int score = report.Score;
        Console.WriteLine();
        // Scores of 80 and above print green, 50 to 79 yellow, and anything lower red; for
        // example, a score of 65 prints yellow.
        Console.ForegroundColor = score >= 80 ? ConsoleColor.Green
                                  : score >= 50 ? ConsoleColor.Yellow
                                  : ConsoleColor.Red;
        // The score is right-aligned in three characters, so 7 shows as "  7 / 100" and the row
        // keeps its width for one-, two- and three-digit scores.
        string line = $"   {Strings.CliHealthScoreLabel}:  {score,3} / 100";
        Console.WriteLine("  ┌" + new string('─', 44) + "┐");
        Console.WriteLine("  │" + Ui.Fit(line, 44) + "│");
        Console.WriteLine("  └" + new string('─', 44) + "┘");
        Console.ResetColor();
        Console.WriteLine();

        // Dvě skupiny jako v GUI: zdraví podle závažnosti, výkon v pevném
        // pořadí. Provozní nálezy se vypíšou zvlášť, jen když nejsou v pořádku.
        var visible = report.Visible.ToList();
        var health = visible.Where(r => !HealthGroups.IsOperational(r.Id)).ToList();
        // Operational findings at Ok severity are dropped entirely, while every non-operational
        // finding is kept whatever its severity.
        var operational = visible.Where(r => HealthGroups.IsOperational(r.Id) && r.Severity != HealthSeverity.Ok).ToList();
        foreach (var group in new[] { HealthGroup.Health, HealthGroup.Performance })
        {
            var shown = health.Where(r => HealthGroups.Of(r.Id) == group);
            // Performance follows the fixed order from HealthGroups.OrderOf, while Health is
            // sorted by descending Severity value. Both LINQ sorts are stable, so ties keep the
            // report's order.
            var ordered = (group == HealthGroup.Performance
                ? shown.OrderBy(r => HealthGroups.OrderOf(r.Id))
                : shown.OrderByDescending(r => r.Severity)).ToList();
            // An empty group prints neither a heading nor the trailing blank line.
            if (ordered.Count == 0) continue;

            string title = group == HealthGroup.Performance ? Strings.GuiHealthGroupPerf : Strings.GuiHealthGroupHealth;
            // The dashes pad the heading toward a common width: a 10-character title gets 24
            // dashes, and a title of 34 characters or more gets none.
            Dim("  ── " + title + " " + new string('─', Math.Max(0, 34 - title.Length)));
            foreach (var r in ordered)
            {
                System.Console.ForegroundColor = SeverityColor(r.Severity);
                Console.Write("  " + SeverityGlyph(r.Severity) + " ");
                System.Console.ResetColor();
                Console.WriteLine(r.Title);
                Console.WriteLine("       " + r.Finding);
                foreach (var meter in r.Meters) Meter(meter);
                if (!string.IsNullOrWhiteSpace(r.Advice))
                {
                    // Only disk-space gets the "fix" tag under ZalvozaCanFix; other ZalvozaCanFix
                    // findings are "tune". Any action besides ZalvozaCanFix or UserMustDo gets no
                    // tag prefix.
                    string tag = r.Action switch
                    {
                        HealthAction.ZalvozaCanFix => r.Id == "disk-space" ? Strings.CliHealthTagFix : Strings.CliHealthTagTune,
                        HealthAction.UserMustDo => Strings.CliHealthTagAdvise,
                        _ => ""
                    };
                    // With an empty tag, the advice follows the arrow directly, without a "tag: "
                    // prefix.
                    Dim("         ↳ " + (tag.Length > 0 ? tag + ": " : "") + r.Advice);
                }
            }
            Console.WriteLine();
        }
        // Provozní nálezy, které nejsou v pořádku.
        foreach (var r in operational)
        {
            // Operational findings get the same glyph, title and finding lines, but no meters and
            // no action tag.
            System.Console.ForegroundColor = SeverityColor(r.Severity);
            Console.Write("  " + SeverityGlyph(r.Severity) + " ");
            System.Console.ResetColor();
            Console.WriteLine(r.Title);
            Console.WriteLine("       " + r.Finding);
            if (!string.IsNullOrWhiteSpace(r.Advice))
            {
                Dim("         ↳ " + r.Advice);
            }
            Console.WriteLine();
        }

        // Jen počet toho, co Zalvoza umí uklidit.
        var canFix = report.FixableByZalvoza.ToList();
        Console.WriteLine();
        // Only the count of items Zalvoza can fix is printed, not the items themselves.
        if (canFix.Count > 0)
            Accent(Strings.CliHealthCanFix(canFix.Count));
        else
            Accent(Strings.CliHealthNothingToFix);
        Console.WriteLine(Strings.CliHealthReadOnly + "\n");
        return 0;
    }

    // Ukazatel obarvený podle závažnosti; u nemocné položky je popisek červený.
    private static void Meter(HealthMeter m)
    {
        // The fraction is clamped to 0..1 and scaled to a 20-cell bar; for example, 0.43 gives
        // 8.6, which rounds to 9 filled and 11 empty cells.
        int filled = (int)Math.Round(Math.Clamp(m.Fraction, 0.0, 1.0) * 20);
        Console.Write("       ");
        // Only the label turns red for an ailing meter; the bar itself is colored by the meter's
        // own severity.
        if (m.Ailing) Console.ForegroundColor = ConsoleColor.Red;
        Console.Write(m.Label);
        Console.ResetColor();
        Console.Write("  [");
        Console.ForegroundColor = SeverityColor(m.Severity);
        Console.Write(new string('█', filled));
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.Write(new string('░', 20 - filled));
        Console.ResetColor();
        Console.WriteLine("]  " + m.Detail);
    }

    /// <summary>
    /// Any severity not listed, Ok included, falls through to green, and SeverityGlyph likewise
    /// gives it the check mark.
    /// </summary>
    private static ConsoleColor SeverityColor(HealthSeverity s) => s switch
    {
        HealthSeverity.Critical => ConsoleColor.Red,
        HealthSeverity.Warning  => ConsoleColor.Yellow,
        HealthSeverity.Info     => ConsoleColor.Cyan,
        _                       => ConsoleColor.Green,
    };

    private static string SeverityGlyph(HealthSeverity s) => s switch
    {
        HealthSeverity.Critical => "✖",
        HealthSeverity.Warning  => "▲",
        HealthSeverity.Info     => "ℹ",
        _                       => "✓",
    };

    private static void Accent(string s)
    {
        System.Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine(s);
        System.Console.ResetColor();
    }

    private static void Dim(string s)
    {
        System.Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine(s);
        System.Console.ResetColor();
    }
}
