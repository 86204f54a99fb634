using System.Globalization;

namespace Zalvoza.Core.Resources;

/// <summary>Aplikuje zvolený jazyk rozhraní.</summary>
public static class Localization
{
    private static readonly HashSet<string> Supported =
        new(StringComparer.OrdinalIgnoreCase) { "cs", "de", "fr", "es", "pl" };

    /// <summary>Jazyky s překladem. Angličtina je zdrojový text v kódu.</summary>
    public static IReadOnlyCollection<string> SupportedLanguages => Supported;

    /// <summary>
    /// Nastaví jazyk při startu: nejdřív <c>ZALVOZA_LANG</c>, pak uložená volba,
    /// pak jazyk systému.
    /// </summary>
    public static void ApplyStartupCulture() =>
        Apply(new CultureInfo(ResolveStartupLanguage(
            Environment.GetEnvironmentVariable("ZALVOZA_LANG"),
            Settings.UserSettings.Load().Language,
            CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)));

    /// <summary>
    /// První kandidát, který je angličtina nebo má překlad; jinak "en".
    /// </summary>
    public static string ResolveStartupLanguage(string? forced, string? saved, string osCode)
    {
        // Candidates are checked in order: forced, then saved, then the OS code. An empty or
        // unsupported value falls through to the next one.
        foreach (var kandidat in new[] { forced, saved, osCode })
        {
            var kód = (kandidat ?? "").Trim();
            // English is accepted even though it is not in Supported, because it is the source
            // text. The match ignores case, so "CS" resolves to "cs".
            if (kód.Equals("en", StringComparison.OrdinalIgnoreCase) || Supported.Contains(kód))
                return kód.ToLowerInvariant();
        }
        // If no candidate has a translation, the result falls back to English.
        return "en";
    }

    // Nastaví se všechny čtyři kultury — jinak by se v jednom okně mohl
    // míchat jazyk textů a formát dat.
    public static void Apply(CultureInfo culture)
    {
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // The default thread cultures cover threads started later, which the current-culture
        // setters alone would not reach.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>Všechny jazyky rozhraní včetně angličtiny.</summary>
    public static IReadOnlyList<string> AllLanguages { get; } =
        new[] { "en", "cs", "de", "es", "fr", "pl" };
}
