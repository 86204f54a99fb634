using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

// ── Startup ──────────────────────────────────────────────────────
// Lists the enabled startup entries, one row per distinct name.
// Changeable entries come first and sensitive (held) ones last.
//
// The UI thread never blocks. The scan runs on a thread-pool task and
// posts back. Disabling is proposed, never applied on its own. Each
// finding is a checkbox, and "Disable selected" applies only the ticked
// ones, through a quarantine store so each change can be undone.
//
// A row is in one of these states:
//   · Sensitive (held)  — can't be toggled, red accent;
//   · Policy-blocked    — the entry can't be disabled, amber accent;
//   · Needs admin       — not running elevated, amber accent;
//   · Sync / caution    — can be toggled but isn't ticked by default,
//                         amber accent;
//   · Plain             — ticked by default, green accent.
public partial class StartupWindow : Window
{
    private static readonly bool Linux = OperatingSystem.IsLinux();

    private readonly StartupManager _mgr = new();
    private readonly bool _isAdmin;
    private List<StartupRowVm> _rows = new();

    /// <summary>
    /// The parameterless constructor treats the session as not elevated, so every admin-only entry
    /// shows as locked.
    /// </summary>
    public StartupWindow() : this(isAdmin: false) { }

    public StartupWindow(bool isAdmin)
    {
        _isAdmin = isAdmin;
        InitializeComponent();
        SubText.Text = Linux
            ? Strings.GuiStartupSubLinux
            : Strings.GuiStartupSub;
        // The scan starts once the window is shown, so the counting text is visible while it runs.
        Opened += async (_, _) => await ScanAsync();
    }

    /// <summary>The scan reads the startup locations and describes each entry, so it runs
    /// off the UI thread.</summary>
    private async Task ScanAsync()
    {
        TotalText.Text = Linux
            ? Strings.GuiStartupCountingLinux
            : Strings.GuiStartupCounting;

        // One List() walk, then one Describe() per distinct enabled entry. Both stay
        // off the UI thread.
        var found = await Task.Run(() => _mgr.List()
            .Where(e => !e.Disabled)
            .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(e => e.Sensitive)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => (e, _mgr.Describe(e)))
            .ToList());

        // The whole list is replaced rather than edited in place, so ItemsSource is reassigned
        // below to make the view pick up the new rows.
        _rows = found.Select(f => ToRow(f.e, f.Item2)).ToList();

        Rows.ItemsSource = _rows;
        UpdateTotal();
    }

    private StartupRowVm ToRow(StartupEntry e, StartupDetails d)
    {
        // A held row's switch is off and can't be flipped.
        var held = e.Sensitive;
        // An entry that needs admin rights can't be changed from a
        // standard session.
        var needsAdmin = e.RequiresAdmin && !_isAdmin;
        // Risky to disable, so it is shown with a warning and left unticked.
        var caution = !held && StartupManager.IsCaution(e.Name, d.Publisher);
        // The stronger form of the warning above.
        var sync = caution && StartupManager.IsSync(e.Name, d.Publisher);
        // Policy prevents this entry from being disabled.
        var blocked = e.ZalvozaCannotDisable && !e.Sensitive;
        // Held, policy-blocked and needs-admin rows all lose the checkbox. A sync or caution row
        // stays changeable, so a user can still tick it by hand.
        var canToggle = !held && !needsAdmin && !blocked;
        // Only a plain changeable entry is ticked by default.
        var plain = canToggle && !caution;

        string tag, why, accentBrush;
        // The order of the branches sets which label wins when several states apply. A held row
        // that also needs admin shows as sensitive, and a blocked row shows as policy even without
        // admin rights.
        if (held)
        {
            tag = Strings.GuiStartupTagSensitive;
            why = Linux ? Strings.GuiStartupWhySensitiveLinux : Strings.GuiStartupWhySensitive;
            accentBrush = "RedBrush";
        }
        else if (blocked)
        {
            tag = Strings.GuiStartupTagPolicy;
            why = Strings.GuiStartupWhyPolicy;
            accentBrush = "AmberBrush";
        }
        else if (needsAdmin)
        {
            tag = Strings.GuiStartupTagAdmin;
            why = Strings.GuiStartupWhyAdmin;
            accentBrush = "AmberBrush";
        }
        else if (sync)
        {
            tag = Strings.GuiStartupTagSync;
            why = Strings.GuiStartupWhySync;
            accentBrush = "AmberBrush";
        }
        else if (caution)
        {
            tag = Strings.GuiStartupTagCaution;
            why = Strings.GuiStartupWhyCaution;
            accentBrush = "AmberBrush";
        }
        else
        {
            // A plain row carries no tag, so only its green accent and why-text set it apart.
            tag = "";
            why = Linux ? Strings.GuiStartupWhyNormalLinux : Strings.GuiStartupWhyNormal;
            accentBrush = "GreenBrush";
        }

        return new StartupRowVm
        {
            Name = e.Name,
            LocationText = LocationLabel(e.Location),
            TagText = tag,
            DetailText = BuildDetail(d),
            WhyText = why,
            ExePath = d.ExePath,
            Entry = e,
            CanToggle = canToggle,
            AccentBrush = App.Res<Avalonia.Media.IBrush>(accentBrush),
            RowOpacity = canToggle ? 1.0 : 0.7,
            // Plain = ticked by default; caution and held = not.
            IsSelected = plain,
        };
    }

    private static string BuildDetail(StartupDetails d)
    {
        // The friendly name, else the executable's file name, followed by the publisher
        // when both are known.
        var lead = d.FriendlyName
            ?? (string.IsNullOrEmpty(d.ExePath) ? null : System.IO.Path.GetFileName(d.ExePath));
        // Example: a friendly name with a publisher gives "Name · Publisher". With only the
        // publisher known, the publisher alone is shown. With neither known, the unknown-publisher
        // text is used.
        return lead is not null && d.Publisher is not null
            ? $"{lead} · {d.Publisher}"
            : lead ?? d.Publisher ?? Strings.GuiStartupUnknownPublisher;
    }

    private void Row_Toggled(object? sender, RoutedEventArgs e)
    {
        // This state is the gate for disabling — nothing happens here, the
        // actual work is an explicit "Disable selected" click.
        if (sender is CheckBox cb && cb.DataContext is StartupRowVm row)
            row.IsSelected = cb.IsChecked == true;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // The count checks CanToggle again as well as IsSelected. A row that is ticked but can't
        // be toggled is never counted and never disabled.
        var selected = _rows.Count(r => r.CanToggle && r.IsSelected);
        TotalText.Text = Strings.GuiStartupSelectedCount(selected);
        DisableBtn.Content = selected > 0 ? Strings.GuiStartupBtnSized(selected) : Strings.GuiBtnDisable;
        DisableBtn.IsEnabled = selected > 0;
    }

    private async void Disable_Click(object? sender, RoutedEventArgs e)
    {
        // This rebuilds the same filter as UpdateTotal, so the entries acted on always match the
        // number shown on the button.
        var selected = _rows.Where(r => r.CanToggle && r.IsSelected).Select(r => r.Entry).ToList();
        if (selected.Count == 0) return;

        // Both buttons are disabled while the work runs, so a second click can't start another
        // pass over the same entries. Only Close is re-enabled afterwards; the Disable button is
        // set again by UpdateTotal after the rescan.
        DisableBtn.IsEnabled = false;
        CloseBtn.IsEnabled = false;
        ResultText.Text = Strings.GuiBusyDisablingStartup;

        int ok = 0;
        string? error = null;
        try
        {
            // Each entry is disabled through the quarantine store; the count
            // is the number that succeeded.
            ok = await Task.Run(() =>
            {
                // One store is shared by the whole batch. An entry whose Disable returns false
                // only lowers the success count. An exception stops the loop, and entries already
                // disabled by then stay disabled.
                var quarantine = new QuarantineStore(DevArgs.QuarRoot);
                int done = 0;
                foreach (var entry in selected)
                    if (_mgr.Disable(entry, quarantine)) done++;
                return done;
            });
        }
        catch (Exception ex) { error = ex.Message; }

        CloseBtn.IsEnabled = true;

        // On failure the list is not rescanned, so rows for entries that were disabled before the
        // exception can still show as enabled.
        if (error is not null)
        {
            ResultText.Text = Strings.GuiStartupDisableFailed(error);
            ResultText.Foreground = App.Res<Avalonia.Media.IBrush>("RedBrush");
            return;
        }

        // The rescan drops entries that are now disabled. The message is set after it, because
        // ScanAsync overwrites TotalText but not ResultText. Example: 3 ticked with 2 succeeding
        // reports 2 of 3.
        await ScanAsync();
        ResultText.Text = $"{Strings.GuiStartupDoneHead} {Strings.GuiStartupDone(ok, selected.Count)}";
        ResultText.Foreground = App.Res<Avalonia.Media.IBrush>("GreenBrush");
    }

    private static string LocationLabel(StartupLocation l) => l switch
    {
        StartupLocation.HkcuRun => Strings.CliLocHkcuRun,
        StartupLocation.HklmRun => Strings.CliLocHklmRun,
        StartupLocation.HklmRunWow6432 => Strings.CliLocHklmRunWow,
        StartupLocation.UserStartupFolder => Strings.CliLocUserStartup,
        StartupLocation.CommonStartupFolder => Strings.CliLocCommonStartup,
        StartupLocation.PackagedTask => Strings.CliLocStore,
        StartupLocation.XdgAutostart          => Strings.CliLocXdgAutostart,
        StartupLocation.XdgAutostartSystem    => Strings.CliLocXdgAutostartSystem,
        StartupLocation.SystemdUser           => Strings.CliLocSystemdUser,
        _ => l.ToString()
    };

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void Help_Click(object? sender, RoutedEventArgs e) => Help.Open(Help.Startup);
}
