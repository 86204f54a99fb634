/*
 * Runs the real health checks on Linux, and on Windows checks how DiskLedger attributes disk
 * errors when a matching disk is attached.
 */
using System.Runtime.Versioning;
using Zalvoza.Core.Health;
using Zalvoza.Core.Health.Checks;

namespace Zalvoza.Tests;

public class HealthTests
{
    [Fact]
    public void DefaultOnLinuxRunsTheLinuxChecksForReal()
    {
        if (OperatingSystem.IsWindows()) return;
        // The quarantine the expiry check opens is this home's, not the user's.
        using var home = new TempHome();
        // The checks run against the real system, so only the shape of the results is asserted,
        // not their values.
        var report = new HealthChecker().Run();
        var memory = Assert.Single(report.Results, r => r.Id == "memory-pressure");
        Assert.False(memory.IsUnknown);
        var meter = Assert.Single(memory.Meters);
        Assert.NotEmpty(meter.Slices);
        Assert.True(meter.Slices.Sum(s => s.Bytes) > 0);
        // "/" is the system drive, measured by disk-space, never a data disk.
        var data = report.Results.Single(r => r.Id == "data-disk-space");
        Assert.DoesNotContain(data.Meters, m => m.Root == "/");
    }

    [Fact]
    [SupportedOSPlatform("windows")]
    public void DiskErrorsStayWithAnAbsentDiskEvenWhenItsTwinIsAttached()
    {
        var boot = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        var gone = new DiskLedger.Disk(1, "SSD 1TB", "GONE", 1_000_000, ["E:"]);
        var twin = new DiskLedger.Disk(1, "SSD 1TB", "TWIN", 1_000_000, ["F:"]);
        // The absent disk and the attached one share model and size but differ in serial and drive
        // letters. The errors stay with GONE, and because it is absent no letters are given.
        var a = DiskLedger.Attribute([new(boot, [gone])], [twin], 1, boot.AddHours(1));
        Assert.Equal("GONE", a.Serial);
        Assert.Empty(a.Letters);
    }
}
