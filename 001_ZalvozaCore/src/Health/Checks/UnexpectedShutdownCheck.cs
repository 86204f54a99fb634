using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Counts unclean restarts over the last 14 days. Three event sources —
/// Kernel-Power 41 (power loss / hard reset), EventLog 6008 (the reboot after an
/// unexpected shutdown) and BugCheck 1001 (a blue screen).
/// 41 and 6008 are collapsed to distinct restarts; blue screens are counted separately
/// and their bugcheck codes are named where the event description allows it.
///
/// 1001 is filtered by provider, because other sources reuse id 1001.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UnexpectedShutdownCheck : IHealthCheck
{
    private const int Days = 14;

    public string Id => "unexpected-shutdown";
    public HealthArea Area => HealthArea.Stability;

    public HealthResult Run()
    {
        try
        {
            // The window is in milliseconds, the unit timediff compares in: 14 × 86,400,000 =
            // 1,209,600,000.
            long windowMs = Days * 24L * 60 * 60 * 1000;
            string query =
                $"*[System[(EventID=41 or EventID=6008 or EventID=1001) " +
                $"and TimeCreated[timediff(@SystemTime) <= {windowMs}]]]";
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));

            var moments = new List<DateTime>();
            int bsod = 0;
            var codes = new HashSet<string>();
            for (EventRecord? rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            {
                // Each record is disposed after its own iteration. Anything that needs the record,
                // such as DecodeBugcheck, must run inside this block.
                using (rec)
                {
                    // Blue screens are counted per event and are not merged into ten-minute bins.
                    if (rec.Id == 1001)
                    {
                        // Other providers also log id 1001; the WER system error reporter means a bugcheck.
                        if (rec.ProviderName != "Microsoft-Windows-WER-SystemErrorReporting")
                            continue;
                        bsod++;
                        var name = DecodeBugcheck(rec);
                        if (name != null) codes.Add(name);
                    }
                    else if (rec.TimeCreated is { } t)
                    {
                        moments.Add(t);
                    }
                }
            }

            // Ten-minute bins, not exact coincidence: 41 and 6008 for the same restart
            // are not stamped at the same moment.
            int plCount = moments
                .Select(t => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute / 10, 0))
                .Distinct()
                .Count();

            // Bins keep the tens digit of the minute: 14:32 and 14:37 share a bin, but 14:39 and
            // 14:41 count as two restarts. A restart that logged both 1001 and 41 or 6008 is
            // counted in both totals.
            int restarts = plCount + bsod;
            if (restarts == 0)
                return HealthResult.Ok(Id, Area,
                    Strings.ShutdownTitleNeutral,
                    Strings.ShutdownFindingOk(Days));

            var parts = new List<string>();
            if (plCount > 0)
                parts.Add(Strings.ShutdownPartResets(plCount));
            if (bsod > 0)
            {
                // Codes are a set of names, so repeated or undecoded blue screens make the count
                // larger than the list. With no decoded code the brackets are omitted.
                string codeList = codes.Count > 0 ? " [" + string.Join(", ", codes) + "]" : "";
                parts.Add(Strings.ShutdownPartBsod(bsod, codeList));
            }

            // Any blue screen raises the severity, not just the heavy restart counts.
            bool critical = bsod > 0 || restarts >= 6;
            // This branch is never Ok. 1 to 5 resets without a blue screen give Warning. 6 or more
            // restarts, or any blue screen, give Critical.
            return new HealthResult
            {
                Id = Id,
                Area = Area,
                Severity = critical ? HealthSeverity.Critical : HealthSeverity.Warning,
                Action = HealthAction.UserMustDo,
                Title = Strings.ShutdownTitleUnexpected,
                Finding = Strings.ShutdownFinding(Days, string.Join(", ", parts)),
                Advice = Strings.ShutdownAdviceUnexpected
            };
        }
        catch (Exception ex)
        {
            return HealthResult.Unknown(Id, Area, Strings.ShutdownTitleNeutral, ex.Message);
        }
    }

    // FormatDescription needs the provider's message DLL; when that is missing it throws,
    // which is why this is called inside the record's using — after it the record is disposed.
    private static string? DecodeBugcheck(EventRecord rec)
    {
        // Any failure yields null, so the blue screen still counts but is not named.
        try
        {
            // Only the first hex literal of 6 to 8 digits in the description is used. Shorter
            // literals are ignored.
            var m = Regex.Match(rec.FormatDescription() ?? "", "0x([0-9a-fA-F]{6,8})");
            if (!m.Success) return null;
            // Eight hex digits always fit in a long, and the mask keeps the low 32 bits. For
            // example, 0x00000124 becomes 0x124.
            return BugcheckName((uint)(Convert.ToInt64(m.Groups[1].Value, 16) & 0xFFFFFFFFL));
        }
        catch { return null; }
    }

    // Tools name the bugcheck, not just the number. Hints here are translated labels,
    // but the code names themselves stay verbatim (they're well-known Windows identifiers).
    private static string BugcheckName(uint code) => code switch
    {
        0x0A  => "IRQL_NOT_LESS_OR_EQUAL" + Strings.BugcheckHintDriverMemory,
        0x1A  => "MEMORY_MANAGEMENT" + Strings.BugcheckHintMemory,
        0x1E  => "KMODE_EXCEPTION_NOT_HANDLED",
        0x3B  => "SYSTEM_SERVICE_EXCEPTION" + Strings.BugcheckHintDriver,
        0x4E  => "PFN_LIST_CORRUPT" + Strings.BugcheckHintMemory,
        0x50  => "PAGE_FAULT_IN_NONPAGED_AREA" + Strings.BugcheckHintMemoryDriver,
        0x7F  => "UNEXPECTED_KERNEL_MODE_TRAP" + Strings.BugcheckHintHwCpu,
        0x9C  => "MACHINE_CHECK_EXCEPTION" + Strings.BugcheckHintCpuHw,
        0xD1  => "DRIVER_IRQL_NOT_LESS_OR_EQUAL" + Strings.BugcheckHintDriver,
        0x101 => "CLOCK_WATCHDOG_TIMEOUT" + Strings.BugcheckHintCpu,
        0x124 => "WHEA_UNCORRECTABLE_ERROR" + Strings.BugcheckHintHardware,
        0x133 => "DPC_WATCHDOG_VIOLATION" + Strings.BugcheckHintDriverStorage,
        0x139 => "KERNEL_SECURITY_CHECK_FAILURE",
        0xEF  => "CRITICAL_PROCESS_DIED",
        _     => $"0x{code:X}"
    };
}
