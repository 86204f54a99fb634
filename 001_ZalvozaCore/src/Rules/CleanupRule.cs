using Zalvoza.Core.Resources;

namespace Zalvoza.Core;

/// <summary>
/// One cleaning rule: where to look, what to take and how (quarantine or delete). The rule files
/// (<see cref="RuleProvider"/>) hold these; the phrases come from Strings.
/// </summary>
public sealed class CleanupRule
{
    private readonly string? _name;
    private readonly string? _whySafe;

    public string Id { get; init; } = "";

    /// <summary>In the user's language; a rule with no phrase keeps the name it was given, or its
    /// id.</summary>
    public string Name
    {
        get => Strings.RuleName(Id, _name ?? Id);
        init => _name = value;
    }

    public CleanupCategory Category { get; init; }

    /// <summary>True unless the rule says otherwise: an off rule runs only when the user picks
    /// it.</summary>
    public bool EnabledByDefault { get; init; } = true;

    public bool RequiresAdmin { get; init; }

    /// <summary>True: files go to the quarantine; false: they are deleted outright.</summary>
    public bool Reversible { get; init; }

    /// <summary>Files written within this many days are left alone; 0 = no age limit.</summary>
    public int MinAgeDays { get; init; }

    /// <summary>Which files of a walked folder count; a path that names a file is taken as it
    /// is.</summary>
    public string FileMask { get; init; } = "*";

    /// <summary>Patterns for <see cref="PathExpander.Expand"/>. The bin rule leaves it empty and
    /// finds its own.</summary>
    public List<string> Paths { get; } = [];

    public bool UsesWindowsHandlers { get; init; }

    /// <summary>Names of HKLM\…\Explorer\VolumeCaches subkeys (Disk Cleanup handlers).</summary>
    public List<string> WindowsHandlers { get; } = [];

    public string WhySafe
    {
        get => Strings.RuleWhySafe(Id, _whySafe ?? "");
        init => _whySafe = value;
    }
}
