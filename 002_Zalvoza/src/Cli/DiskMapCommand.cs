using System;
using System.Collections.Generic;
using System.Linq;
using Zalvoza.Core.Health;
using Zalvoza.Core.Insight;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>The headless Disk map: the bucket report for a directory or
/// drive root. READ-ONLY. Prints one heading per action group.</summary>
internal static class DiskMapCommand
{
    /// <summary>The directory to scan: the first non-flag argument after
    /// "diskmap", else the busiest fixed drive root.</summary>
    private static string? Target(string[] args)
        => args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))
           ?? PickBusiestFixedDrive();

    /// <summary>diskmap --json : the report as JSON. A failed scan gives
    /// JsonOut.Error.</summary>
    private static int RunJson(string[] args)
    {
        var target = Target(args);
        // A null payload means the scan failed. If no reason comes back, "not-found" is reported,
        // and a null target is sent as an empty string.
        var payload = Payloads.DiskMap(target, out var failure);
        return payload is null
            ? JsonOut.Error("diskmap", failure ?? "not-found", target ?? "")
            : JsonOut.Write("diskmap", payload);
    }

    public static int Run(string[] args)
    {
        // JSON mode returns before any heading is printed, so stdout holds only the JSON.
        if (JsonOut.Requested(args)) return RunJson(args);
        Console.WriteLine();
        Ui.Accent("  " + Strings.CliDiskMapTitle);
        Ui.Dim("  " + Strings.CliDiskMapTagline + "\n");

        var target = Target(args);
        if (target is null)
        {
            Ui.Warn("  " + Strings.CliDiskMapNoFixedDrive);
            Ui.Dim("  " + Strings.CliDiskMapUsage(
                OperatingSystem.IsWindows() ? "zalvoza diskmap D:\\" : "zalvoza diskmap /home") + "\n");
            return 1;
        }

        Ui.Dim("  " + Strings.CliDiskMapScanning(target) + "\n");
        // On the whole system drive, duplicate detection is turned off, as in Payloads.DiskMap. Passing
        // null leaves the scanner on its default options.
        var scanner = new DiskMapScanner(
            IsSystemDrive(target) ? new DiskMapOptions { DetectDuplicates = false } : null);
        var progress = new Progress<string>(name => Console.Write($"\r  • {Ui.Fit(name, 50)}"));
        var map = scanner.Scan(target, progress);
        // Blanks the progress line that the \r writes kept overwriting. The 60 spaces cover the
        // indent, bullet and the 50-column name.
        Console.Write($"\r{new string(' ', 60)}\r");

        // A missing root, or a drive that isn't ready and yielded no bytes, counts as not found. A
        // ready drive that scanned zero bytes still goes on to print an empty report.
        if (map.Error == "not-found" || (!map.DriveReady && map.ScannedBytes == 0))
        {
            Ui.Warn("  " + Strings.CliDiskMapNotFound(target) + "\n");
            return 1;
        }

        // Capacity + the one-line summary.
        if (map.DriveTotal > 0)
        {
            var used = map.DriveTotal - map.DriveFree;
            // The drive name is the path root with trailing backslashes trimmed, e.g. "C:\"
            // becomes "C:". A Unix root "/" is left unchanged. If no root is found, the scan root
            // is used.
            var driveName = System.IO.Path.GetPathRoot(map.Root)?.TrimEnd('\\') ?? map.Root;
            Ui.Line("  " + Strings.CliDiskMapCapacity(
                driveName, Ui.Human(used), Ui.Human(map.DriveTotal), Ui.Human(map.DriveFree)));
        }
        Ui.Dim("  " + Strings.CliDiskMapScannedTotal(Ui.Human(map.ScannedBytes)));
        var sure = map.RegenerableSureBytes;
        var verify = map.RegenerableVerifyBytes;
        // Duplicate bytes are the Duplicate bucket total. Each group's listed size is its extra
        // copies ("+"), not the full group size.
        var dup = map.BucketBytes(SpaceBucket.Duplicate);
        Console.WriteLine();
        Ui.Accent("  " + Strings.CliDiskMapSummary(
            Ui.Human(sure), Ui.Human(verify), Ui.Human(dup)));

        Section(Strings.CliDiskMapSecTopFolders);
        if (map.TopFolders.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in map.TopFolders)
            Ui.Line($"       {Ui.Fit(f.Name, 44)} {Ui.Human(f.Bytes),12}");

        Section(Strings.CliDiskMapSecLargestFiles);
        if (map.LargestFiles.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in map.LargestFiles)
            Ui.Line($"       {FileTypes.Icon(f.Category)} {Ui.Fit(Rel(map.Root, f.Path), 54)} {Ui.Human(f.Bytes),10}");

        // 🟢 Sure — one line per finding with its recreation note.
        Console.WriteLine();
        Ui.Good("  🟢 " + Strings.CliDiskMapSecRegenSure(Ui.Human(sure)));
        // The findings are materialised once so the count check and the loop read the same
        // sequence.
        var regenSure = map.RegenerableSure.ToList();
        if (regenSure.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in regenSure)
        {
            Ui.Line($"       {Ui.Fit(Rel(map.Root, f.Path), 56)} {Ui.Human(f.Bytes),10}");
            Ui.Dim("         ↳ " + Strings.DiskMapNote(f.NoteKey));
        }

        // 🟠 Verify — one ⚠ line per finding.
        Console.WriteLine();
        // Printed with the console colour set directly rather than through Ui. It is reset
        // straight after so later output isn't tinted.
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        Console.WriteLine("  🟠 " + Strings.CliDiskMapSecRegenVerify(Ui.Human(verify)));
        Console.ResetColor();
        var regenVerify = map.RegenerableVerify.ToList();
        if (regenVerify.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in regenVerify)
        {
            Ui.Line($"       {Ui.Fit(Rel(map.Root, f.Path), 56)} {Ui.Human(f.Bytes),10}");
            Ui.Dim("         ⚠ " + Strings.DiskMapVerifyNote);
        }

        // 🟠 Yours to clear — exactly duplicate files, each group with its copies.
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        Console.WriteLine("  🟠 " + Strings.CliDiskMapSecDuplicates(Ui.Human(dup)));
        Console.ResetColor();
        var dups = map.ByBucket(SpaceBucket.Duplicate).ToList();
        if (dups.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in dups)
        {
            Ui.Line($"       {Strings.CliDiskMapDupGroup(f.Copies.Count)}  (+{Ui.Human(f.Bytes)})");
            foreach (var copy in f.Copies) Ui.Dim("         · " + Rel(map.Root, copy));
        }

        // 🟠 Known hogs.
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        var known = map.ByBucket(SpaceBucket.KnownHog).ToList();
        // Unlike the other sections, the known-hog total is summed here from the listed findings.
        Console.WriteLine("  🟠 " + Strings.CliDiskMapSecKnownHogs(Ui.Human(known.Sum(k => k.Bytes))));
        Console.ResetColor();
        if (known.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in known)
        {
            Ui.Line($"       {Ui.Fit(Rel(map.Root, f.Path), 56)} {Ui.Human(f.Bytes),10}");
            Ui.Dim("         ↳ " + Strings.DiskMapNote(f.NoteKey));
        }

        // 🟠 Big & old — listed with their last write date.
        var threshold = 365;
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        // The 365-day threshold is only passed into the heading text. Which files count as old is
        // decided by the scanner's BigOld bucket.
        Console.WriteLine("  🟠 " + Strings.CliDiskMapSecBigOld(threshold));
        Console.ResetColor();
        var old = map.ByBucket(SpaceBucket.BigOld).ToList();
        if (old.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in old)
            Ui.Line($"       {Ui.Fit(Rel(map.Root, f.Path), 48)} {f.LastWrite:yyyy-MM-dd} {Ui.Human(f.Bytes),10}");

        // 🟠 File nests — a tree of many files (typically an app's own store).
        // List only, each nest with its extension breakdown beside the count.
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        var nests = map.ByBucket(SpaceBucket.FileNest).ToList();
        Console.WriteLine("  🟠 " + Strings.CliDiskMapSecFileNests(nests.Count));
        Console.ResetColor();
        if (nests.Count == 0) Ui.Dim("       " + Strings.CliDiskMapNone);
        foreach (var f in nests)
        {
            // Average file size is integer division of bytes by count, e.g. 1,000 bytes over 3
            // files gives 333. A zero count gives 0 instead of dividing by zero.
            var avg = f.FileCount > 0 ? f.Bytes / f.FileCount : 0;
            Ui.Line("       " + Ui.Fit(Rel(map.Root, f.Path), 56));
            Ui.Dim("         " + Strings.DiskMapNestDetail(f.FileCount.ToString("N0"), Ui.Human(avg), Ui.Human(f.Bytes)));
            Ui.Dim("         ↳ " + ExtBreakdown(f));
        }

        Console.WriteLine();
        Ui.Accent("  " + Strings.CliDiskMapReadOnlyNote + "\n");
        return 0;
    }

    /// <summary>A nest's distinctive extensions with their shares, e.g.
    /// "wal 58% · sqlite 30% · no ext 5%".</summary>
    private static string ExtBreakdown(SpaceFinding nest)
    {
        var total = nest.FileCount;
        var parts = nest.ExtBreakdown.Select(e =>
        {
            var name = string.IsNullOrEmpty(e.Ext) ? Strings.DiskMapNestNoExt : e.Ext;
            // Each share is a percentage of the nest's file count, not its bytes. For example, 58
            // of 100 files gives "58%". Rounded shares need not sum to 100, and the listed
            // extensions may not cover every file.
            var pct = total > 0 ? (int)Math.Round(100.0 * e.Count / total) : 0;
            return $"{name} {pct}%";
        });
        return string.Join(" · ", parts);
    }

    private static void Section(string title)
    {
        Console.WriteLine();
        Ui.Dim("  " + title);
    }

    /// <summary>
    /// Returns the path relative to the scan root, cut after a case-insensitive prefix match. If
    /// the path is the root itself, the remainder is empty, so the full path is shown rather than a
    /// blank line.
    /// </summary>
    private static string Rel(string root, string path) =>
        path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? path[root.Length..].TrimStart('\\', '/') is { Length: > 0 } r ? r : path
            : path;

    /// <summary>
    /// True when the target is the system drive itself ("C:\", "/"), not a folder on it: a whole
    /// system drive is scanned without the duplicate check.
    /// </summary>
    internal static bool IsSystemDrive(string target)
    {
        var full = System.IO.Path.GetFullPath(target).TrimEnd('/', '\\');
        return Drives.All().Any(c => c.IsSystem
            && full.Equals(c.Info.RootDirectory.FullName.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Busiest fixed drive by used space, or null.</summary>
    internal static string? PickBusiestFixedDrive()
    {
        string? best = null;
        // Starting at -1 lets a ready fixed drive with zero used bytes still be chosen over none.
        long bestUsed = -1;
        foreach (var c in Drives.All())
        {
            var d = c.Info;
            try
            {
                // Drive properties can throw on an offline or removed drive, so the checks sit
                // inside the try. Such a drive is simply skipped.
                if (c.Kind != Drives.Kind.Fixed || !d.IsReady) continue;
                var used = d.TotalSize - d.AvailableFreeSpace;
                // A strict greater-than means that on a tie the first drive listed wins.
                if (used > bestUsed) { bestUsed = used; best = d.RootDirectory.FullName; }
            }
            catch { /* offline drive */ }
        }
        return best;
    }
}
