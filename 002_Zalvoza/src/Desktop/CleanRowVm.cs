using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Zalvoza.Core.Resources;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Zalvoza.Core;

namespace Zalvoza.Desktop;

/// <summary>Card-subsection row: one file underneath the clean line.</summary>
public sealed class CleanFileVm
{
    /// <summary>
    /// Text only, with the size preformatted, so the card subsection does no formatting of its own.
    /// </summary>
    public required string Path { get; init; }
    public required string SizeText { get; init; }
}

/// <summary>Cache row viewmodel for the Avalonia shell (clean card).</summary>
public sealed class CleanRowVm
{
    /// <summary>
    /// The only settable property; every other value is fixed at construction, so a selection
    /// toggle is the only change a row sees after it is built.
    /// </summary>
    public bool IsSelected { get; set; }
    public required string RuleId { get; init; }
    public required string Name { get; init; }
    public required long Bytes { get; init; }
    /// <summary>
    /// Recomputed from Bytes on every read, so it always matches the byte count without a separate
    /// stored string.
    /// </summary>
    public string SizeText => MainWindow.HumanSize(Bytes);
    public required string WhySafe { get; init; }
    public required bool Reversible { get; init; }
    // When Reversible == false the clean is permanent, so the chip shows the
    // immediate tier; a reversible chip on a permanent clean would mislead.
    public string TierText => Reversible ? Strings.GuiTierQuarantine : Strings.GuiTierNow;
    // Largest files shown in the card subsection (possibly empty).
    public required List<CleanFileVm> TopFiles { get; init; }
    // Extra detail text below the files (empty => not shown).
    public required string MoreText { get; init; }
    // Convenience for AXAML bindings: the subsection isn't displayed when there are no files.
    public bool DetailVisible => TopFiles.Count > 0;
    // True when there is extra detail text to display.
    public bool MoreVisible => MoreText.Length > 0;
    /// <summary>
    /// Same header for every row; it comes from the shared string resources rather than per-row
    /// data.
    /// </summary>
    public string DetailHeader => Strings.GuiCleanTopFilesHeader;
}
