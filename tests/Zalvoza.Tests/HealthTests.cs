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
        string[] linux = ["disk-space", "data-disk-space", "memory-pressure", "linux-failed-units", "linux-leftovers", "startup-bloat", "quarantine-expiry"];
        Assert.Equal(linux, HealthChecker.Default().Select(c => c.Id));
        var report = new HealthChecker().Run();
        Assert.Equal(linux, report.Results.Select(r => r.Id));
        var memory = Assert.Single(report.Results, r => r.Id == "memory-pressure");
        Assert.False(memory.IsUnknown);
        var meter = Assert.Single(memory.Meters);
        Assert.NotEmpty(meter.Slices);
        Assert.True(meter.Slices.Sum(s => s.Bytes) > 0);
        // "/" is the system drive, measured by disk-space, never a data disk.
        var data = report.Results.Single(r => r.Id == "data-disk-space");
        Assert.DoesNotContain(data.Meters, m => m.Root == "/");
    }

    [Theory]
    [InlineData(8388608, 0, 0, HealthSeverity.Ok)]            // half available
    [InlineData(1048576, 4194304, 262144, HealthSeverity.Warning)]  // low, swap nearly full
    [InlineData(1048576, 4194304, 3145728, HealthSeverity.Ok)]      // low, swap takes it
    [InlineData(524288, 0, 0, HealthSeverity.Warning)]        // low, no swap
    public void MemoryPressureReadsMeminfo(long availKb, long swapKb, long swapFreeKb, HealthSeverity expected)
    {
        var dir = Directory.CreateTempSubdirectory("zalvoza-mem").FullName;
        try
        {
            var file = Path.Combine(dir, "meminfo");
            File.WriteAllText(file, $"MemTotal: 16777216 kB\nMemFree: 123456 kB\nMemAvailable: {availKb} kB\nSwapTotal: {swapKb} kB\nSwapFree: {swapFreeKb} kB\n");
            var r = new MemoryPressureCheck(file).Run();
            Assert.Equal(expected, r.Severity);
            Assert.Equal(expected == HealthSeverity.Ok, r.ExcludeFromScore);
            var meter = Assert.Single(r.Meters);
            Assert.Equal(1 - availKb / 16777216.0, meter.Fraction, 3);
            Assert.Equal(expected == HealthSeverity.Warning, meter.Ailing);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MemoryPressureWithoutAReadableMeminfoIsUnknown()
    {
        var dir = Directory.CreateTempSubdirectory("zalvoza-mem").FullName;
        try
        {
            var file = Path.Combine(dir, "meminfo");
            File.WriteAllText(file, "MemTotal: 16777216 kB\nMemFree: x\n");
            Assert.True(new MemoryPressureCheck(file).Run().IsUnknown);
            Assert.True(new MemoryPressureCheck(Path.Combine(dir, "none")).Run().IsUnknown);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void FailedUnitsNamesUnitsAndHowToAsk()
    {
        var r = new FailedUnitsCheck(user => user ? "sync.service loaded failed failed Sync\n"
            : "● foo.service loaded failed failed Foo daemon\nbar.mount loaded failed failed /bar\n").Run();
        Assert.Equal(HealthSeverity.Info, r.Severity);
        Assert.Equal("foo.service,bar.mount,sync.service", r.Facts["units"]);
        Assert.Contains("systemctl status foo.service bar.mount", r.CopyText);
        Assert.Contains("systemctl --user status sync.service", r.CopyText);

        Assert.Equal(HealthSeverity.Ok, new FailedUnitsCheck(user => user ? null : "").Run().Severity);
        Assert.True(new FailedUnitsCheck(_ => null).Run().IsUnknown);
    }

    [Theory]
    [InlineData("/home", "btrfs", Drives.Kind.Fixed)]
    [InlineData("/snap/core22/1380", "squashfs", Drives.Kind.Other)]
    [InlineData("/boot/efi", "vfat", Drives.Kind.Other)]
    [InlineData("/media/x/FLASH", "vfat", Drives.Kind.Removable)]
    [InlineData("/home/x/gdrive", "fuse.rclone", Drives.Kind.Virtual)]
    [InlineData("/mnt/win", "fuseblk", Drives.Kind.Fixed)]
    public void ClassifyLinuxMounts(string mount, string fs, Drives.Kind expected) =>
        Assert.Equal(expected, Drives.Classify(mount, fs));
}
