using Avalonia.Media;
using Zalvoza.Core.Cleaning;

namespace Zalvoza.Desktop;

/// <summary>
/// One startup-entry row in the list. The display text, tag and brush values are
/// supplied once at construction; only <see cref="IsSelected"/> changes afterwards.
/// </summary>
public sealed class StartupRowVm
{
    /// <summary>Backing model record. Exposed so callers can wire it back to disable etc.</summary>
    public required StartupEntry Entry { get; init; }

    /// <summary>Primary name shown in the row.</summary>
    public required string Name { get; init; }

    /// <summary>Small caption above <see cref="Name"/> describing where the entry lives.</summary>
    public required string LocationText { get; init; }

    /// <summary>Top-right tag content.</summary>
    public required string TagText { get; init; }

    /// <summary>Detail line shown under the name.</summary>
    public required string DetailText { get; init; }

    /// <summary>The exe the entry launches. Empty when there is none.</summary>
    public string? ExePath { get; init; }

    /// <summary>Whether the entry can be toggled.</summary>
    public required bool CanToggle { get; init; }

    /// <summary>Accent color of the row.</summary>
    public required IBrush AccentBrush { get; init; }

    /// <summary>Plain-English explanation rendered under the detail text.</summary>
    public required string WhyText { get; init; }

    /// <summary>Opacity of the whole row.</summary>
    public required double RowOpacity { get; init; }

    /// <summary>Whether the row is currently selected.</summary>
    public bool IsSelected { get; set; }
}
