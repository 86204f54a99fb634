/*
 * Runs the cleanup rules of a rule set. Each rule first passes the filters, then goes to
 * recycle-bin emptying, Windows handler purging, or a walk of its expanded paths. Files on those
 * paths pass the Safety check built from NeverTouch, then are moved to the quarantine store for
 * reversible rules or deleted otherwise. One CleanReport accumulates totals across all rules.
 * Progress goes out at each rule start and at every 30th handled file, and quarantine entries are
 * appended to the store in one batch at the end.
 */
using System.IO;
using System.Threading;

namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Spouští čištění. Kategorie ReportOnly se přeskakuje, nikdy se na ni nesáhne;
/// zamčené soubory se přeskočí, nemažou se na sílu.
/// </summary>
public sealed class Cleaner
{
    private readonly RuleSet _ruleSet;
    private readonly Safety _safety;
    private readonly bool _isAdmin;
    private readonly QuarantineStore _store;

    public Cleaner(RuleSet ruleSet, bool isAdmin, QuarantineStore store)
    {
        _ruleSet = ruleSet;
        _safety = new Safety(ruleSet.NeverTouch);
        _isAdmin = isAdmin;
        _store = store;
    }

    /// <summary>
    /// Without ruleFilter, only rules enabled by default run. With a filter, exactly the listed Ids
    /// run, whether or not they are enabled by default, still minus ReportOnly and, for non-admins,
    /// admin-only rules. Cancellation is caught below and becomes report.Cancelled instead of an
    /// exception.
    /// </summary>
    public CleanReport Clean(ISet<string>? ruleFilter = null, IProgress<CleanProgress>? progress = null,
        CancellationToken ct = default)
    {
        CleanReport report = new();
        List<QuarantineEntry> batch = new();

        try
        {
            foreach (CleanupRule rule in _ruleSet.Rules)
            {
                if (rule.Category == CleanupCategory.ReportOnly)
                {
                    continue;
                }

                if (!rule.EnabledByDefault && ruleFilter == null)
                {
                    continue;
                }

                if (rule.RequiresAdmin && !_isAdmin)
                {
                    continue;
                }

                if (ruleFilter != null && !ruleFilter.Contains(rule.Id))
                {
                    continue;
                }

                ct.ThrowIfCancellationRequested();
                Report(progress, rule.Name, report);

                if (rule.Category == CleanupCategory.RecycleBin)
                {
                    EmptyRecycleBin(rule, report, progress, ct);
                    continue;
                }

                if (rule.UsesWindowsHandlers)
                {
                    // Windows handlery nejde vrátit zpět, karanténa se tu nepoužívá.
                    CleanWithWindows(rule, report, progress, ct);
                    continue;
                }

                // Files written after this moment are kept. For MinAgeDays 7 the cutoff is seven
                // days ago, so a file edited three days ago survives. With MinAgeDays 0 the cutoff
                // is DateTime.MaxValue, and CleanFile skips the age test anyway.
                DateTime cutoff = rule.MinAgeDays > 0 ? DateTime.Now.AddDays(-rule.MinAgeDays) : DateTime.MaxValue;

                foreach (string path in rule.Paths)
                {
                    foreach (string expanded in PathExpander.Expand(path))
                    {
                        // An expanded path naming a file is handled on its own and never falls
                        // through to the folder branch, even when Safety rejects it.
                        if (File.Exists(expanded))
                        {
                            if (_safety.IsSafe(expanded))
                            {
                                CleanFile(expanded, rule, cutoff, report, batch, progress);
                            }

                            continue;
                        }

                        if (Directory.Exists(expanded) && _safety.IsSafe(expanded))
                        {
                            CleanFolder(expanded, rule, cutoff, report, batch, progress, ct);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            report.Cancelled = true;
        }

        // Reached after a normal finish or a cancel, so files already moved to quarantine still
        // get their entries recorded.
        _store.Append(batch);

        return report;
    }

    /// <summary>
    /// Sends a snapshot rather than the live report; BytesProcessed is freed plus quarantined
    /// bytes.
    /// </summary>
    private static void Report(IProgress<CleanProgress>? progress, string rule, CleanReport report)
    {
        progress?.Report(new CleanProgress
        {
            CurrentRule = rule,
            BytesProcessed = report.BytesTotal,
            FilesHandled = report.FilesHandled
        });
    }

    /// <summary>
    /// Each deleted bin item adds its Bytes to BytesFreed and counts as handled; an item that
    /// Delete refuses counts as skipped. A cancel thrown in the loop leaves after the finally
    /// block.
    /// </summary>
    private static void EmptyRecycleBin(CleanupRule rule, CleanReport report, IProgress<CleanProgress>? progress,
        CancellationToken ct)
    {
        try
        {
            foreach (BinItem item in RecycleBin.Items(rule.Paths))
            {
                ct.ThrowIfCancellationRequested();
                if (RecycleBin.Delete(item))
                {
                    report.BytesFreed += item.Bytes;
                    report.FilesHandled++;
                    // FilesHandled is the run-wide total, so the every-30 report follows files
                    // across all rules, not within this one.
                    if (report.FilesHandled % 30 == 0)
                    {
                        Report(progress, rule.Name, report);
                    }
                }
                else
                {
                    report.Skipped++;
                }
            }
        }
        finally
        {
            // I po částečném selhání ukážeme uživateli, co reálně zůstalo.
            RecycleBin.Refresh(rule.Paths);
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion. A directory whose
    /// listing fails is skipped, and cancellation is checked once per popped directory.
    /// </summary>
    private void CleanFolder(string folder, CleanupRule rule, DateTime cutoff, CleanReport report,
        List<QuarantineEntry> batch, IProgress<CleanProgress>? progress, CancellationToken ct)
    {
        Stack<string> pending = new();
        pending.Push(folder);

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string current = pending.Pop();

            try
            {
                foreach (string subdir in Directory.EnumerateDirectories(current))
                {
                    // Junctions and symbolic links are not descended into, so the walk stays
                    // inside the real folder tree and cannot loop.
                    if ((File.GetAttributes(subdir) & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(subdir);
                    }
                }
            }
            catch
            {
                // Nepřístupné složky preskakujeme — u dočasných adresářů je to běžné.
            }

            try
            {
                // Files are enumerated lazily through the rule's FileMask. An enumeration failure
                // abandons the rest of this directory, while per-file failures are caught inside
                // CleanFile.
                foreach (string file in Directory.EnumerateFiles(current, rule.FileMask))
                {
                    if (_safety.IsSafe(file))
                    {
                        CleanFile(file, rule, cutoff, report, batch, progress);
                    }
                }
            }
            catch
            {
            }
        }
    }

    private void CleanFile(string file, CleanupRule rule, DateTime cutoff, CleanReport report,
        List<QuarantineEntry> batch, IProgress<CleanProgress>? progress)
    {
        try
        {
            // A file removed after enumeration raises FileNotFoundException, which is an
            // IOException, so it also counts as skipped.
            FileInfo info = new(file);
            if (rule.MinAgeDays > 0 && info.LastWriteTime > cutoff)
            {
                return;
            }

            // Read before deletion, since the file is gone afterwards.
            long size = info.Length;

            if (rule.Reversible)
            {
                QuarantineEntry entry = _store.MoveFileToQuarantine(file, QuarantineKind.File);
                batch.Add(entry);
                report.BytesQuarantined += entry.SizeBytes;
            }
            else
            {
                File.Delete(file);
                report.BytesFreed += size;
            }

            report.FilesHandled++;
            if (report.FilesHandled % 30 == 0)
            {
                Report(progress, rule.Name, report);
            }
        }
        catch (IOException)
        {
            // Soubor je zamčený (otevřený program) — to není chyba, jen se přeskočí.
            report.Skipped++;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is treated like a lock: counted as skipped, not added to Errors.
            report.Skipped++;
        }
        catch (Exception ex)
        {
            report.Errors.Add(file + ": " + ex.Message);
        }
    }

    private static void CleanWithWindows(CleanupRule rule, CleanReport report, IProgress<CleanProgress>? progress,
        CancellationToken ct)
    {
        // The purge callback reports a running total. With 1,000,000 bytes before and 250,000
        // freed so far by the handlers, BytesProcessed is 1,250,000.
        long before = report.BytesTotal;
        WindowsCleanupResult result = WindowsCleanup.Purge(
            rule.WindowsHandlers,
            progress == null ? null : freed => progress.Report(new CleanProgress
            {
                CurrentRule = rule.Name,
                BytesProcessed = before + freed,
                FilesHandled = report.FilesHandled
            }),
            ct);

        report.BytesFreed += result.Bytes;
        if (result.Bytes > 0)
        {
            report.UsedWindowsTools = true;
        }

        foreach (string error in result.Errors)
        {
            report.Errors.Add(error);
        }

        // Thrown only after the partial result is merged, so bytes freed before a cancel still
        // appear in the report.
        ct.ThrowIfCancellationRequested();
    }
}
