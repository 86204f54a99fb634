using System;
using System.Windows;
using Zalvoza.Core.Resources;
using Zalvoza.Core.Settings;

namespace Zalvoza.App;

/// <summary>
/// Checks after a successful cleanup whether the user should be politely asked for feedback or
/// support. At most one of the two prompts is shown per run.
///
/// Chart: after the 3rd and again after the 10th completed cleanup follows an invitation to send
/// feedback. Satisfied users get a support message after the 5th cleanup, then every 182 days at most.
/// </summary>
internal static class Engagement
{
    // after which completed cleanup the question comes: first the 3rd, then again the 10th
    private const int FeedbackFirst = 3;
    /// <summary>
    /// Second feedback ask needs FeedbackAskCount == 1, so a user who chose "later" at the 3rd
    /// cleanup is asked once more at the 10th, then never again.
    /// </summary>
    private const int FeedbackSecond = 10;

    private const int CoffeeFirst = 5;
    private const double CoffeeAgainDays = 182;

    /// <summary>At most one gentle question per run.</summary>
    private static bool _promptedThisRun;

    public static void AfterSuccessfulCleanup(Window owner)
    {
        // Any failure in loading, saving or showing dialogs is swallowed so the cleanup result is
        // never affected.
        try { Run(owner); }
        catch { /* a gentle question, not a critical flow */ }
    }

    private static void Run(Window owner)
    {
        var s = UserSettings.Load();
        s.CleanupCount++;
        s.Save();

        // The count is saved before this check, so cleanups after a prompt in the same run still
        // count towards later thresholds.
        if (_promptedThisRun) return;   // one gentle word per run is enough

        if (!s.FeedbackDone)
        {
            var promptFirst  = s.FeedbackAskCount == 0 && s.CleanupCount >= FeedbackFirst;
            var promptAgain  = s.FeedbackAskCount == 1 && s.CleanupCount >= FeedbackSecond;
            if (promptFirst || promptAgain)
            {
                // The flag and the raised ask count are saved before the dialog opens, so a
                // failing or closed dialog does not bring the same question back.
                _promptedThisRun = true;
                s.FeedbackAskCount++;
                s.Save();
                AskFeedback(owner, s);
                return;
            }
        }

        if (s.Happy)
        {
            // Only users who answered "good" reach this; a first ask needs no date, later ones
            // need 182 days since the last ask, whatever the answer was.
            var firstCoffee = s.LastCoffeeUtc is null && s.CleanupCount >= CoffeeFirst;
            var againCoffee = s.LastCoffeeUtc.HasValue &&
                              (DateTime.UtcNow - s.LastCoffeeUtc.Value).TotalDays >= CoffeeAgainDays;
            if (firstCoffee || againCoffee)
            {
                _promptedThisRun = true;
                // The date is stored before asking, so "later" also starts the 182-day wait.
                s.LastCoffeeUtc = DateTime.UtcNow;
                s.Save();
                AskCoffee(owner);
            }
        }
    }

    private static void AskFeedback(Window owner, UserSettings s)
    {
        var green = (System.Windows.Media.Brush)Application.Current.FindResource("GreenBrush");
        var amber = (System.Windows.Media.Brush)Application.Current.FindResource("AmberBrush");
        var answer = NoirDialog.Choose(owner, Strings.GuiFeedbackAsk,
            subtitle: null,
            new[] { Strings.GuiFeedbackGood, Strings.GuiFeedbackBad, Strings.GuiFeedbackLater },
            new[] { green, amber, null });

        // Any answer other than 0 or 1 leaves FeedbackDone false.
        if (answer == 0)
        {
            s.FeedbackDone = true; s.Happy = true; s.Save();
            new FeedbackWindow(owner, "praise").ShowDialog();
        }
        else if (answer == 1)
        {
            s.FeedbackDone = true; s.Happy = false; s.Save();
            new FeedbackWindow(owner, "bug").ShowDialog();
        }
        // "I'll see later": we ask again at the next threshold
    }

    private static void AskCoffee(Window owner)
    {
        var answer = NoirDialog.Choose(owner, Strings.GuiCoffeeAsk,
            subtitle: null,
            new[] { Strings.GuiCoffeeSupport, Strings.GuiCoffeeLater },
            null);

        if (answer == 0) new DonationWindow { Owner = owner }.ShowDialog();
    }
}
