using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace Zalvoza.Core.Cleaning;

/// <summary>
/// One application that starts with Windows, and what is known about turning it off.
/// </summary>
/// <remarks>
/// <b>Disable, never delete.</b> What looks unnecessary may be someone's printing or backup tool;
/// disabling is reversible with Windows's own tooling.
/// </remarks>
public sealed class StartupEntry
{
    public required string Name { get; init; }
    public required StartupLocation Location { get; init; }

    /// <summary>The launch command line, for classic entries. Null for shortcuts and tasks.</summary>
    public string? Command { get; init; }

    /// <summary>The shortcut's own path, for quarantining or opening its folder.</summary>
    public string? ShortcutPath { get; init; }

    /// <summary>True when this row is shown as sensitive.</summary>
    public bool Sensitive { get; init; }

    /// <summary>True when the user has already turned this entry off.</summary>
    public bool Disabled { get; init; }

    /// <summary>Writing the HKLM value or the shared startup folder needs elevation.</summary>
    public bool RequiresAdmin => Location is StartupLocation.HklmRun
                                      or StartupLocation.HklmRunWow6432
                                      or StartupLocation.CommonStartupFolder;

    /// <summary>Package family behind a <see cref="StartupLocation.PackagedTask"/> row.</summary>
    public string? PackageFamily { get; init; }

    /// <summary>Store task id of a <see cref="StartupLocation.PackagedTask"/>; other locations use
    /// <see cref="ShortcutPath"/>.</summary>
    public string? TaskId { get; init; }

    /// <summary>True when a Windows rule, not this user's own settings, decides whether the app may
    /// start.</summary>
    public bool PolicyControlled { get; init; }

    /// <summary>A packaged entry that a Windows rule controls: the row says so instead of offering a
    /// control that does not exist.</summary>
    public bool ZalvozaCannotDisable =>
        Location == StartupLocation.PackagedTask && PolicyControlled;
}
