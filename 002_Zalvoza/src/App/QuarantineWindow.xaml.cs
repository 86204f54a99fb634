using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.App;

/// <summary>The quarantine drawer — the sealed things the store keeps for a while, and the place a
/// user-overridden item can be taken back out of before then.</summary>
[SupportedOSPlatform("windows")]
public partial class QuarantineWindow : Window
{
    private readonly QuarantineStore _store = new();

    public QuarantineWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var entries = _store.List();
        Cell.Count = entries.Count;

        Rows.ItemsSource = entries.OrderByDescending(e => e.QuarantinedAt).Select(ToRow).ToList();

        // With nothing held, both bulk buttons stay disabled.
        if (entries.Count == 0)
        {
            Summary.Text = Strings.GuiQuarEmpty;
            EmptyBtn.IsEnabled = false;
            RestoreAllBtn.IsEnabled = false;
            return;
        }

        Summary.Text = Strings.GuiQuarHolding(entries.Count, MainWindow.HumanSize(_store.HeldBytes()));
        EmptyBtn.IsEnabled = true;
        RestoreAllBtn.IsEnabled = true;
    }

    /// <summary>
    /// The next Refresh overwrites this count with the store's own.
    /// </summary>
    public void SetCellCount(int count) => Cell.Count = count;

    private static QuarantineRowVm ToRow(QuarantineEntry e)
    {
        // The permanent kinds (the start-up ones) wait on nothing and expire nowhere — only a
        // user-overridden item ever has an undo clock on it.
        var detail = e.Kind is QuarantineKind.TaskPermanent or QuarantineKind.ServicePermanent
            ? Strings.GuiQuarRowStartupPermanent
            : Strings.GuiQuarRowDetail(MainWindow.HumanSize(e.SizeBytes),
                Math.Max(0, (int)Math.Ceiling((QuarantineStore.UndoWindow - (DateTimeOffset.Now - e.QuarantinedAt)).TotalDays)));

        return new QuarantineRowVm { Id = e.Id, Label = e.Label, Detail = detail };
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Only a row's own button carries a QuarantineRowVm as its DataContext; any other sender
        // is ignored.
        if (sender is not FrameworkElement { DataContext: QuarantineRowVm row }) return;

        var result = _store.Restore(row.Id);
        // Refresh before any dialog, so the list already reflects what was restored while the
        // modal message is up.
        Refresh();
        if (!result.Ok) OznamNeuspech(0, 1, result.Reason == RestoreFailure.NeedsElevation);
    }

    private void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        int ok = 0, failed = 0; bool chybiPrava = false;
        // Take the ids up front: restoring changes the very list being enumerated.
        foreach (var id in _store.List().Select(x => x.Id).ToList())
        {
            var result = _store.Restore(id);
            if (result.Ok) ok++;
            else { failed++; if (result.Reason == RestoreFailure.NeedsElevation) chybiPrava = true; }
        }
        // One refresh after the whole loop instead of one per item.
        Refresh();
        if (failed > 0) OznamNeuspech(ok, failed, chybiPrava);
    }

    // Two things can fail and they want different answers. A run that wasn't elevated cannot put
    // such an item back, and no amount of retrying changes that, so the dialog *offers the
    // relaunch* instead of standing there saying that it did not work.
    private void OznamNeuspech(int ok, int selhalo, bool chybiPrava)
    {
        // An already elevated run gains nothing from a relaunch, so it gets the plain failure
        // message instead.
        if (chybiPrava && !MainWindow.IsAdministrator())
        {
            // The relaunch runs only if the user confirms, and the second message appears only
            // when the relaunch itself fails.
            if (NoirDialog.Confirm(this, Strings.GuiQuarRestoreNeedsAdmin(ok, selhalo),
                    Strings.GuiQuarRestoreFailedTitle, destructive: true)
                && !MainWindow.RestartAsAdmin())
                NoirDialog.Info(this, Strings.GuiQuarRestartFailed, Strings.GuiQuarRestoreFailedTitle);
            return;
        }
        NoirDialog.Info(this, Strings.GuiQuarRestoreFailed(ok, selhalo), Strings.GuiQuarRestoreFailedTitle);
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
        if (!NoirDialog.Confirm(this, Strings.GuiQuarEmptyConfirm, Strings.GuiQuarEmptyTitle, destructive: true))
            return;
        _store.EmptyAll();
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open("karantena");
}

/// <summary>One quarantine entry, shaped for the drawer's list — already human, nothing left to format.</summary>
public sealed class QuarantineRowVm
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
}
