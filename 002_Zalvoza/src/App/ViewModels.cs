/*
 * Display models for cleanup results, where each row holds one rule's byte total, safety note,
 * reversibility and a list of files with preformatted sizes. Computed properties turn these values
 * into text and WPF visibility for the view.
 */
using System.Collections.Generic;
using System.Windows;

namespace Zalvoza.App;

public sealed class CleanFileVm
{
    public required string Path { get; init; }
    public required string SizeText { get; init; }
}

public sealed class CleanRowVm
{
    public required string RuleId { get; init; }
    public required string Name { get; init; }
    public required long Bytes { get; init; }
    public string SizeText => MainWindow.HumanSize(Bytes);
    public required string WhySafe { get; init; }
    public required bool Reversible { get; init; }
    /// <summary>
    /// Reversible rows show the quarantine tier label and the others show the immediate tier label.
    /// </summary>
    public string TierText => Reversible ? Zalvoza.Core.Resources.Strings.GuiTierQuarantine : Zalvoza.Core.Resources.Strings.GuiTierNow;
    /// <summary>
    /// This is the only settable property; every other value is fixed at initialization.
    /// </summary>
    public bool IsSelected { get; set; }

    public required List<CleanFileVm> TopFiles { get; init; }

    /// <summary>
    /// The file detail area collapses when TopFiles is empty.
    /// </summary>
    public System.Windows.Visibility DetailVisible =>
        TopFiles.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// An empty MoreText hides the extra line.
    /// </summary>
    public System.Windows.Visibility MoreVisible =>
        MoreText.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public required string MoreText { get; init; }
    public string DetailHeader => Zalvoza.Core.Resources.Strings.GuiCleanTopFilesHeader;
}
