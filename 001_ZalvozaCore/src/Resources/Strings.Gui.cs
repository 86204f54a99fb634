using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace Zalvoza.Core.Resources;

public static partial class Strings
{
    /// The number of pinned quips.
    public const int QuipCount = 25;
    /// Looks up a phrase in the current UI culture. A missing key returns
    /// a visible "[Key]" — never a crash, because a GUI that damages
    /// trust in Zalvoza over a typo would be quite ironic.
    public static string Get(string key)
    {
        // ResourceManager falls back from the specific culture to its parent and then to the
        // neutral resources before returning null, so "[Key]" appears only when no level holds the
        // key. Get never throws for a missing key, so a typo shows up on screen instead of
        // stopping the window.
        return Rm.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";
    }

    /// Looks up a phrase and fills in its {0}, {1}, … slots. One phrase
    /// per line beats sentences stitched from fragments, because different
    /// languages need the words in different ORDER — word order is exactly
    /// what a phrase file is for.
    public static string Format(string key, params object[] args)
    {
        // Phrases come from the UI culture but numbers are filled in with the formatting culture,
        // so the two can differ: an English phrase may still print 2,1 with a comma when the
        // regional settings ask for it. A missing key formats "[Key]", which has no slots, so the
        // args are simply dropped. A phrase whose slot index is at or beyond args.Length throws
        // FormatException here.
        return string.Format(CultureInfo.CurrentCulture, Get(key), args);
    }

    /// Looks up a key WITHOUT the "[Key]" fallback — null when the phrase
    /// doesn't exist in that culture. Lets a group of phrases (every Rule_*
    /// key) ship English-only and be translated later.
    public static string? GetOrNull(string key)
    {
        // Same lookup and culture fallback as Get, minus the "[Key]" substitute, so a caller can
        // tell a missing key from a present one and choose its own fallback.
        return Rm.GetString(key, CultureInfo.CurrentUICulture);
    }

    /// The set of key names a culture's resource set holds — "does this
    /// language HAVE this string" as opposed to [Get], which papers over a
    /// miss with the "[Key]" fallback. Null when that culture's resource set
    /// isn't there.
    public static IReadOnlyCollection<string>? KeysFor(CultureInfo culture)
    {
        // createIfNotExists true loads the satellite assembly on demand. tryParents false keeps
        // the answer to keys this culture itself holds, not ones inherited from the neutral set,
        // which is what lets a caller count untranslated phrases.
        var set = Rm.GetResourceSet(culture, true, false);
        // A culture with no satellite resources gives null here, which is not the same as an empty
        // key list.
        if (set is null) return null;
        // The resource set enumerates DictionaryEntry pairs with string keys. ToList copies them
        // so the caller gets a fixed snapshot rather than a live enumerator over the set.
        return set.Cast<System.Collections.DictionaryEntry>()
                  .Select(e => (string)e.Key)
                  .ToList();
    }

    /// One safety rule's text in the user's language when it's translated,
    /// and the given fallback otherwise.
    public static string RuleName(string id, string fallback)
    {
        // For id "Foo" the key is "Rule_Foo_Name". Culture fallback still applies, so the fallback
        // argument is used only when no culture level has the key, not merely when the current
        // language lacks it.
        return GetOrNull($"Rule_{id}_Name") ?? fallback;
    }

    /// <summary>
    /// Same lookup as RuleName, for key "Rule_{id}_WhySafe".
    /// </summary>
    public static string RuleWhySafe(string id, string fallback)
    {
        return GetOrNull($"Rule_{id}_WhySafe") ?? fallback;
    }

    // --- the GUI -----------------------------------------------------------
    public static string GuiTitleMain => Get("Gui_Title_Main");
    public static string GuiTitleClean => Get("Gui_Title_Clean");
    public static string GuiTitleQuarantine => Get("Gui_Title_Quarantine");
    public static string GuiTitleStartup => Get("Gui_Title_Startup");
    public static string GuiMainSubtitle => Get("Gui_Main_Subtitle");
    public static string GuiMainScoreHeading => Get("Gui_Main_ScoreHeading");
    public static string GuiBtnClean => Get("Gui_Btn_Clean");
    public static string GuiBtnQuarantine => Get("Gui_Btn_Quarantine");
    public static string GuiBtnFix => Get("Gui_Btn_Fix");
    public static string GuiBtnClose => Get("Gui_Btn_Close");
    public static string GuiBtnCleanDo => Get("Gui_Btn_CleanDo");
    public static string GuiBtnRestore => Get("Gui_Btn_Restore");
    public static string GuiBtnRestoreAll => Get("Gui_Btn_RestoreAll");
    public static string GuiBtnEmpty => Get("Gui_Btn_Empty");
    public static string GuiBtnDisable => Get("Gui_Btn_Disable");
    public static string GuiBtnYes => Get("Gui_Btn_Yes");
    public static string GuiBtnNo => Get("Gui_Btn_No");
    public static string GuiTipHelp => Get("Gui_Tip_Help");
    public static string GuiTipDonate => Get("Gui_Tip_Donate");
    public static string GuiTipFeedback => Get("Gui_Tip_Feedback");
    public static string GuiTipClean => Get("Gui_Tip_Clean");
    public static string GuiTipDiskMap => Get("Gui_Tip_DiskMap");
    public static string GuiTipQuarantine => Get("Gui_Tip_Quarantine");
    public static string GuiTipFixStartup => Get("Gui_Tip_Fix_Startup");
    public static string GuiTipFixDisk => Get("Gui_Tip_Fix_Disk");
    /// (!) on a finding that's a "note, not a problem".
    public static string GuiTipFixInfo => Get("Gui_Tip_Fix_Info");
    public static string GuiBtnCopySearch => Get("Gui_Btn_CopySearch");

    /// Tooltip of [->] on a finding that carries a search query —
    /// {0} = that query, e.g. "KB5070355".
    public static string GuiTipCopySearch(string text)
        => Format("Gui_Tip_CopySearch", text);

    /// The click's answer, shown right on the button.
    public static string GuiCopied => Get("Gui_Copied");
    public static string GuiCopyFailed => Get("Gui_CopyFailed");
    public static string GuiBtnStartup => Get("Gui_Btn_Startup");
    public static string GuiTipRescan => Get("Gui_Tip_Rescan");

    /// The "why can't I touch this?" badge and card line for entries
    /// locked by policy.
    public static string GuiStartupTagPolicy => Get("Gui_Startup_TagPolicy");
    public static string GuiStartupWhyPolicy => Get("Gui_Startup_WhyPolicy");

    // --- language -----------------------------------------------------------
    public static string CliLocStore => Get("Cli_Loc_Store");
    public static string GuiLangAuto => Get("Gui_Lang_Auto");
    public static string GuiTipLanguage => Get("Gui_Tip_Language");

    // --- program update -------------------------------------------------
    /// Footer status: {0} = the check mode ("Auto-check ON" / "Manual").
    public static string GuiUpdateFooter(string mode)
        => Format("Gui_Update_Footer", mode);
    public static string GuiUpdateManual => Get("Gui_Update_Manual");
    public static string GuiUpdateDaily => Get("Gui_Update_Daily");
    public static string GuiUpdateWeekly => Get("Gui_Update_Weekly");
    public static string GuiUpdateMonthly => Get("Gui_Update_Monthly");
    public static string GuiUpdateCheckNow => Get("Gui_Update_CheckNow");
    /// {0} is the version.
    public static string GuiUpdateAvailable(string version)
        => Format("Gui_Update_Available", version);
    public static string GuiUpdateUpToDate => Get("Gui_Update_UpToDate");
    /// The banner: {0} is the version.
    public static string GuiUpdateOffer(string version)
        => Format("Gui_Update_Offer", version);
    /// <summary>
    /// {0} is the version, as in GuiUpdateOffer.
    /// </summary>
    public static string GuiUpdateInstallOffer(string version)
        => Format("Gui_Update_InstallOffer", version);
    /// The progress: {0} is how much of the installer has arrived, e.g. "37".
    public static string GuiUpdateDownloading(int procent)
        => Format("Gui_Update_Downloading", procent.ToString());
    public static string GuiUpdateVerifying => Get("Gui_Update_Verifying");
    public static string GuiUpdateBadFile => Get("Gui_Update_BadFile");
    public static string GuiUpdateInstalling => Get("Gui_Update_Installing");
    public static string GuiUpdateFailed => Get("Gui_Update_Failed");
    public static string GuiTipUpdate => Get("Gui_Update_Tip");

    // --- feedback banner -------------------------------------------------
    /// The whole banner is ONE question and its answers.
    public static string GuiFeedbackAsk => Get("Gui_Feedback_Ask");
    public static string GuiFeedbackGood => Get("Gui_Feedback_Good");
    public static string GuiFeedbackBad => Get("Gui_Feedback_Bad");
    public static string GuiFeedbackLater => Get("Gui_Feedback_Later");

    // --- coffee banner (after the praise questionnaire) -------------------
    /// The ask can be put off ("later") rather than being a standing offer.
    public static string GuiCoffeeAsk => Get("Gui_Coffee_Ask");
    public static string GuiCoffeeSupport => Get("Gui_Coffee_Support");
    public static string GuiCoffeeLater => Get("Gui_Coffee_Later");
    public static string GuiFeedbackComposePraise => Get("Gui_Feedback_ComposePraise");
    public static string GuiFeedbackComposeBug => Get("Gui_Feedback_ComposeBug");
    public static string GuiFeedbackEmailLabel => Get("Gui_Feedback_EmailLabel");
    public static string GuiFeedbackConsent => Get("Gui_Feedback_Consent");
    public static string GuiFeedbackSignLabel => Get("Gui_Feedback_SignLabel");
    public static string GuiFeedbackSend => Get("Gui_Feedback_Send");
    public static string GuiFeedbackSending => Get("Gui_Feedback_Sending");
    public static string GuiFeedbackSent => Get("Gui_Feedback_Sent");
    public static string GuiFeedbackError => Get("Gui_Feedback_Error");
    public static string GuiTitleDonate => Get("Gui_Title_Donate");
    public static string GuiDonateHeading => Get("Gui_Donate_Heading");
    public static string GuiDonateIntro => Get("Gui_Donate_Intro");
    public static string GuiDonateQrTitle => Get("Gui_Donate_QrTitle");
    public static string GuiDonateQrNote => Get("Gui_Donate_QrNote");
    public static string GuiDonateOtherAmount => Get("Gui_Donate_OtherAmount");
    public static string GuiDonateAccount => Get("Gui_Donate_Account");
    public static string GuiDonateRevolutSub => Get("Gui_Donate_RevolutSub");
    public static string GuiDonatePaypalSub => Get("Gui_Donate_PaypalSub");
    public static string GuiDonateFooter => Get("Gui_Donate_Footer");
    public static string GuiCleanHeading => Get("Gui_Clean_Heading");
    public static string GuiCleanTipHelp => Get("Gui_Clean_TipHelp");
    public static string GuiCleanCounting => Get("Gui_Clean_Counting");
    public static string GuiQuarHeading => Get("Gui_Quar_Heading");
    public static string GuiQuarTipHelp => Get("Gui_Quar_TipHelp");
    public static string GuiStartupHeading => Get("Gui_Startup_Heading");
    public static string GuiStartupTipHelp => Get("Gui_Startup_TipHelp");
    public static string GuiMainScanning => Get("Gui_Main_Scanning");
    public static string GuiHealthGroupHealth => Get("Gui_Health_GroupHealth");
    public static string GuiHealthGroupPerf => Get("Gui_Health_GroupPerf");
    /// <summary>
    /// n goes into the phrase as a raw int. Any singular or plural wording is up to the phrase
    /// itself, since nothing here picks between forms.
    /// </summary>
    public static string GuiSumCritical(int n) => Format("Gui_Sum_Critical", n);
    public static string GuiSumWarning(int n) => Format("Gui_Sum_Warning", n);
    public static string GuiSumAllGood => Get("Gui_Sum_AllGood");
    public static string GuiSumFixTail(int n) => Format("Gui_Sum_FixTail", n);
    public static string GuiMsgTitleZalvoza => Get("Gui_MsgTitle_Zalvoza");
    public static string GuiToolLaunchFailed(string err) => Format("Gui_Tool_LaunchFailed", err);
    public static string GuiMsgTitleCleaned => Get("Gui_MsgTitle_Cleaned");
    public static string GuiMsgTitleStartup => Get("Gui_MsgTitle_Startup");
    public static string GuiBusyCleaning => Get("Gui_Busy_Cleaning");
    public static string GuiBusyDisablingStartup => Get("Gui_Busy_DisablingStartup");
    public static string GuiCleanQuickConfirm => Get("Gui_Clean_QuickConfirm");
    public static string GuiCleanFailed(string err) => Format("Gui_Clean_Failed", err);
    /// <summary>
    /// {0} is the already formatted size and {1} the file count. Translations may reorder them, but
    /// the indices must stay.
    /// </summary>
    public static string GuiCleanResultFreed(string size, int files) => Format("Gui_Clean_ResultFreed", size, files);
    public static string GuiCleanResultQuar(string size) => Format("Gui_Clean_ResultQuar", size);
    public static string GuiCleanResultSkipped(int n) => Format("Gui_Clean_ResultSkipped", n);
    public static string GuiStartupNothingSafe => Get("Gui_Startup_NothingSafe");
    public static string GuiStartupDisableResult(int n) => Format("Gui_Startup_DisableResult", n);
    public static string GuiStartupDisableFailed(string err) => Format("Gui_Startup_DisableFailed", err);
    public static string GuiCleanCountingMore => Get("Gui_Clean_CountingMore");
    /// <summary>
    /// {0} is the number of blocked items.
    /// </summary>
    public static string GuiCleanNote(int blocked) => Format("Gui_Clean_Note", blocked);

    /// {0} = size of report-only space — found, but not freed from this window.
    public static string GuiCleanNoteReportOnly(string size)
        => Format("Gui_Clean_NoteReportOnly", size);
    public static string GuiCleanTopFilesHeader => Get("Gui_Clean_TopFilesHeader");
    public static string GuiCleanMoreFiles(int count, string size)
        => Format("Gui_Clean_MoreFiles", count, size);
    public static string GuiTierQuarantine => Get("Gui_Tier_Quarantine");
    public static string GuiTierNow => Get("Gui_Tier_Now");
    public static string GuiCleanTotalsBoth(string now, string quar)
        => Format("Gui_Clean_TotalsBoth", now, quar);
    public static string GuiCleanTotalsNow(string now) => Format("Gui_Clean_TotalsNow", now);
    public static string GuiCleanBtnSized(string size) => Format("Gui_Clean_BtnSized", size);
    public static string GuiBtnInterrupt => Get("Gui_Btn_Interrupt");

    // --- clean window (progress, done state) ------------------------
    public static string GuiBtnInterrupting => Get("Gui_Btn_Interrupting");
    public static string GuiBtnRetry => Get("Gui_Btn_Retry");
    public static string GuiBtnDone => Get("Gui_Btn_Done");
    /// <summary>
    /// {0} is the rule being cleaned, {1} the size so far.
    /// </summary>
    public static string GuiCleanProgress(string rule, string size) => Format("Gui_Clean_Progress", rule, size);
    public static string GuiCleanDoneHead => Get("Gui_Clean_DoneHead");
    public static string GuiCleanInterruptedHead => Get("Gui_Clean_InterruptedHead");
    /// <summary>
    /// {0} head, {1} size, {2} file count, the same order as the Tools variant below.
    /// </summary>
    public static string GuiCleanResFreed(string head, string size, int files) => Format("Gui_Clean_ResFreed", head, size, files);

    /// Same as the CLI's Cli_Clean_FreedNowTools: {0} is the head already
    /// chosen above, {1} the size, {2} the file count.
    public static string GuiCleanResFreedTools(string head, string size, int files)
        => Format("Gui_Clean_ResFreedTools", head, size, files);
    public static string GuiCleanResQuar(string size) => Format("Gui_Clean_ResQuar", size);
    public static string GuiCleanResSkipped(int n) => Format("Gui_Clean_ResSkipped", n);
    public static string GuiCleanFailedInline(string err) => Format("Gui_Clean_FailedInline", err);

    // --- the clean window's admin offer ------------------------------
    /// One calm line in the window — what the click actually needs.
    public static string GuiCleanAdminNote => Get("Gui_Clean_AdminNote");
    public static string GuiCleanAdminBtn => Get("Gui_Clean_AdminBtn");
    public static string GuiCleanAdminRestartFailed => Get("Gui_Clean_AdminRestartFailed");

    // --- quarantine window ---------------------------------------------
    public static string GuiQuarEmpty => Get("Gui_Quar_Empty");
    /// <summary>
    /// {0} is the item count, {1} the total size.
    /// </summary>
    public static string GuiQuarHolding(int count, string size) => Format("Gui_Quar_Holding", count, size);
    public static string GuiQuarRowStartup => Get("Gui_Quar_RowStartup");
    /// <summary>
    /// {0} is the size, {1} the days value passed by the caller.
    /// </summary>
    public static string GuiQuarRowDetail(string size, int days) => Format("Gui_Quar_RowDetail", size, days);
    public static string GuiQuarRowStartupPermanent => Get("Gui_Quar_RowStartupPermanent");
    public static string GuiQuarEmptyConfirm => Get("Gui_Quar_EmptyConfirm");
    public static string GuiQuarEmptyTitle => Get("Gui_Quar_EmptyTitle");
    public static string GuiQuarRestoreFailedTitle => Get("Gui_Quar_RestoreFailedTitle");
    /// <summary>
    /// {0} is the number restored, {1} the number that failed.
    /// </summary>
    public static string GuiQuarRestoreFailed(int ok, int failed) => Format("Gui_Quar_RestoreFailed", ok, failed);
    public static string GuiQuarRestoreNeedsAdmin(int ok, int failed) => Format("Gui_Quar_RestoreNeedsAdmin", ok, failed);
    public static string GuiQuarRestartFailed => Get("Gui_Quar_RestartFailed");
    public static string GuiCellVolno => Get("Gui_Cell_Volno");
    public static string GuiChalkTapeText => Get("Gui_Chalk_TapeText");

    // --- startup window ------------------------------------------------
    public static string GuiStartupCounting => Get("Gui_Startup_Counting");
    public static string GuiStartupCountingLinux => Get("Gui_Startup_CountingLinux");

    /// Says WHERE this PC's list lives — what varies by OS is the phrase.
    public static string GuiStartupSub => Get("Gui_Startup_Sub");
    public static string GuiStartupSubLinux => Get("Gui_Startup_SubLinux");

    /// Selection count for the optional path's button label.
    public static string GuiStartupSelectedCount(int n) => Format("Gui_Startup_SelectedCount", n);
    public static string GuiStartupBtnSized(int n) => Format("Gui_Startup_BtnSized", n);
    public static string GuiStartupTagSensitive => Get("Gui_Startup_TagSensitive");
    public static string GuiStartupTagAdmin => Get("Gui_Startup_TagAdmin");
    public static string GuiStartupDoneHead => Get("Gui_Startup_DoneHead");
    /// <summary>
    /// {0} is how many succeeded out of {1} attempted.
    /// </summary>
    public static string GuiStartupDone(int ok, int total) => Format("Gui_Startup_Done", ok, total);

    /// The publisher row for a program Windows carries no publisher for —
    /// so the line still SAYS something instead of sitting there blank.
    public static string GuiStartupUnknownPublisher => Get("Gui_Startup_UnknownPublisher");
    public static string GuiStartupWhyNormal => Get("Gui_Startup_WhyNormal");
    public static string GuiStartupWhyNormalLinux => Get("Gui_Startup_WhyNormalLinux");
    public static string GuiStartupWhySensitive => Get("Gui_Startup_WhySensitive");
    public static string GuiStartupWhySensitiveLinux => Get("Gui_Startup_WhySensitiveLinux");
    public static string GuiStartupWhyAdmin => Get("Gui_Startup_WhyAdmin");
    public static string GuiStartupTagCaution => Get("Gui_Startup_TagCaution");
    public static string GuiStartupWhyCaution => Get("Gui_Startup_WhyCaution");
    public static string GuiStartupTagSync => Get("Gui_Startup_TagSync");
    public static string GuiStartupWhySync => Get("Gui_Startup_WhySync");

    /// <summary>
    /// The base name must match the embedded resource's namespace-qualified name, or every lookup
    /// misses and the whole UI falls back to "[Key]" text. Static initialisers run in textual order
    /// within one file, but Rm is only read inside method bodies, so its place at the bottom is
    /// safe.
    /// </summary>
    private static readonly ResourceManager Rm = new ResourceManager("Zalvoza.Core.Resources.Strings", typeof(Strings).Assembly);
}
