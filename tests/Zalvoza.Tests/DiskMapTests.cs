/*
 * Fills a folder with files chosen to land in each disk map bucket and checks DiskMapScanner's
 * report, with the thresholds scaled down to match. Two smaller tests cover a missing root and the
 * difference between logical and on-disk sizes.
 */
using Zalvoza.Core.Insight;

namespace Zalvoza.Tests;

public sealed class DiskMapTests : IDisposable
{
    private const int MiB = 1 << 20;
    private readonly string _root = Directory.CreateTempSubdirectory("zalvoza-map-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The bytes follow seed + i % 251, so files with the same seed and length have the same
    /// content.
    /// </summary>
    private string Put(string rel, int bytes, byte seed = 1, DateTime? lastWrite = null)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[bytes];
        for (int i = 0; i < bytes; i++) data[i] = (byte)(seed + i % 251);
        File.WriteAllBytes(path, data);
        if (lastWrite is { } t) File.SetLastWriteTime(path, t);
        return path;
    }

    /// <summary>A folder with something for every bucket, scanned with thresholds scaled down to it.</summary>
    private DiskMapReport FillAndScan()
    {
        Put("media/movie.mp4", 3 * MiB);
        Put("a/photo.jpg", MiB, 7);
        Put("b/photo-copy.jpg", MiB, 7);
        Put("c/photo.jpg", MiB, 7);
        // Same size, same ends, one byte apart in the middle: only a whole read tells them apart.
        Put("same/x1.bin", MiB, 9);
        var x2 = Put("same/x2.bin", MiB, 9);
        // The middle byte is overwritten with zero, so x2 differs from x1 only there.
        using (var s = File.OpenWrite(x2)) { s.Position = MiB / 2; s.WriteByte(0); }
        Put("archive/old.iso", 2 * MiB, 3, DateTime.Now.AddDays(-800));
        for (int i = 0; i < 30; i++) Put($"store/{i}.{(i < 20 ? "wal" : "db")}", 10);
        Put("app/node_modules/pkg/index.js", 100);
        // Thresholds: top folders from 1 MiB, three largest files, big files from 1.5 MiB,
        // duplicate candidates from 0.5 MiB and nests from 25 files. OnDiskSize false counts exact
        // bytes.
        return new DiskMapScanner(new DiskMapOptions
        {
            MountPoints = [], OnDiskSize = false, TopFolderMinBytes = MiB, LargestFiles = 3, BigFileThreshold = 3 * MiB / 2,
            DupCandidateThreshold = MiB / 2, NestFileCountThreshold = 25,
        }).Scan(_root);
    }

    [Fact]
    public void ScanSortsAFolderIntoEveryBucket()
    {
        var r = FillAndScan();

        Assert.Null(r.Error);
        // 10 MiB of large files (3 movie + 3 photos + 2 in same + 2 iso), plus 30 ten-byte store
        // files and the 100-byte index.js.
        Assert.Equal(10L * MiB + 30 * 10 + 100, r.ScannedBytes);
        Assert.Equal(r.ScannedBytes, r.Tree!.Bytes);
        // Only folders of at least 1 MiB are listed; store and app fall below that.
        Assert.Equal(["media", "archive", "same", "a", "b", "c"], r.TopFolders.Select(f => f.Name));
        Assert.Equal(Path.Combine(_root, "media", "movie.mp4"), r.LargestFiles[0].Path);
        Assert.Equal(FileCategory.Video, r.LargestFiles[0].Category);
        Assert.Equal(3, r.LargestFiles.Count);

        var dup = Assert.Single(r.ByBucket(SpaceBucket.Duplicate));
        Assert.Equal(new[] { "a/photo.jpg", "b/photo-copy.jpg", "c/photo.jpg" }.Select(p => Path.Combine(_root, p)), dup.Copies);
        // Three 1 MiB copies give 2 MiB, the space taken beyond one copy.
        Assert.Equal(2L * MiB, dup.Bytes);
        Assert.False(dup.Unverified);

        // Only old.iso is both over 1.5 MiB and 800 days old; the larger movie is new.
        Assert.Equal(Path.Combine(_root, "archive", "old.iso"), Assert.Single(r.ByBucket(SpaceBucket.BigOld)).Path);

        var nest = Assert.Single(r.ByBucket(SpaceBucket.FileNest));
        Assert.Equal(Path.Combine(_root, "store"), nest.Path);
        Assert.Equal(30, nest.FileCount);
        // 30 files pass the threshold of 25: 20 .wal and 10 .db.
        Assert.Equal([new ExtShare("wal", 20), new ExtShare("db", 10)], nest.ExtBreakdown);

        var regen = Assert.Single(r.RegenerableSure);
        Assert.Equal(Path.Combine(_root, "app", "node_modules"), regen.Path);
        Assert.Equal("DiskMap_Regen_NodeModules", regen.NoteKey);
    }

    [Fact]
    public void MissingRootIsNotFound()
        => Assert.Equal("not-found", new DiskMapScanner(null).Scan(Path.Combine(_root, "nope")).Error);

    [Fact]
    public void OnDiskSizeCountsWholeBlocks()
    {
        Put("one.txt", 1);
        Assert.Equal(1, new DiskMapScanner(new DiskMapOptions { OnDiskSize = false }).Scan(_root).ScannedBytes);
        // The default options count whole blocks, so a single byte takes at least 512.
        Assert.True(new DiskMapScanner(null).Scan(_root).ScannedBytes >= 512);
    }
}
