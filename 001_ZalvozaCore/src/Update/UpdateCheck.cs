using System.Net.Http;
using System.Text.Json;

namespace Zalvoza.Core.Update;

/// <summary>
/// Asks the update server (the same address as <see cref="UpdateInstaller.BaseUrl"/>) which
/// version is the newest, and decides when a scheduled check is due.
/// </summary>
/// <remarks>
/// The server answers <c>GET /latest.json</c> with <c>{"version": "1.2.0", "sha256": "…"}</c>:
/// the newest installer and the SHA-256 of its file, which the download is checked against.
/// </remarks>
public static class UpdateCheck
{
    public enum UpdateStatus { Available, UpToDate, Failed }

    /// <summary>What a check found; the version and hash are set only when one is available.</summary>
    public sealed record Result(UpdateStatus Status, string? LatestVersion = null, string? Sha256 = null);

    /// <summary>The modes in the order the menu offers them.</summary>
    public static IReadOnlyList<UpdateCheckMode> Modes { get; } =
        [UpdateCheckMode.Daily, UpdateCheckMode.Weekly, UpdateCheckMode.Monthly, UpdateCheckMode.Manual];

    /// <summary>The stored setting back as a mode; nothing stored, or anything unknown, is
    /// weekly.</summary>
    public static UpdateCheckMode ParseMode(string? stored) =>
        Enum.TryParse<UpdateCheckMode>(stored, ignoreCase: true, out var mode) && Enum.IsDefined(mode)
            ? mode : UpdateCheckMode.Weekly;

    /// <summary>The value stored in <c>UserSettings.UpdateCheck</c> for a mode.</summary>
    public static string ModeKey(UpdateCheckMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>
    /// Whether a scheduled check should run now: never when manual, at once when no check has
    /// succeeded yet, else once the mode's interval has passed since the last one.
    /// </summary>
    public static bool IsDue(UpdateCheckMode mode, DateTime? lastUtc, DateTime nowUtc)
    {
        if (mode == UpdateCheckMode.Manual) return false;
        if (lastUtc is null) return true;
        var interval = mode switch
        {
            UpdateCheckMode.Daily => TimeSpan.FromDays(1),
            UpdateCheckMode.Monthly => TimeSpan.FromDays(30),
            _ => TimeSpan.FromDays(7),
        };
        return nowUtc - lastUtc.Value >= interval;
    }

    /// <summary>
    /// Asks the server for the newest version. Any failure — no network, a bad answer — is
    /// <see cref="UpdateStatus.Failed"/>, never an exception. The install id goes along only when
    /// the user allows it (null otherwise).
    /// </summary>
    public static async Task<Result> CheckAsync(Version current, string? installId)
    {
        try
        {
            // Compared on three parts, as the installers are named: 1.2.0.0 is the same as 1.2.0.
            var now = Version.Parse(current.ToString(3));
            var url = $"{UpdateInstaller.BaseUrl}/latest.json";
            if (installId is not null) url += "?id=" + Uri.EscapeDataString(installId);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvozaTheCleaner");
            using var doc = JsonDocument.Parse(await http.GetStringAsync(url).ConfigureAwait(false));
            var latest = doc.RootElement.GetProperty("version").GetString();
            if (!Version.TryParse(latest, out var latestVersion)) return new Result(UpdateStatus.Failed);
            var sha = doc.RootElement.TryGetProperty("sha256", out var s) ? s.GetString() : null;

            return latestVersion > now
                ? new Result(UpdateStatus.Available, latest, sha)
                : new Result(UpdateStatus.UpToDate);
        }
        catch (Exception)
        {
            return new Result(UpdateStatus.Failed);
        }
    }
}
