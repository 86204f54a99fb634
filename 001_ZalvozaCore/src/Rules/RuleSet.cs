namespace Zalvoza.Core;

/// <summary>The rules plus the fragments of paths no rule may ever touch.</summary>
public sealed class RuleSet
{
    public List<CleanupRule> Rules { get; } = [];

    /// <summary>Path fragments, written with <c>\</c>; see <see cref="Safety"/>.</summary>
    public List<string> NeverTouch { get; } = [];
}
