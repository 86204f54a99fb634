/*
 * Tests the update check and installer against a local UpdateServer that serves one fake setup
 * file per version from a temporary directory. Serve writes those files, starts the server and
 * points ZALVOZA_UPDATE_BASE at it, and Dispose restores the variable and deletes the directory.
 */
using Zalvoza.Core.Update;
using Zalvoza.Stubs;

namespace Zalvoza.Tests;

public class UpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvoza-upd").FullName;
    /// <summary>
    /// Captured before any test changes the variable so Dispose can put it back; a null value
    /// removes the variable again.
    /// </summary>
    private readonly string? _oldBase = Environment.GetEnvironmentVariable("ZALVOZA_UPDATE_BASE");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZALVOZA_UPDATE_BASE", _oldBase);
        Directory.Delete(_dir, true);
    }

    private UpdateServer Serve(params string[] versions)
    {
        foreach (var v in versions)
            File.WriteAllBytes(Path.Combine(_dir, UpdateInstaller.LocalFileName(v)), System.Text.Encoding.ASCII.GetBytes("setup " + v));
        var server = new UpdateServer(_dir);
        Environment.SetEnvironmentVariable("ZALVOZA_UPDATE_BASE", server.BaseUrl);
        return server;
    }

    [Fact]
    public async Task NewerVersionIsOfferedAndItsDownloadMatchesTheHash()
    {
        using var server = Serve("1.1.5", "1.2.0");
        var result = await UpdateCheck.CheckAsync(new Version(1, 1, 5, 0), "0123456789abcdef0123456789abcdef");
        Assert.Equal(UpdateCheck.UpdateStatus.Available, result.Status);
        Assert.Equal("1.2.0", result.LatestVersion);

        var path = await UpdateInstaller.DownloadAsync(result.LatestVersion!);
        // The finally block cleans up downloads even when the hash assertion fails.
        try { Assert.True(UpdateInstaller.HashMatches(result.Sha256, UpdateInstaller.FileSha256(path))); }
        finally { UpdateInstaller.CleanupDownloads(); }
    }

    [Fact]
    public async Task SameVersionIsUpToDateAndAStoppedServerFails()
    {
        // Not wrapped in using, because the test stops the server partway through.
        var server = Serve("1.2.0");
        Assert.Equal(UpdateCheck.UpdateStatus.UpToDate, (await UpdateCheck.CheckAsync(new Version(1, 2, 0, 0), null)).Status);
        server.Dispose();
        Assert.Equal(UpdateCheck.UpdateStatus.Failed, (await UpdateCheck.CheckAsync(new Version(1, 0, 0), null)).Status);
    }

    [Fact]
    public void ModeDecidesWhenACheckIsDue()
    {
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        Assert.False(UpdateCheck.IsDue(UpdateCheckMode.Manual, null, now));
        Assert.True(UpdateCheck.IsDue(UpdateCheckMode.Daily, null, now));
        // Six days since the last check is not yet due in weekly mode, while one day is enough in
        // daily mode.
        Assert.False(UpdateCheck.IsDue(UpdateCheckMode.Weekly, now.AddDays(-6), now));
        Assert.True(UpdateCheck.IsDue(UpdateCheckMode.Daily, now.AddDays(-1), now));
    }
}
