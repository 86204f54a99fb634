using System.Text.Json.Serialization;

namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Jedna položka v karanténě: soubor, hodnota registru nebo položka spouštění.
/// </summary>
public sealed class QuarantineEntry
{
    /// <summary>
    /// 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public QuarantineKind Kind { get; set; }
    /// <summary>
    /// Local time together with its offset.
    /// </summary>
    public DateTimeOffset QuarantinedAt { get; set; } = DateTimeOffset.Now;
    public string Label { get; set; } = "";
    public long SizeBytes { get; set; }
    public string? OriginalPath { get; set; }
    public string? StoredPath { get; set; }

    // Registr: umístění a původní hodnota.
    public string? RegHive { get; set; }
    public string? RegSubKey { get; set; }
    public string? RegName { get; set; }
    public string? RegValueKind { get; set; }
    public string? RegValueData { get; set; }

    // Doplňková data položky; je-li null, do JSON se nezapisují.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Payload { get; set; }

    /// <summary>
    /// Derived from Kind and not serialized. True only for the five startup-related kinds listed.
    /// </summary>
    [JsonIgnore]
    public bool IsStartup => Kind is QuarantineKind.StartupShortcut
        or QuarantineKind.StartupApproved
        or QuarantineKind.PackagedStartup
        or QuarantineKind.AutostartDesktop
        or QuarantineKind.SystemdUserUnit;
}

public sealed class QuarantineManifest
{
    public List<QuarantineEntry> Entries { get; set; } = new();
}
