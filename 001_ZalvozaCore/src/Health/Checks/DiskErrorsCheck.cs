using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Wykrywa wadliwe bloki dysku albo problemy sprzętu IO — bez S.M.A.R.T., z Event Log.
/// Czyta kanał <c>System</c> filtrowany po dostawcy <c>disk</c> i zdarzeniach
/// o ID 7, 51 i 153 z ostatnich 365 dni.
///
/// Severity:
///   Critical → co najmniej jedno zdarzenie 7 (bad block) w ostatnich 30 dniach
///              albo dysk z księgi marodów, który zgłosił bad block dziś
///   Warning  → 5+ zdarzeń 51/153 w ostatnich 30 dniach
///   OK       → wszystko inne
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DiskErrorsCheck : IHealthCheck
{
    private const int Days = 30;
    private const int MarodScanDays = 365;

    public string Id => "disk-errors";
    public HealthArea Area => HealthArea.Disk;

    public HealthResult Run()
    {
        try
        {
            // Horyzont odczytu rozszerzony do 365 dni, żeby księga marodów
            // dostała wszystkie zdarzenia 7 z ostatniego roku. Werdykt dalej
            // liczy tylko ostatnie 30 dni (Days).
            var systemHorizonMs = (long)TimeSpan.FromDays(MarodScanDays).TotalMilliseconds;
            string query =
                "*[System[Provider[@Name='disk'] and " +
                    "(EventID=7 or EventID=51 or EventID=153) " +
                    $"and TimeCreated[timediff(@SystemTime) <= {systemHorizonMs}]]]";

            var cutoff = DateTime.UtcNow.AddDays(-Days);   // granica aktywnego okna werdyktu (30 dni)
            int recentIo  = 0;                             // 51/153 świeże (ostrzegawcze)
            var bad = new List<(int disk, DateTime ts)>(); // każde zdarzenie 7 z horyzontu

            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));

            for (EventRecord? rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            {
                using (rec)
                {
                    // A record without a timestamp counts as just now. DateTime.Now is local, so
                    // ToUniversalTime below converts it properly, and such a record always falls
                    // inside the 30-day window.
                    var ts = (rec.TimeCreated ?? DateTime.Now).ToUniversalTime();

                    // Księga dostaje KAŻDE zdarzenie 7 z horyzontu; werdykt liczy
                    // niżej tylko świeże (≤30 dni).
                    if (rec.Id == 7)
                    {
                        // Every event 7 from the year is kept, not just recent ones. The ledger
                        // needs the older hits for its counts and first/last dates.
                        bad.Add((ParseHarddiskNumber(rec), ts));
                    }
                    else
                    {
                        // Ostatnie 30 dni — próg dla Warning
                        if (ts >= cutoff) recentIo++;
                    }
                }
            }

            // Księga marodów: zdarzenia 7 → rejestr per numer seryjny (model, litery,
            // liczba zdarzeń, pierwsze i ostatnie wystąpienie).
            DiskLedger ledger = DiskLedger.LoadAndUpdate();
            var diskCount = new Dictionary<string, (string name, int count)>();
            var marods = new Dictionary<string, DiskLedger.Marod>(StringComparer.OrdinalIgnoreCase);
            int recentBadBlocks = 0; // okno 30 dni — decyduje o alercie

            foreach ((int dn, DateTime ts) in bad)
            {
                DiskLedger.Attribution a = ledger.Attribute(dn, ts);

                if (ts >= cutoff)
                {
                    recentBadBlocks++;
                    string name = a.Known ? $"{a.Model}{DiskUnits.Describe(a.Letters, a.SizeBytes)}" : Strings.DiskErrorsDiskUnknown;
                    // All unattributed disks share the key "?" and are reported as one unknown
                    // disk. Known disks are grouped by model and size, not serial, so two
                    // identical drives merge into one entry.
                    string key  = a.Known ? $"{a.Model}|{a.SizeBytes}" : "?";
                    diskCount.TryGetValue(key, out var dc);
                    diskCount[key] = (name, dc.count + 1);
                }

                // Only disks with a serial go into the ledger, because the serial is its key.
                // Events with disk number -1 or an unknown disk still count toward the verdict but
                // never reach the ledger.
                if (a.Known && a.Serial.Length > 0)
                {
                    // This merges repeated events for one serial. For example, hits on the 3rd,
                    // 10th and 5th give Count 3, FirstUtc the 3rd and LastUtc the 10th. Model and
                    // letters come from the first hit.
                    marods[a.Serial] = marods.TryGetValue(a.Serial, out var m)
                        ? m with { Count = m.Count + 1, FirstUtc = ts < m.FirstUtc ? ts : m.FirstUtc, LastUtc = ts > m.LastUtc ? ts : m.LastUtc }
                        : new DiskLedger.Marod(a.Serial, a.Model, a.Letters.ToList(), 1, ts, ts);
                }
            }

            // The ledger is written only when at least one attributable event exists, so an empty
            // year leaves it unchanged.
            if (marods.Count > 0)
                ledger.RecordMarods(marods.Values);

            // The checks run in order of severity. Fresh bad blocks win over the ledger's "today"
            // check, which in turn wins over the I/O warning. Reordering them changes which
            // verdict is reported.
            if (recentBadBlocks > 0)
            {
                var perDisk = diskCount.Values
                    .OrderByDescending(v => v.count)
                    .Select(v => Strings.DiskErrorsDiskCount(v.name, v.count));

                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Critical,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.DiskErrorsTitleBadBlocks,
                    Finding = Strings.DiskErrorsFindingBadBlocks(Days, recentBadBlocks, string.Join(", ", perDisk)),
                    Advice = Strings.DiskErrorsAdviceBadBlocks,
                };
            }

            // Brak świeżych zdarzeń 7 — sprawdzamy, czy dysk z księgi marodów
            // zgłosił bad block dziś.
            var ledgerToday = ledger.MarodsToday();
            // This is reached only when there are no event-7 hits in the last 30 days, so it
            // catches ledger disks that reported today.
            if (ledgerToday.Count > 0)
            {
                var sortedToday = ledgerToday
                    .OrderByDescending(m => m.Count)
                    .Select(m => Strings.DiskErrorsDiskCount(
                        m.Model + DiskUnits.Describe(m.Letters, m.SizeBytes), m.Count));
                var todayFinding = Strings.DiskErrorsFindingBadBlocksPast(
                    string.Join(", ", sortedToday),
                    ledgerToday.Max(m => m.LastUtc).ToLocalTime());

                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Critical,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.DiskErrorsTitleBadBlocks,
                    Finding = todayFinding,
                    Advice = Strings.DiskErrorsAdviceBadBlocks,
                };
            }

            // Five or more 51/153 events within the 30 days give a Warning. Four or fewer count as
            // OK.
            if (recentIo >= 5)
            {
                return new HealthResult
                {
                    Id = Id,
                    Area = Area,
                    Severity = HealthSeverity.Warning,
                    Action = HealthAction.UserMustDo,
                    Title = Strings.DiskErrorsTitleIo,
                    Finding = Strings.DiskErrorsFindingIo(Days, recentIo),
                    Advice = Strings.DiskErrorsAdviceIo,
                };
            }

            return HealthResult.Ok(Id, Area, Strings.DiskErrorsTitleNeutral, Strings.DiskErrorsFindingOk(Days));
        }
        catch (Exception ex)
        {
            // Any failure, such as no access to the log or a bad query, gives Unknown rather than
            // OK.
            return HealthResult.Unknown(Id, Area, Strings.DiskErrorsTitleNeutral, ex.Message);
        }
    }

    /// <summary>
    /// Wyodrębnia numer dysku z opisu zdarzenia Windows ("Harddisk1").
    /// -1 gdy nie rozpoznano.
    /// </summary>
    private static int ParseHarddiskNumber(EventRecord rec)
    {
        try
        {
            // Only the first "HarddiskN" in the text is used. An empty description yields -1.
            string msg = rec.FormatDescription() ?? "";
            var m = Regex.Match(msg, @"Harddisk(\d+)");
            // If the digits overflow int, Parse throws. The empty catch turns that into -1, just
            // like a message that doesn't match.
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        catch { }
        return -1;
    }
}
