using Avalonia.Controls;
using Avalonia.Media;
using Zalvoza.Core.Settings;

namespace Zalvoza.Desktop;

/// <summary>
/// Nenápadné vyžádání zpětné vazby (po 5. a 10. úklidu) a kávy (po 5. úklidu, pak ~1× za půl roku).
/// Nejvýš jedna výzva za spuštění; případné chyby se tiše ignorují.
/// </summary>
internal static class Engagement
{
    /// <summary>
    /// Thresholds count successful cleanups: feedback is asked at most twice (after the 5th and
    /// 10th), coffee first after the 5th and then once every CoffeeAgainDays.
    /// </summary>
    private const int FeedbackFirst = 5, FeedbackSecond = 10, CoffeeFirst = 5;
    private const double CoffeeAgainDays = 182;

    /// <summary>
    /// Static flag, so it resets only when the process restarts; it keeps each run to a single
    /// prompt even when several cleanups finish.
    /// </summary>
    private static bool _promptedThisRun;

    /// <summary>Zda zobrazit tlačítko „Zpětná vazba" (od 5. úklidu).</summary>
    public static bool FeedbackUnlocked() => UserSettings.Load().CleanupCount >= FeedbackFirst;

    /// <summary>Na vyžádání z tlačítka — kdykoli, s obecným textem.</summary>
    public static async Task AskFromButtonAsync(Window owner)
    {
        // The button path changes no counters; it can set FeedbackDone and Happy only through the
        // chosen answer.
        try { await AskFeedbackAsync(owner, UserSettings.Load(), Zalvoza.Core.Resources.Strings.GuiBtnClose); } catch { /* volitelné */ }
    }

    public static async Task AfterSuccessfulCleanupAsync(Window owner)
    {
        try { await RunAsync(owner); } catch { /* volitelné */ }
    }

    private static async Task RunAsync(Window owner)
    {
        var s = UserSettings.Load();
        // The count is saved before the prompt check so cleanups are counted even in runs that
        // have already shown a prompt.
        s.CleanupCount++;
        s.Save();
        if (_promptedThisRun)
            return;

        // Zpětná vazba: po 5. a po 10. — jen je-li ještě nezadali (závisí přímo na počtu úklidů).
        if (!s.FeedbackDone
            && ((s.FeedbackAskCount == 0 && s.CleanupCount >= FeedbackFirst)
                || (s.FeedbackAskCount == 1 && s.CleanupCount >= FeedbackSecond)))
        {
            // The ask counter is saved before the dialog opens, so a crash or a dismissed dialog
            // still uses up this attempt; FeedbackAskCount 2 means no automatic ask again.
            _promptedThisRun = true;
            s.FeedbackAskCount++;
            s.Save();
            await AskFeedbackAsync(owner, s, Zalvoza.Core.Resources.Strings.GuiFeedbackLater);
            // Returning here keeps feedback and coffee from appearing in the same run.
            return;
        }

        // Káva: jen pokud v minulosti vybral „Jsem spokojen" (tehdy se zapamatuje), poprvé po 5. úklidu,
        // pak jednou za ~půl roku.
        if (s.Happy
            && ((s.LastCoffeeUtc == null && s.CleanupCount >= CoffeeFirst)
                || (s.LastCoffeeUtc != null && (DateTime.UtcNow - s.LastCoffeeUtc.Value).TotalDays >= CoffeeAgainDays)))
        {
            // The coffee time is written before the dialog, so closing it without answering still
            // postpones the next offer by 182 days.
            _promptedThisRun = true;
            s.LastCoffeeUtc = DateTime.UtcNow;
            s.Save();
            await AskCoffeeAsync(owner);
        }
    }

    private static async Task AskFeedbackAsync(Window owner, UserSettings s, string notNowLabel)
    {
        var choice = await NoirDialog.ChooseAsync(owner, Zalvoza.Core.Resources.Strings.GuiFeedbackAsk, null, new[]
        {
            Zalvoza.Core.Resources.Strings.GuiFeedbackGood,
            Zalvoza.Core.Resources.Strings.GuiFeedbackBad,
            notNowLabel
        }, new IBrush?[] { App.Res<IBrush>("GreenBrush"), App.Res<IBrush>("AmberBrush"), null });

        // Index 2, or a dismissal without choosing, leaves FeedbackDone false, so the automatic
        // flow may ask once more.
        if (choice == 0)
        {
            // Happy is stored here and is the only thing that enables coffee prompts later.
            s.FeedbackDone = true; s.Happy = true; s.Save();
            await new FeedbackWindow("praise").ShowDialog(owner);
        }
        else if (choice == 1)
        {
            s.FeedbackDone = true; s.Happy = false; s.Save();
            await new FeedbackWindow("bug").ShowDialog(owner);
        }
        // Klik ven nebo „Nyní ne" → znovu nejvýš jednou, po 10. úklidu.
    }

    private static async Task AskCoffeeAsync(Window owner)
    {
        var choice = await NoirDialog.ChooseAsync(owner, Zalvoza.Core.Resources.Strings.GuiCoffeeAsk, null, new[]
        {
            Zalvoza.Core.Resources.Strings.GuiCoffeeSupport,
            Zalvoza.Core.Resources.Strings.GuiCoffeeLater
        });
        // Only the first button opens the donation window; any other result just ends the prompt.
        if (choice == 0)
            await new DonationWindow().ShowDialog(owner);
        // V obou případech se čas už výše zapsal; další nabídka až za půl roku.
    }
}
