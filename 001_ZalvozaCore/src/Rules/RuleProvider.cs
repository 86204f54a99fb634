using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoza.Core;

/// <summary>
/// Loads the rules shipped beside the program for this platform (<c>rules.windows.json</c> or
/// <c>rules.linux.json</c>) plus the user's own overlay file, if there is one.
/// </summary>
public static class RuleProvider
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        // Rules and Paths are get-only lists; the reader fills them in place.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The overlay read when none is named:
    /// <c>&lt;LocalAppData&gt;/Zalvoza/rules.json</c>.</summary>
    public static string DefaultOverlayPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Zalvoza", "rules.json");

    /// <summary>
    /// Throws when the shipped file is missing or either file is not valid JSON. An overlay rule
    /// replaces the shipped rule with the same id, any other is added; its NeverTouch fragments
    /// are added to the shipped ones.
    /// </summary>
    /// <param name="overlay">The overlay file; null reads <see cref="DefaultOverlayPath"/>.</param>
    public static RuleSet Load(string? overlay = null)
    {
        var shipped = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "rules.windows.json" : "rules.linux.json");
        var set = Read(shipped);

        overlay ??= DefaultOverlayPath;
        if (!File.Exists(overlay)) return set;
        var extra = Read(overlay);
        foreach (var rule in extra.Rules)
        {
            var i = set.Rules.FindIndex(r => string.Equals(r.Id, rule.Id, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) set.Rules[i] = rule;
            else set.Rules.Add(rule);
        }
        set.NeverTouch.AddRange(extra.NeverTouch);
        return set;
    }

    private static RuleSet Read(string path) =>
        JsonSerializer.Deserialize<RuleSet>(File.ReadAllText(path), JsonOpts)
        ?? throw new InvalidDataException(path);
}
