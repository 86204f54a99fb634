/*
 * Builds the anonymous objects that the CLI serializes for `--json` output, one static builder per
 * command area: health, cleaning, quarantine, startup entries and disk map. Each builder creates
 * the Core service it needs, such as a checker, scanner, cleaner, store or manager, runs it once,
 * and projects the report into camelCase properties. Dates use the round-trip "o" format, and
 * empty optional values become null. Quarantine builders take the caller's store so a command and
 * its payload work on one instance. Failure is signalled per method: a tuple flag, an error code,
 * or an out parameter with a null payload.
 */
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Health;
using Zalvoza.Core.Insight;

namespace Zalvoza.Cli;

/// <summary>JSON payload builders for `--json` output.</summary>
internal static class Payloads
{
    /// <summary>
    /// Runs the health check synchronously and projects only the report's Visible results. Blank
    /// advice becomes null, and meter fractions are rounded to four places, so 0.123456 is emitted
    /// as 0.1235.
    /// </summary>
    public static object Health()
    {
        var report = new HealthChecker().Run();
        return new
        {
            score = report.Score,
            critical = report.CriticalCount,
            warnings = report.WarningCount,
            checkedAt = report.CheckedAt.ToString("o"),
            areas = report.Visible.Select(r => new
            {
                id = r.Id,
                area = r.Area,
                severity = r.Severity,
                action = r.Action,
                group = HealthGroups.Of(r.Id),
                title = r.Title,
                finding = r.Finding,
                advice = string.IsNullOrWhiteSpace(r.Advice) ? null : r.Advice,
                facts = r.Facts,
                meter = r.Meters.Select(m => new
                {
                    label = m.Label,
                    fraction = Math.Round(m.Fraction, 4),
                    detail = m.Detail,
                    ailing = m.Ailing,
                    root = m.Root,
                    slices = m.Slices.Select(x => new
                    {
                        label = x.Label, bytes = x.Bytes, processes = x.Processes, isRest = x.IsRest,
                    }).ToList(),
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>
    /// Scans without deleting anything, so ok is always false here. Only the scan result is
    /// reported.
    /// </summary>
    public static object CleanPreview(bool isAdmin)
    {
        var ruleSet = RuleProvider.Load();
        var report = new Scanner(ruleSet, isAdmin).Scan();
        // Every non-ReportOnly, enabled-by-default rule, operable or not.
        var actionable = report.Results
            .Where(r => r.Rule.Category != CleanupCategory.ReportOnly && r.Rule.EnabledByDefault)
            .ToList();
        // totalBytes and reversibleBytes split the actionable bytes between non-reversible and
        // reversible rules, while requiresAdminBytes overlaps both. For example, a 100-byte
        // non-reversible rule plus a 50-byte reversible admin rule give 100, 50 and 50.
        // blockedCount and categories use every result, including ReportOnly and off-by-default
        // ones.
        return new
        {
            ok = false,
            totalBytes = actionable.Where(r => !r.Rule.Reversible).Sum(r => r.Bytes),
            reversibleBytes = actionable.Where(r => r.Rule.Reversible).Sum(r => r.Bytes),
            requiresAdminBytes = actionable.Where(r => r.Rule.RequiresAdmin).Sum(r => r.Bytes),
            blockedCount = report.Results.Sum(r => r.BlockedBySafety.Count),
            categories = report.Results.Select(r => new
            {
                id = r.Rule.Id,
                label = r.Rule.Name,
                category = r.Rule.Category,
                bytes = r.Bytes,
                files = r.FileCount,
                reversible = r.Rule.Reversible,
                requiresAdmin = r.Rule.RequiresAdmin,
                changesBehavior = r.Rule.Category == CleanupCategory.ReportOnly,
                offByDefault = !r.Rule.EnabledByDefault,
                why = r.Rule.WhySafe,
            }).ToList(),
        };
    }

    public static object CleanExecute(bool isAdmin, bool recycleBin = false)
    {
        var ruleSet = RuleProvider.Load();
        var store = new QuarantineStore();
        // Expired items are purged with the default argument before cleaning, and the same store
        // is then handed to the Cleaner.
        store.PurgeOlderThan();
        var cleaner = new Cleaner(ruleSet, isAdmin, store);
        var report = cleaner.Clean(CleanCommand.RuleFilter(ruleSet, recycleBin));
        // ok is true even when the report carries errors, skips or a cancellation; callers must
        // read those fields.
        return new
        {
            ok = true,
            bytesFreed = report.BytesFreed,
            bytesQuarantined = report.BytesQuarantined,
            bytesTotal = report.BytesTotal,
            filesHandled = report.FilesHandled,
            skipped = report.Skipped,
            cancelled = report.Cancelled,
            errors = report.Errors,
        };
    }

    /// <summary>
    /// maxItems null or negative means no cap. itemCount counts every held entry, while shown
    /// counts the returned ones. For example, 50 entries with cap 40 give shown 40 and truncated
    /// true, and cap 0 returns an empty list.
    /// </summary>
    public static object QuarantineList(QuarantineStore store, int? maxItems = null)
    {
        var all = store.List();
        // Entries are sorted newest first, so a cap keeps the most recent ones.
        var ordered = all.OrderByDescending(e => e.QuarantinedAt).ToList();
        var shown = ordered;
        if (maxItems is { } cap && cap >= 0 && ordered.Count > cap)
            shown = ordered.Take(cap).ToList();
        return new
        {
            action = "list",
            root = store.Root,
            itemCount = all.Count,
            heldBytes = store.HeldBytes(),
            windowDays = (int)QuarantineStore.UndoWindow.TotalDays,
            shown = shown.Count,
            truncated = shown.Count < ordered.Count,
            entries = shown.Select(e =>
            {
                // Startup snapshots get a null daysLeft. Other entries get the ceiling of the
                // window still remaining, floored at 0. If UndoWindow were 7 days, an item 2.5
                // days old gives ceil(4.5)=5, and one 8 days old gives max(0, -1)=0.
                bool startup = e.IsStartup;
                return new
                {
                    id = e.Id,
                    kind = e.Kind,
                    label = e.Label,
                    sizeBytes = e.SizeBytes,
                    quarantinedAt = e.QuarantinedAt.ToString("o"),
                    startup,
                    daysLeft = startup ? (int?)null
                        : Math.Max(0, (int)Math.Ceiling((QuarantineStore.UndoWindow - (DateTimeOffset.Now - e.QuarantinedAt)).TotalDays)),
                    originalPath = e.OriginalPath,
                };
            }).ToList(),
        };
    }

    public static (object payload, bool ok) QuarantineRestore(QuarantineStore store, string idOrAll)
    {
        // "all", in any letter case, expands to every listed id. Any other text is tried as a
        // single literal id.
        var ids = idOrAll.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? store.List().Select(e => e.Id).ToList()
            : new() { idOrAll };
        var counts = new Dictionary<string, int>();
        // Restores run one at a time. Each failure is tallied under its Reason name, for example
        // {"AccessDenied": 2}.
        int ok = 0;
        foreach (var id in ids)
        {
            var r = store.Restore(id);
            if (r.Ok) ok++;
            else
            {
                var key = r.Reason.ToString();
                counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        }
        // The flag is true only when every restore succeeded. With "all" on an empty store, total
        // is 0 and the flag is true.
        return (new
        {
            action = "restore",
            total = ids.Count,
            ok,
            failed = ids.Count - ok,
            byReason = counts,
        }, ok == ids.Count);
    }

    public static object StartupList()
    {
        // policyEnforced is taken from ZalvozaCannotDisable.
        var entries = new StartupManager().List();
        return new
        {
            action = "list",
            count = entries.Count,
            entries = entries.Select(e => new
            {
                name = e.Name,
                location = e.Location,
                command = e.Command,
                sensitive = e.Sensitive,
                requiresAdmin = e.RequiresAdmin,
                policyEnforced = e.ZalvozaCannotDisable,
                disabled = e.Disabled,
            }).ToList(),
        };
    }

    /// <summary>
    /// Disables a startup entry (backup first).
    /// Returns (payload, errorCode-or-null); errorCode is one of "not-found", "sensitive",
    /// "policy", "needs-admin", "failed".
    /// </summary>
    public static (object? payload, string? errorCode) StartupDisable(string name, bool isAdmin)
    {
        var sm = new StartupManager();
        // The first entry whose name matches case-insensitively is used. The guards run in a fixed
        // order, so the first one that applies decides the code: a sensitive entry that also needs
        // admin reports "sensitive".
        var entry = sm.List().FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return (null, "not-found");
        if (entry.Sensitive) return (null, "sensitive");
        if (entry.ZalvozaCannotDisable) return (null, "policy");
        if (entry.RequiresAdmin && !isAdmin) return (null, "needs-admin");
        return sm.Disable(entry, new QuarantineStore())
            ? ((object?)new { action = "disable", name = entry.Name, done = true }, null)
            : (null, "failed");
    }

    /// <summary>
    /// Where-did-the-space-go snapshot for <paramref name="target"/>. The system drive is
    /// scanned with a <see cref="DiskMapOptions"/> that sets **DetectDuplicates=false**;
    /// any other drive is reported as browse-only.
    /// </summary>
    public static object? DiskMap(string? target, out string? errorCode)
    {
        errorCode = null;
        // A null target means no drive was chosen, reported as "no-fixed-drive".
        if (target is null) { errorCode = "no-fixed-drive"; return null; }

        bool systemDrive = DiskMapCommand.IsSystemDrive(target);
        // Non-system drives pass null options, leaving the scanner's defaults in place.
        var opts = systemDrive ? new DiskMapOptions { DetectDuplicates = false } : null;
        var report = new DiskMapScanner(opts).Scan(target);             // progress-free snapshot

        // A drive that is not ready but still yielded scanned bytes is reported, not treated as
        // missing.
        if (report.Error == "not-found" || (!report.DriveReady && report.ScannedBytes == 0))
        {
            errorCode = "not-found";
            return null;
        }

        // browseOnly is the inverse of systemDrive. Findings are sorted largest first. verifyFirst
        // is set only for Regenerable findings, and empty notes, zero file counts, empty copy
        // lists and empty extension breakdowns become null.
        return new
        {
            root = report.Root,
            driveTotal = report.DriveTotal,
            driveFree = report.DriveFree,
            scannedBytes = report.ScannedBytes,
            browseOnly = !systemDrive,
            buckets = new
            {
                regenerableSure = report.RegenerableSureBytes,
                regenerableVerify = report.RegenerableVerifyBytes,
                duplicates = report.BucketBytes(SpaceBucket.Duplicate),
                bigOld = report.BucketBytes(SpaceBucket.BigOld),
                fileNests = report.BucketBytes(SpaceBucket.FileNest),
                knownHogs = report.BucketBytes(SpaceBucket.KnownHog),
            },
            topFolders = report.TopFolders.Select(f => new { path = f.Path, bytes = f.Bytes }).ToList(),
            largestFiles = report.LargestFiles.Select(f => new
            {
                path = f.Path,
                bytes = f.Bytes,
                lastWrite = f.LastWrite.ToString("o"),
                category = f.Category,
            }).ToList(),
            findings = report.Findings.OrderByDescending(f => f.Bytes).Select(f => new
            {
                bucket = f.Bucket,
                path = f.Path,
                bytes = f.Bytes,
                isFolder = f.IsFolder,
                lastWrite = f.LastWrite.ToString("o"),
                verifyFirst = f.Bucket == SpaceBucket.Regenerable ? (bool?)f.VerifyFirst : null,
                note = string.IsNullOrEmpty(f.NoteKey) ? null : f.NoteKey,
                fileCount = f.FileCount > 0 ? (long?)f.FileCount : null,
                copies = f.Copies.Count > 0 ? f.Copies : null,
                extBreakdown = f.ExtBreakdown.Count > 0
                    ? f.ExtBreakdown.Select(e => new { ext = e.Ext, count = e.Count }).ToList()
                    : null,
            }).ToList(),
        };
    }
}
