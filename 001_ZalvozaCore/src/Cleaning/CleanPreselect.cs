namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Which rows of the clean tree start checked. A checkbox is a pre-made decision, and a wrong one
/// looks deliberate. The rule is pure so the tree and the tests share one.
/// </summary>
/// <remarks>
/// Defaults here go the long way round: everything off except what is both safe by its rule
/// (<see cref="CleanupRule.EnabledByDefault"/>) <b>and</b> worth 50 MB.
/// </remarks>
public static class CleanPreselect
{
    /// <summary>Rules that look safe but cost too much to pre-check.</summary>
    /// <remarks>
    /// Shader cache is out of the preset; the row stays but he picks it by hand — a large regenerable
    /// store he may not want regenerated.
    /// </remarks>
    private static readonly HashSet<string> OptIn = new(StringComparer.OrdinalIgnoreCase) { "shader-cache" };

    /// <summary>Worth pre-checking at all. 50 MB: tiny findings are noise he never asked for.</summary>
    public const long WorthItBytes = 50L * 1024 * 1024;

    /// <summary>Whether a finding starts checked.</summary>
    public static bool Select(string ruleId, long bytes) =>
        bytes >= WorthItBytes && !OptIn.Contains(ruleId);

    /// <summary>Whether a rule's rows start checked. Capability first, then worth — the two tests cannot come apart.</summary>
    public static bool Select(CleanupRule rule, long bytes) => rule.EnabledByDefault && Select(rule.Id, bytes);
}
