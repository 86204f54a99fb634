/*
 * Lists the items held in a quarantine store rooted at DevArgs.QuarRoot and lets the user restore
 * one item, restore all items, or empty the store after confirming. Each action calls the store
 * first and then Refresh, which rebuilds the rows newest first, updates the count and the summary,
 * and enables or disables the buttons. When a restore fails, a dialog reports it afterward, and it
 * can offer an elevated restart if access was denied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

/// <summary>
/// Okno správy karantény — soubory, které Zalvoza odklidil, s možností kdykoli je vrátit na své místo.
/// </summary>
public partial class QuarantineWindow : Window
{
    private readonly QuarantineStore _store = new(DevArgs.QuarRoot);

    public QuarantineWindow()
    {
        InitializeComponent();
        // Refresh writes to the named controls, so it must run after InitializeComponent has set
        // them up.
        Refresh();
    }

    private void Refresh()
    {
        var entries = _store.List();

        Cell.Count = entries.Count;

        Rows.ItemsSource = entries
            .OrderByDescending(e => e.QuarantinedAt)
            .Select(ToRow)
            .ToList();

        // An empty store disables both bulk buttons and returns before HeldBytes is called.
        if (entries.Count == 0)
        {
            Summary.Text = Strings.GuiQuarEmpty;
            EmptyBtn.IsEnabled = false;
            RestoreAllBtn.IsEnabled = false;
            return;
        }

        Summary.Text = Strings.GuiQuarHolding(entries.Count, MainWindow.HumanSize(_store.HeldBytes()));
        // Empty stays disabled when the only entries left are startup entries.
        EmptyBtn.IsEnabled = entries.Any(e => !e.IsStartup);
        RestoreAllBtn.IsEnabled = true;
    }

    /// <summary>
    /// Lets a caller override the count, which Refresh otherwise sets to the number of entries.
    /// </summary>
    public void SetCellCount(int count)
        => Cell.Count = count;

    private static QuarantineRowVm ToRow(QuarantineEntry e)
    {
        string detail;
        // Startup entries show a fixed permanent label, with no size or countdown.
        if (e.IsStartup)
        {
            detail = Strings.GuiQuarRowStartupPermanent;
        }
        else
        {
            // Days left are rounded up: with a 30-day window, an entry that is 10.5 days old gives
            // 19.5, which becomes 20. Past the window the value turns negative, and the next line
            // clamps it to 0.
            var remaining = (int)Math.Ceiling((QuarantineStore.UndoWindow - (DateTimeOffset.Now - e.QuarantinedAt)).TotalDays);
            detail = Strings.GuiQuarRowDetail(MainWindow.HumanSize(e.SizeBytes), Math.Max(0, remaining));
        }

        return new QuarantineRowVm { Id = e.Id, Label = e.Label, Detail = detail };
    }

    private async Task OznamNeuspechAsync(int ok, int selhalo, bool chybiPrava)
    {
        // The admin prompt appears only on Windows in a non-elevated process, and only if some
        // failure reported AccessDenied; otherwise a plain failure count is shown.
        if (chybiPrava && OperatingSystem.IsWindows() && !Environment.IsPrivilegedProcess)
        {
            var chce = await NoirDialog.ConfirmAsync(
                this, Strings.GuiQuarRestoreNeedsAdmin(ok, selhalo), Strings.GuiQuarRestoreFailedTitle, danger: true);
            // A false result from RestartAsAdmin leads to a second message; a declined prompt
            // shows nothing more.
            if (chce && !MainWindow.RestartAsAdmin(null))
            {
                await NoirDialog.InfoAsync(this, Strings.GuiQuarRestartFailed, Strings.GuiQuarRestoreFailedTitle);
            }
            return;
        }

        await NoirDialog.InfoAsync(this, Strings.GuiQuarRestoreFailed(ok, selhalo), Strings.GuiQuarRestoreFailedTitle);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext; a click from anything else is
        // ignored.
        if ((sender as Control)?.DataContext is not QuarantineRowVm row) return;

        var outcome = _store.Restore(row.Id);
        // The list is refreshed before any failure dialog, so the rows are already current while
        // the message is open.
        Refresh();
        if (!outcome.Ok)
            await OznamNeuspechAsync(0, 1, outcome.Reason == RestoreFailure.AccessDenied);
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        int ok = 0, selhalo = 0;
        bool chybiPrava = false;
        // Kopie, protože Restore mění soupis, který právě procházíš.
        foreach (var id in _store.List().Select(x => x.Id).ToList())
        {
            var o = _store.Restore(id);
            if (o.Ok) ok++;
            else
            {
                selhalo++;
                // A single AccessDenied among the failures is enough to offer the admin restart.
                if (o.Reason == RestoreFailure.AccessDenied) chybiPrava = true;
            }
        }
        Refresh();
        // No dialog is shown when every restore succeeded.
        if (selhalo > 0) await OznamNeuspechAsync(ok, selhalo, chybiPrava);
    }

    private async void Empty_Click(object sender, RoutedEventArgs e)
    {
        if (!await NoirDialog.ConfirmAsync(
                this, Strings.GuiQuarEmptyConfirm, Strings.GuiQuarEmptyTitle, danger: true))
            return;

        _store.EmptyAll();
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open(Help.Quarantine);
}
