using Zalvoza.Core.Health;

namespace Zalvoza.Tests;

public class HealthTests
{
    [Fact]
    public void DefaultOnLinuxRunsTheLinuxChecksForReal()
    {
        if (OperatingSystem.IsWindows()) return;
        // The quarantine the expiry check opens is this home's, not the user's.
        using var home = new TempHome();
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
}
