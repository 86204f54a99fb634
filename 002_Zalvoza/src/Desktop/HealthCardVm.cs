using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Zalvoza.Core.Health;
using Zalvoza.Core.Health.Checks;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

/// <summary>Immutable view of one card. Built fresh per scan — no INotifyPropertyChanged:
/// a card never changes after it is produced.</summary>
public sealed class HealthCardVm
{
    public required string Glyph { get; init; }
    public required IBrush Accent { get; init; }
    public required string Title { get; init; }
    public required string Finding { get; init; }
    public required string Advice { get; init; }

    // The advice line is hidden when there is nothing to advise.
    public bool AdviceVisible => !string.IsNullOrWhiteSpace(Advice);

    // Small grey tag: whether Zalvoza can fix the finding or you must act yourself.
    // Empty for purely informational rows.
    public required string ActionTag { get; init; }
    public bool TagVisible => !string.IsNullOrWhiteSpace(ActionTag);

    public bool FixVisible { get; init; }
    public required string FixLabel { get; init; }

    // Fix button icon and its ink — filled for disk cleanup, stroked for startup;
    // nulls for the rest.
    public Geometry? FixIcon { get; init; }
    public bool FixIconVisible => FixIcon is not null;
    public IBrush? FixIconFill { get; init; }
    public IBrush? FixIconStroke { get; init; }
    public double FixIconThickness { get; init; }

    // FixButton vs TuneButton — chosen here, so the view does not decide by id.
    public ControlTheme? FixTheme { get; init; }
    public required string FixTip { get; init; }

    // Launch the user's own tool from the finding's row.
    public string LaunchLabel { get; init; } = "";
    public bool LaunchVisible { get; init; }

    // Copy text the user runs as a search themselves.
    public string CopyLabel { get; init; } = "";
    public string CopyTip { get; init; } = "";
    public bool CopyVisible { get; init; }

    public required IReadOnlyList<MeterVm> Meters { get; init; }
    /// <summary>
    /// Meters is required and built from the result's meters, so it is never null here; an empty
    /// list hides the meter row.
    /// </summary>
    public bool MetersVisible => Meters.Count > 0;

    // Count of ailing meters on the card, empty when none.
    public string AilingNote { get; init; } = "";
    public bool AilingVisible => !string.IsNullOrWhiteSpace(AilingNote);

    // Kept for grouping and ordering the cards.
    public required HealthResult Source { get; init; }
    /// <summary>
    /// Health cards get GroupOrder 0 and Performance cards 1, so health cards sort first;
    /// InGroupOrder is 0 for every health card, leaving severity to order them.
    /// </summary>
    public required string GroupName { get; init; }
    public required int GroupOrder { get; init; }
    public required int InGroupOrder { get; init; }
    /// <summary>
    /// Rank is the numeric value of the severity enum, so reordering the enum changes the card
    /// order.
    /// </summary>
    public required int SeverityRank { get; init; }

    /// <summary>One HealthResult → one view model. All presentation decisions
    /// (glyph, brush, fix button) made exactly once.</summary>
    public static HealthCardVm From(HealthResult r)
    {
        // Glyph and accent colour follow severity; any severity not listed here, including the
        // best one, falls to the green check mark.
        var (glyph, color) = r.Severity switch
        {
            HealthSeverity.Critical => ("✖", Color.FromRgb(0xC8, 0x10, 0x2E)),
            HealthSeverity.Warning => ("▲", Color.FromRgb(0xE0, 0xA5, 0x2F)),
            HealthSeverity.Info => ("ℹ", Color.FromRgb(0x4F, 0xC3, 0xD9)),
            _ => ("✓", Color.FromRgb(0x2F, 0xE0, 0x6A)),
        };

        // Ids are matched as exact strings; a renamed check id silently loses its icon, ink, label
        // and tip and gets the generic fix button.
        var diskCleanup  = r.Id == "disk-space";
        var startupBloat = r.Id == "startup-bloat";

        // Fix button icon: disk cleanup and startup have one, the rest none.
        var fixIcon   = diskCleanup ? App.Res<Geometry>("IconGun")
                      : startupBloat ? App.Res<Geometry>("IconPower")
                      : null;

        // Badge says what Zalvoza can do.
        var actionTag = r.Action switch
        {
            HealthAction.ZalvozaCanFix   => diskCleanup ? Strings.TagZalvozaCanClean : Strings.TagZalvozaCanFix,
            HealthAction.UserMustDo => Strings.TagUserMustDo,
            _                        => "",
        };

        // Only the Performance group gets its own heading and in-group order; every other group is
        // shown under the Health heading.
        var group = HealthGroups.Of(r.Id);
        // A card with no meters counts zero ailing, so its note stays empty and hidden.
        var ailing = r.Meters.Count(m => m.Ailing);

        // Fix visibility rests on the action alone, while label, icon and theme rest on the id, so
        // a fixable check with another id gets a plain Fix button with no icon.
        return new HealthCardVm
        {
            Glyph = glyph,
            Accent = new ImmutableSolidColorBrush(color),
            Title = r.Title,
            Finding = r.Finding,
            Advice = r.Advice,
            ActionTag = actionTag,
            Meters = r.Meters.Select(MeterVm.From).ToList(),

            AilingNote = ailing > 0 ? Strings.DataDiskAiling(ailing) : "",

            FixVisible = r.Action == HealthAction.ZalvozaCanFix,
            FixLabel = diskCleanup ? Strings.GuiBtnClean : Strings.GuiBtnFix,
            FixIcon = fixIcon,
            FixTheme = App.Res<ControlTheme>(diskCleanup ? "FixButton" : "TuneButton"),
            FixIconFill = diskCleanup ? InkUklid : null,
            FixIconStroke = startupBloat ? InkLadeni : null,
            FixIconThickness = startupBloat ? StartupIconThickness : 0,
            FixTip = r.Id switch
            {
                "startup-bloat" => Strings.GuiTipFixStartup,
                "disk-space"    => Strings.GuiTipFixDisk,
                _               => Strings.GuiTipFixInfo,
            },

            LaunchLabel  = r.LaunchLabel ?? "",
            LaunchVisible = !string.IsNullOrEmpty(r.LaunchCommand),

            CopyLabel   = Strings.GuiBtnCopySearch,
            CopyTip     = string.IsNullOrEmpty(r.CopyText) ? "" : Strings.GuiTipCopySearch(r.CopyText),
            CopyVisible = !string.IsNullOrEmpty(r.CopyText),

            Source = r,
            GroupName = group == HealthGroup.Performance
                ? Strings.GuiHealthGroupPerf
                : Strings.GuiHealthGroupHealth,
            GroupOrder = group == HealthGroup.Performance ? 1 : 0,
            InGroupOrder = group == HealthGroup.Performance
                ? HealthGroups.OrderOf(r.Id)
                : 0,
            SeverityRank = (int)r.Severity,
        };
    }

    // Startup-bloat icon is stroked, not filled: stroke INK_LADENI, width 1.9.
    private static readonly IBrush InkUklid = new ImmutableSolidColorBrush(Color.FromRgb(0x0A, 0x1A, 0x0E));
    /// <summary>
    /// Only disk cleanup uses the fill ink and only startup bloat uses the stroke ink with this
    /// width; other cards get nulls and zero thickness.
    /// </summary>
    private static readonly IBrush InkLadeni = new ImmutableSolidColorBrush(Color.FromRgb(0x04, 0x21, 0x1A));
    private const double StartupIconThickness = 1.9;
}
