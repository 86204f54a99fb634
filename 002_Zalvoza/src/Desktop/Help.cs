using System;
using System.Diagnostics;
using System.Globalization;

namespace Zalvoza.Desktop;

/// <summary>
/// Help pages: opened in the system browser, in the current UI language.
/// </summary>
internal static class Help
{
    /// <summary>The help site's base address.</summary>
    public const string BaseUrl = "https://help.example/napoveda";

    public const string Index = "";
    public const string Cleaning = "co-zalvoza-cisti";
    public const string DiskMap = "mapa-mista";
    public const string Quarantine = "karantena";
    public const string Health = "prohlidka-zdravi";
    public const string Startup = "startup";
    public const string Safety = "bezpecnost";

    /// <summary>Opens a page of the current UI language in the system browser.</summary>
    public static void Open(string page = Index)
    {
        // An empty page name opens the index page.
        var path = string.IsNullOrEmpty(page) ? "index" : page;
        // Example: page "karantena" with a Czech UI gives BaseUrl/cs/karantena.html.
        OpenUrl($"{BaseUrl}/{UiLang()}/{path}.html");
    }

    /// <summary>
    /// Shell execute hands the address to the system's default handler; with it off, a URL would be
    /// treated as a program to start.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // A failure to open the browser should not crash the window.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // The languages the help site is available in; anything else falls back to English.
    private static readonly string[] Langs = ["en", "cs", "de", "fr", "es", "pl"];

    private static string UiLang()
    {
        // Only the two-letter language code is used, so a regional variant such as Canadian French
        // maps to fr.
        var l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        // A language with no help pages, or one whose code is not two letters, falls back to
        // English.
        return Array.IndexOf(Langs, l) >= 0 ? l : "en";
    }
}
