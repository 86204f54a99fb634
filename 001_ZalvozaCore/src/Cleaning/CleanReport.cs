namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Výsledek čištění. BytesTotal zahrnuje uvolněné bajty i bajty přesunuté do karantény.
/// </summary>
public sealed class CleanReport
{
    public long BytesFreed { get; set; }
    public long BytesQuarantined { get; set; }
    public int FilesHandled { get; set; }
    public int Skipped { get; set; }
    public bool Cancelled { get; set; }
    public bool UsedWindowsTools { get; set; }
    /// <summary>
    /// Get-only, so errors are appended and the list itself is never replaced.
    /// </summary>
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Computed, so it always matches the two byte counters.
    /// </summary>
    public long BytesTotal => BytesFreed + BytesQuarantined;
}
