/*
 * Reads WHEA-Logger events from the System event log over the last 30 days, splits them by level
 * into serious and corrected counts, and gathers component labels from their event ids. The result
 * takes the worst tier found: Critical if any serious event exists, Warning if only corrected ones
 * do, otherwise OK. An exception while reading the log gives Unknown with its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Hardware errors reported through the Windows Hardware Error Architecture
/// (Microsoft-Windows-WHEA-Logger) over the last 30 days.
///
/// Critical and Error events count as serious; Warning events count as corrected errors.
/// The affected components are named from the event ids.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WheaCheck : IHealthCheck
{
    private const int Days = 30;

    public string Id => "hardware-errors";
    public HealthArea Area => HealthArea.System;

    public HealthResult Run()
    {
        try
        {
            // The window in milliseconds for the XPath timediff filter: 30 × 86,400,000 =
            // 2,592,000,000, beyond int range, hence the long factor.
            long windowMs = Days * 24L * 60 * 60 * 1000;
            string query =
                "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] " +
                $"and TimeCreated[timediff(@SystemTime) <= {windowMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));

            int serious = 0, corrected = 0;
            var comps = new HashSet<string>();
            for (EventRecord? rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            {
                using (rec)
                {
                    // Level 1 is Critical, 2 is Error — both serious. Level 3 (Warning) is a
                    // corrected error; Information and more verbose levels are skipped.
                    int level = rec.Level ?? 4;
                    // A missing level is treated as 4 and skipped with Information and more
                    // verbose levels.
                    if (level >= 4) continue;
                    if (level <= 2) serious++; else corrected++;
                    // Labels come from serious and corrected events alike, and the set drops
                    // duplicates, so each component is named once.
                    comps.Add(Component(rec.Id));
                }
            }

            // An empty set gives an empty suffix instead of empty parentheses, and the same suffix
            // goes into either finding.
            string list = comps.Count > 0 ? " (" + string.Join(", ", comps) + ")" : "";
            if (serious > 0)
                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Critical,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.WheaTitleSerious,
                    Finding = Strings.WheaFindingSerious(Days, serious, list),
                    Advice = Strings.WheaAdviceSerious,
                };
            // Reached only when no serious event was counted.
            if (corrected > 0)
                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.WheaTitleCorrected,
                    Finding = Strings.WheaFindingCorrected(Days, corrected, list),
                    Advice = Strings.WheaAdviceCorrected,
                };
            return HealthResult.Ok(Id, Area, Strings.WheaTitleNeutral,
                Strings.WheaFindingOk(Days));
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.WheaTitleNeutral, ex.Message);
        }
    }

    /// <summary>
    /// Unlisted ids map to a general hardware label, so every counted event adds some label.
    /// </summary>
    private static string Component(int id) => id switch
    {
        1                => Strings.WheaCompFatal,
        17               => Strings.WheaCompCpuCache,
        18               => Strings.WheaCompPcie,
        19 or 47         => Strings.WheaCompRam,
        20               => Strings.WheaCompNmi,
        _                => Strings.WheaCompHardware
    };
}
