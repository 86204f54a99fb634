using System.IO;
using System.Text.Json;

namespace Zalvoza.Core.Settings;

/// <summary>Uživatelská nastavení uložená v %LocalAppData%\Zalvoza\settings.json.</summary>
public sealed class UserSettings
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Jazyk UI: "cs", "en", …; null = systémový.</summary>
    public string? Language { get; set; }

    /// <summary>Režim kontroly nové verze.</summary>
    public string? UpdateCheck { get; set; }

    /// <summary>Kdy naposledy proběhla kontrola aktualizací (UTC).</summary>
    public DateTime? LastUpdateCheckUtc { get; set; }

    /// <summary>Poslední známá výška okna.</summary>
    public double? WindowHeight { get; set; }

    /// <summary>Poslední známá výška užitné plochy okna (bez titulku).</summary>
    public double? WindowClientHeight { get; set; }

    /// <summary>Disk map: zobrazit i vyměnitelné jednotky.</summary>
    public bool DiskMapShowRemovable { get; set; }
    /// <summary>Disk map: zobrazit i cloudové složky.</summary>
    public bool DiskMapShowCloud { get; set; }

    /// <summary>Kolikrát uživatel uvolnil místo.</summary>
    public int CleanupCount { get; set; }

    /// <summary>Zpětná vazba už byla odeslána.</summary>
    public bool FeedbackDone { get; set; }

    /// <summary>Kolikrát byla uživateli nabídnuta zpětná vazba.</summary>
    public int FeedbackAskCount { get; set; }

    /// <summary>Uživatel vyjádřil spokojenost.</summary>
    public bool Happy { get; set; }

    /// <summary>Čas poslední výzvy k podpoře (UTC).</summary>
    public DateTime? LastCoffeeUtc { get; set; }

    // ---- Anonymní identifikátor instalace (čistý GUID; žádný otisk hardwaru) ----

    /// <summary>Povoleno odesílat anonymní ID instalace.</summary>
    public bool SendInstallId { get; set; } = true;

    /// <summary>Anonymní GUID instalace.</summary>
    public string? InstallId { get; set; }

    /// <summary>
    /// Anonymní ID instalace pro požadavky na server. Platné existující GUID se použije;
    /// jinak vznikne nové a uloží se. Vrací null, když odesílání není povoleno.
    /// </summary>
    /// <param name="savePath">
    /// Soubor, kam se nové ID zapíše; null = výchozí umístění.
    /// </param>
    public string? InstallIdForReport(string? savePath = null)
    {
        // When sending is disabled, no ID is generated or stored.
        if (!SendInstallId) return null;

        // Only 32 lowercase hex characters pass, the "N" format of Guid. A value with hyphens or
        // uppercase is replaced.
        if (IsValidInstallId(InstallId))
            return InstallId;

        // The "N" format gives 32 lowercase hex digits with no hyphens, which IsValidInstallId
        // accepts.
        InstallId = Guid.NewGuid().ToString("N");

        try
        {
            // If saving fails, the new ID stays in memory and is used for this process only. The
            // next run may generate a different one.
            if (savePath is null) Save(); else SaveTo(savePath, this);
        }
        catch
        {
            // locked or denied — return this process value instead of blocking the report
        }

        return InstallId;
    }

    /// <summary>InstallId jako čistý GUID (32 hex znaků).</summary>
    public static bool IsValidInstallId(string? id) =>
        id is { Length: 32 } && id.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));


    public static UserSettings Load() => LoadFrom(DefaultPath);
    public void Save() => SaveTo(DefaultPath, this);

    public static UserSettings LoadFrom(string path)
    {
        try
        {
            // A missing file, unreadable JSON or a JSON null all yield default settings. Loading
            // never throws.
            if (!File.Exists(path)) return new UserSettings();
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), JsonOpts)
                   ?? new UserSettings();
        }
        catch
        {
            return new UserSettings();
        }
    }

    public static void SaveTo(string path, UserSettings settings)
    {
        // The parent folder is created first, because WriteAllText fails when it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This overwrites the whole file with the current values.
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOpts));
    }

    private static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                     "Zalvoza", "settings.json");
}
