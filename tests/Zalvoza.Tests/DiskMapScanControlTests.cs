/*
 * Scans two folders holding identical files with a DiskMapScanner and checks three things: the
 * duplicate comparison's progress reports, skipping that comparison, and cancelling the scan.
 */
using Zalvoza.Core.Insight;

namespace Zalvoza.Tests;

/// <summary>What the disk map window asks of a running scan: the comparison's progress, skipping it, cancelling.</summary>
public sealed class DiskMapScanControlTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalvoza-mapctl-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Calls the callback right away, unlike Progress&lt;T&gt;, so seen is complete by the time
    /// Scan returns.
    /// </summary>
    private sealed class Now<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public void TheComparisonReportsItsBytesCanBeSkippedAndTheScanCancelled()
    {
        foreach (var d in new[] { "a", "b" })
        {
            Directory.CreateDirectory(Path.Combine(_root, d));
            File.WriteAllBytes(Path.Combine(_root, d, "x.bin"), new byte[4096]);
        }
        // With no mount points and a one-byte candidate threshold, the two 4096-byte files become
        // duplicate candidates.
        var scanner = new DiskMapScanner(new DiskMapOptions { MountPoints = [], DupCandidateThreshold = 1 });

        var seen = new List<DupCheckProgress>();
        var full = scanner.Scan(_root, dupProgress: new Now<DupCheckProgress>(seen.Add));
        Assert.False(Assert.Single(full.ByBucket(SpaceBucket.Duplicate)).Unverified);
        // 8192 is the bytes of both files; the reports go from nothing known, to the known total,
        // to everything compared.
        Assert.Equal([new(0, 0), new(0, 8192), new(8192, 8192)], seen);

        using var skip = new CancellationTokenSource();
        // A token cancelled from the start: passed as skipVerify it leaves the group unverified,
        // passed as cancel it aborts the whole scan.
        skip.Cancel();
        Assert.True(Assert.Single(scanner.Scan(_root, skipVerify: skip.Token).ByBucket(SpaceBucket.Duplicate)).Unverified);

        Assert.Throws<OperationCanceledException>(() => scanner.Scan(_root, cancel: skip.Token));
    }
}
