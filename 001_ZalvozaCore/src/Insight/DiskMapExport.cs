/*
 * Writes a disk map report into an Excel workbook with one sheet per finding type. Each sheet is
 * created with AddSheet, gets a header row of localized column names first, then one row per item,
 * and sheets appear in the order they are added. Nothing reaches the file until Save runs after
 * every sheet is filled.
 */
namespace Zalvoza.Core.Insight;

public static class DiskMapExport
{
    public static void ToXlsx(DiskMapReport r, string path)
    {
        var w = new XlsxWriter();

        // Duplicate groups: one row per copy.
        var dup = w.AddSheet(Resources.Strings.XlsSheetDuplicates);
        dup.Add(Resources.Strings.XlsColGroup, Resources.Strings.XlsColReclaimable, Resources.Strings.XlsColSize, Resources.Strings.XlsColPath, Resources.Strings.XlsColDupCheck);
        // Group number shared by all copies of one duplicate set, so the rows of a set can be told
        // apart; the first set gets 1.
        long g = 0;
        foreach (var f in r.ByBucket(SpaceBucket.Duplicate))
        {
            g++;
            // f.Bytes goes in the reclaimable column, and the size of one copy is recovered from
            // it by dividing by the copies beyond the first. For example, 3 copies with 200
            // reclaimable bytes give 100 per copy; a set with a single copy shows its bytes
            // unchanged.
            var each = f.Copies.Count > 1 ? f.Bytes / (f.Copies.Count - 1) : f.Bytes;
            // Marks whether the set was confirmed by a sampled comparison or a full one.
            var check = f.Unverified ? Resources.Strings.XlsDupCheckSample : Resources.Strings.XlsDupCheckFull;
            foreach (var copy in f.Copies)
                dup.Add(g, f.Bytes, each, copy, check);
        }

        var big = w.AddSheet(Resources.Strings.XlsSheetBigOld);
        big.Add(Resources.Strings.XlsColPath, Resources.Strings.XlsColSize, Resources.Strings.XlsColModified);
        foreach (var f in r.ByBucket(SpaceBucket.BigOld))
            big.Add(f.Path, f.Bytes, f.LastWrite.ToString("yyyy-MM-dd"));

        var regen = w.AddSheet(Resources.Strings.XlsSheetRegen);
        regen.Add(Resources.Strings.XlsColFolder, Resources.Strings.XlsColSize, Resources.Strings.XlsColTier, Resources.Strings.XlsColWhy);
        foreach (var f in r.RegenerableSure)
            regen.Add(f.Path, f.Bytes, Resources.Strings.XlsTierSure, Resources.Strings.DiskMapNote(f.NoteKey));
        foreach (var f in r.RegenerableVerify)
            regen.Add(f.Path, f.Bytes, Resources.Strings.XlsTierVerify, Resources.Strings.DiskMapVerifyNote);

        var top = w.AddSheet(Resources.Strings.XlsSheetTopFolders);
        top.Add(Resources.Strings.XlsColFolder, Resources.Strings.XlsColSize);
        foreach (var d in r.TopFolders)
            top.Add(d.Path, d.Bytes);

        var nests = w.AddSheet(Resources.Strings.XlsSheetFileNests);
        nests.Add(Resources.Strings.XlsColFolder, Resources.Strings.XlsColFiles, Resources.Strings.XlsColAvgSize, Resources.Strings.XlsColSize, Resources.Strings.XlsColBreakdown);
        foreach (var f in r.ByBucket(SpaceBucket.FileNest))
        {
            // Integer division, so the average is rounded down; an empty nest shows 0 rather than
            // dividing by zero.
            var avg = f.FileCount > 0 ? f.Bytes / f.FileCount : 0L;
            // Each extension's share is rounded separately, so the shares need not add up to 100;
            // 3 of 8 files gives 37.5, which rounds to 38.
            var composition = string.Join(", ", f.ExtBreakdown.Select(e =>
                (string.IsNullOrEmpty(e.Ext) ? Resources.Strings.DiskMapNestNoExt : e.Ext) + " " + (f.FileCount > 0 ? (int)Math.Round(100.0 * e.Count / f.FileCount) : 0) + "%"));
            nests.Add(f.Path, f.FileCount, avg, f.Bytes, composition);
        }

        var largest = w.AddSheet(Resources.Strings.XlsSheetLargestFiles);
        largest.Add(Resources.Strings.XlsColPath, Resources.Strings.XlsColSize, Resources.Strings.XlsColType);
        foreach (var f in r.LargestFiles)
            largest.Add(f.Path, f.Bytes, FileTypes.IconLabel(f.Category));

        var hogs = w.AddSheet(Resources.Strings.XlsSheetKnownHogs);
        hogs.Add(Resources.Strings.XlsColPath, Resources.Strings.XlsColSize, Resources.Strings.XlsColWhy);
        foreach (var f in r.ByBucket(SpaceBucket.KnownHog))
            hogs.Add(f.Path, f.Bytes, Resources.Strings.DiskMapNote(f.NoteKey));

        w.Save(path);
    }
}

/// <summary>
/// Progress of duplicate verification: bytes of the candidates read so far,
/// out of the total.
/// </summary>
public readonly record struct DupCheckProgress(long DoneBytes, long TotalBytes);
