/*
 * Supplies the wording for health-check findings, the disk map in console and window, and the
 * export workbook, each member resolving one phrase key through the shared Get and Format of this
 * partial class. Every property calls Get on each read, so the text follows CurrentUICulture at
 * that moment, and a key missing from the resources comes back as its bracketed name instead of
 * throwing. Members with parameters hand them to Format, which fills the phrase's numbered slots
 * under CurrentCulture; a phrase that names a slot at or past the argument count makes
 * string.Format throw FormatException. FileCategoryLabel and DiskMapNote are the only members with
 * logic of their own.
 */
using System.Resources;

namespace Zalvoza.Core.Resources;

public static partial class Strings
{
    // --- per-check rendering (health checks) --------------
    public static string StartupBloatTitleNeutral => Get("StartupBloat_TitleNeutral");
    /// <summary>
    /// Properties like this one return Get's text without passing it through string.Format, so
    /// braces in the phrase print as written; only members that take arguments treat {0} as a slot.
    /// </summary>
    public static string StartupBloatFindingNone => Get("StartupBloat_FindingNone");
    /// <summary>
    /// Title and TitleSome are separate keys, so every culture needs both; the one left out shows
    /// up as its bracketed key name.
    /// </summary>
    public static string StartupBloatTitle => Get("StartupBloat_Title");
    public static string StartupBloatTitleSome => Get("StartupBloat_TitleSome");

    /// {0} = count, {1} = preview of the items.
    public static string StartupBloatFinding(int count, string preview) => Format("StartupBloat_Finding", count, preview);
    /// <summary>
    /// The int lands in {0}; with more = 4, a phrase worded "and {0} more" renders "and 4 more".
    /// </summary>
    public static string StartupBloatPreviewMore(int more) => Format("StartupBloat_PreviewMore", more);
    /// <summary>
    /// The three advice methods share one (int count) shape and differ only in key, so swapping two
    /// at a call site still compiles and prints the wrong advice.
    /// </summary>
    public static string StartupBloatAdviceFixable(int count) => Format("StartupBloat_AdviceFixable", count);
    public static string StartupBloatAdviceProtected(int count) => Format("StartupBloat_AdviceProtected", count);
    public static string StartupBloatAdvicePolicy(int count) => Format("StartupBloat_AdvicePolicy", count);
    /// <summary>
    /// The Linux forms have their own keys but keep the argument order of their non-Linux
    /// counterparts, so a caller switches by method name alone.
    /// </summary>
    public static string StartupBloatFindingNoneLinux => Get("StartupBloat_FindingNoneLinux");
    public static string StartupBloatFindingLinux(int count, string preview) => Format("StartupBloat_FindingLinux", count, preview);
    public static string StartupBloatAdviceProtectedLinux(int count) => Format("StartupBloat_AdviceProtectedLinux", count);
    /// <summary>
    /// Four slots in order avail, total, used percent, swap percent; the percents are plain ints,
    /// so any percent sign has to sit in the phrase text.
    /// </summary>
    public static string MemUseFindingLowSwap(string avail, string total, int usedPct, int swapPct)
        => Format("MemUse_FindingLowSwap", avail, total, usedPct, swapPct);
    /// <summary>
    /// Only three arguments go in here, so this phrase may use {0} to {2}; a {3} copied over from
    /// the swap form would make string.Format throw FormatException.
    /// </summary>
    public static string MemUseFindingLowNoSwap(string avail, string total, int usedPct)
        => Format("MemUse_FindingLowNoSwap", avail, total, usedPct);
    /// <summary>
    /// Title and TitleBig are two keys for the same check, each needing an entry in every culture.
    /// </summary>
    public static string LeftoversTitle => Get("Leftovers_Title");
    public static string LeftoversTitleBig => Get("Leftovers_TitleBig");
    public static string LeftoversFindingOk => Get("Leftovers_FindingOk");

    /// One sentence over the measured pieces: {0} 
    /// total, {1} "apt cache 2,4 GB · 3 old kernels (1,1 GB) · 2 old snap 
    /// versions (0,8 GB)".
    public static string LeftoversFinding(string total, string list)
        => Format("Leftovers_Finding", total, list);
    /// <summary>
    /// Size parameters here are already formatted strings, so units and decimal separators come
    /// from the caller, not from Format's CurrentCulture.
    /// </summary>
    public static string LeftoversItemApt(string size) => Format("Leftovers_ItemApt", size);
    public static string LeftoversItemJournal(string size) => Format("Leftovers_ItemJournal", size);
    /// <summary>
    /// Kernel and snap items put the count in {0} and the size in {1}; the apt and journal items
    /// above carry only a size in {0}.
    /// </summary>
    public static string LeftoversItemKernels(int count, string size) => Format("Leftovers_ItemKernels", count, size);
    public static string LeftoversItemSnaps(int count, string size) => Format("Leftovers_ItemSnaps", count, size);

    /// The command line under the list: {0} = the commands.
    public static string LeftoversAdvice(string commands) => Format("Leftovers_Advice", commands);

    // --- CheckFailedUnits ([FailedUnits]) -----------------------
    public static string FailedUnitsTitleNeutral => Get("FailedUnits_TitleNeutral");
    public static string FailedUnitsTitle => Get("FailedUnits_Title");
    public static string FailedUnitsFindingOk => Get("FailedUnits_FindingOk");

    /// {0} = count, {1} = comma-joined unit names.
    public static string FailedUnitsFinding(int count, string list) => Format("FailedUnits_Finding", count, list);

    /// {0} = the discovery command ("systemctl --failed").
    public static string FailedUnitsAdvice(string how) => Format("FailedUnits_Advice", how);

    // --- CheckMemoryUse ([MemUse]) -------------------------------
    public static string MemUseTitle => Get("MemUse_Title");
    public static string MemUseTitleLow => Get("MemUse_TitleLow");

    /// {0} = free, {1} = total, {2} = used percent.
    public static string MemUseFinding(string avail, string total, int usedPct) => Format("MemUse_Finding", avail, total, usedPct);

    /// Low shape: {3} = committed percent, the side the load index can miss.
    public static string MemUseFindingLow(string avail, string total, int usedPct, int commitPct) => Format("MemUse_FindingLow", avail, total, usedPct, commitPct);
    public static string MemUseAdvice => Get("MemUse_Advice");
    public static string MemUseAdviceSnapshot => Get("MemUse_AdviceSnapshot");
    public static string MemUseMeter => Get("MemUse_Meter");
    public static string MemUseRest => Get("MemUse_Rest");
    public static string MemUseBreakdownTitle => Get("MemUse_BreakdownTitle");
    public static string MemUseBreakdownNote => Get("MemUse_BreakdownNote");
    /// <summary>
    /// One key serves every n, including 0 and 1, so any plural wording has to be handled inside
    /// the phrase itself.
    /// </summary>
    public static string MemUseSliceProcesses(int n)
        => Format("MemUse_SliceProcesses", n);

    // --- feedback: the coverage exchange -------------
    public static string GuiFeedbackCoverage => Get("GuiFeedback_Coverage");

    /// The coverage table sits behind a show/hide toggle.
    public static string GuiFeedbackCoverageScanning => Get("GuiFeedback_CoverageScanning");
    /// <summary>
    /// Show and Hide are separate keys so each culture words both states of the switch on its own.
    /// </summary>
    public static string GuiFeedbackCoverageShow => Get("GuiFeedback_CoverageShow");
    public static string GuiFeedbackCoverageHide => Get("GuiFeedback_CoverageHide");
    public static string GuiFeedbackCoverageFailed => Get("GuiFeedback_CoverageFailed");
    /// <summary>
    /// The line count goes into {0} as an int.
    /// </summary>
    public static string GuiFeedbackCoverageReady(int lines) => Format("GuiFeedback_CoverageReady", lines);

    // --- CheckQuarantineAge --------
    /// What quarantine holds and how soon it expires: title, finding and
    /// advice, like every other check.
    public static string QuarantineExpiryTitle => Get("QuarantineExpiry_Title");
    /// <summary>
    /// TitleSoon and FindingSoon pair with Title and FindingHolding; FindingEmpty is the slot-free
    /// line for an empty quarantine.
    /// </summary>
    public static string QuarantineExpiryTitleSoon => Get("QuarantineExpiry_TitleSoon");
    public static string QuarantineExpiryFindingEmpty => Get("QuarantineExpiry_FindingEmpty");
    public static string QuarantineExpiryAdvice => Get("QuarantineExpiry_Advice");
    /// <summary>
    /// Holding and Soon share one (count, size, days) order, so {0} is the item count, {1} the size
    /// string and {2} the days.
    /// </summary>
    public static string QuarantineExpiryFindingHolding(int count, string size, int days) => Format("QuarantineExpiry_FindingHolding", count, size, days);
    public static string QuarantineExpiryFindingSoon(int count, string size, int days) => Format("QuarantineExpiry_FindingSoon", count, size, days);

    /// One word per kind of file.
    /// Same "every word lives in the phrase files" rule the categories use.
    public static string FileCategoryLabel(Zalvoza.Core.Insight.FileCategory c) => c switch
    {
        Zalvoza.Core.Insight.FileCategory.Video => Get("FileCat_Video"),
        Zalvoza.Core.Insight.FileCategory.Audio => Get("FileCat_Audio"),
        Zalvoza.Core.Insight.FileCategory.Image => Get("FileCat_Image"),
        Zalvoza.Core.Insight.FileCategory.Document => Get("FileCat_Document"),
        Zalvoza.Core.Insight.FileCategory.Archive => Get("FileCat_Archive"),
        Zalvoza.Core.Insight.FileCategory.DiskImage => Get("FileCat_DiskImage"),
        Zalvoza.Core.Insight.FileCategory.Installer => Get("FileCat_Installer"),
        Zalvoza.Core.Insight.FileCategory.System => Get("FileCat_System"),
        _ => Get("FileCat_Other"),
    };

    // --- the disk map (CLI) -----------------------------------------------
    public static string CliDiskMapTitle => Get("Cli_DiskMap_Title");
    /// <summary>
    /// Console disk-map labels; the methods below fill only the slots their parameters name.
    /// </summary>
    public static string CliDiskMapTagline => Get("Cli_DiskMap_Tagline");
    /// <summary>
    /// The usage example goes in whole as {0}; arguments are never parsed as format text, so braces
    /// inside it print as written.
    /// </summary>
    public static string CliDiskMapUsage(string example) => Format("Cli_DiskMap_Usage", example);
    public static string CliDiskMapNoFixedDrive => Get("Cli_DiskMap_NoFixedDrive");
    /// <summary>
    /// The root path goes into {0} for both the not-found and the scanning line.
    /// </summary>
    public static string CliDiskMapNotFound(string root) => Format("Cli_DiskMap_NotFound", root);
    public static string CliDiskMapScanning(string root) => Format("Cli_DiskMap_Scanning", root);
    /// <summary>
    /// Four strings in drive, used, total, free order fill {0} to {3}; GuiDiskMapDriveLine takes
    /// the same order.
    /// </summary>
    public static string CliDiskMapCapacity(string drive, string used, string total, string free) => Format("Cli_DiskMap_Capacity", drive, used, total, free);
    public static string CliDiskMapScannedTotal(string size) => Format("Cli_DiskMap_ScannedTotal", size);
    public static string CliDiskMapSecTopFolders => Get("Cli_DiskMap_SecTopFolders");
    public static string CliDiskMapSecLargestFiles => Get("Cli_DiskMap_SecLargestFiles");
    /// <summary>
    /// Sure and Verify sections each carry a size in {0}, one key per tier.
    /// </summary>
    public static string CliDiskMapSecRegenSure(string size) => Format("Cli_DiskMap_SecRegenSure", size);
    public static string CliDiskMapSecRegenVerify(string size) => Format("Cli_DiskMap_SecRegenVerify", size);
    public static string CliDiskMapSecDuplicates(string size) => Format("Cli_DiskMap_SecDuplicates", size);
    /// <summary>
    /// The day count goes in as an int, unlike the size-based section headers around it.
    /// </summary>
    public static string CliDiskMapSecBigOld(int days) => Format("Cli_DiskMap_SecBigOld", days);

    /// Below: exact-duplicate groupings — a count of how many
    /// identical copies were found.
    public static string CliDiskMapDupGroup(int count) => Format("Cli_DiskMap_DupGroup", count);

    /// {0} = number of file nests shown this run.
    public static string CliDiskMapSecFileNests(int count) => Format("Cli_DiskMap_SecFileNests", count);
    /// <summary>
    /// One size string in {0}, like the regeneration and duplicate sections.
    /// </summary>
    public static string CliDiskMapSecKnownHogs(string size) => Format("Cli_DiskMap_SecKnownHogs", size);
    public static string CliDiskMapNone => Get("Cli_DiskMap_None");
    public static string CliDiskMapReadOnlyNote => Get("Cli_DiskMap_ReadOnlyNote");
    /// <summary>
    /// sure, verify and dup fill {0}, {1} and {2} in that order.
    /// </summary>
    public static string CliDiskMapSummary(string sure, string verify, string dup) => Format("Cli_DiskMap_Summary", sure, verify, dup);

    /// A finding's note by its phrase key; empty when it has none.
    public static string DiskMapNote(string noteKey)
    {
        // A null or empty key short-circuits to "", so a finding without a note adds no text; null
        // must not reach ResourceManager.GetString, which rejects a null name with
        // ArgumentNullException.
        if (!string.IsNullOrEmpty(noteKey))
        {
            // The key is used exactly as given, with no prefix added, so findings carry the full
            // phrase key; one absent from the resources still renders as "[key]" through Get.
            return Get(noteKey);
        }
        // For example, noteKey = null and noteKey = "" both return "", while any set key returns
        // its phrase.
        return "";
    }

    public static string DiskMapVerifyNote => Get("DiskMap_VerifyNote");

    /// {0} = file count, {1} = average size, {2} = total.
    public static string DiskMapNestDetail(string files, string avg, string total) => Format("DiskMap_NestDetail", files, avg, total);
    public static string DiskMapNestNote => Get("DiskMap_NestNote");

    /// Label for files without an extension.
    public static string DiskMapNestNoExt => Get("DiskMap_NestNoExt");

    // --- the "Grooming day" GUI --------------------------------------
    // mirrors the console report.
    public static string GuiTitleDiskMap => Get("Gui_Title_DiskMap");
    /// <summary>
    /// Window labels for the disk map, kept apart from the Cli_ keys so the two renderings can be
    /// worded differently.
    /// </summary>
    public static string GuiBtnDiskMap => Get("Gui_Btn_DiskMap");
    public static string GuiDiskMapHeading => Get("Gui_DiskMap_Heading");
    public static string GuiDiskMapTipHelp => Get("Gui_DiskMap_TipHelp");
    public static string GuiDiskMapPickDrive => Get("Gui_DiskMap_PickDrive");
    public static string GuiDiskMapBtnScan => Get("Gui_DiskMap_BtnScan");
    public static string GuiDiskMapWarnSlow => Get("Gui_DiskMap_WarnSlow");
    public static string GuiDiskMapShowRemovable => Get("Gui_DiskMap_ShowRemovable");
    public static string GuiDiskMapShowCloud => Get("Gui_DiskMap_ShowCloud");

    /// "If OneDrive or iCloud is installed, its whole synced folder
    /// appears here — nothing gets guessed."
    public static string GuiDiskMapShowCloudTip => Get("Gui_DiskMap_ShowCloudTip");
    /// <summary>
    /// A fixed hint; GuiDiskMapScanningAt adds the folder being read.
    /// </summary>
    public static string GuiDiskMapScanningHint => Get("Gui_DiskMap_ScanningHint");

    /// {0} = the folder being read.
    public static string GuiDiskMapScanningAt(string folder) => Format("Gui_DiskMap_ScanningAt", folder);
    /// <summary>
    /// Plain label for the sampled duplicate check, beside the verify progress that takes done and
    /// total.
    /// </summary>
    public static string GuiDiskMapDupSample => Get("Gui_DiskMap_DupSample");

    /// {0} = done, {1} = total.
    public static string GuiDiskMapDupVerify(string done, string total) => Format("Gui_DiskMap_DupVerify", done, total);
    public static string GuiDiskMapBtnSkipVerify => Get("Gui_DiskMap_BtnSkipVerify");
    public static string GuiDiskMapBtnSkipVerifyTip => Get("Gui_DiskMap_BtnSkipVerifyTip");
    public static string GuiDiskMapSkippingVerify => Get("Gui_DiskMap_SkippingVerify");
    public static string GuiDiskMapDupUnverified => Get("Gui_DiskMap_DupUnverified");
    /// <summary>
    /// Workbook keys under the Xls_ prefix, placed beside the duplicate-verify labels they
    /// correspond to.
    /// </summary>
    public static string XlsColDupCheck => Get("Xls_Col_DupCheck");
    public static string XlsDupCheckFull => Get("Xls_DupCheck_Full");
    public static string XlsDupCheckSample => Get("Xls_DupCheck_Sample");
    public static string GuiDiskMapBtnCancel => Get("Gui_DiskMap_BtnCancel");
    public static string GuiDiskMapBtnCancelling => Get("Gui_DiskMap_BtnCancelling");
    /// <summary>
    /// Same drive, used, total, free order as CliDiskMapCapacity.
    /// </summary>
    public static string GuiDiskMapDriveLine(string drive, string used, string total, string free) => Format("Gui_DiskMap_DriveLine", drive, used, total, free);
    /// <summary>
    /// The meter splits the drive line: the label carries only the drive in {0}, the detail carries
    /// used, total and free in {0} to {2}.
    /// </summary>
    public static string GuiDiskMapMeterLabel(string drive) => Format("Gui_DiskMap_MeterLabel", drive);
    public static string GuiDiskMapMeterDetail(string used, string total, string free) => Format("Gui_DiskMap_MeterDetail", used, total, free);
    /// <summary>
    /// Each summary method puts one preformatted size in {0}; the five differ only in key.
    /// </summary>
    public static string GuiDiskMapSumSafe(string size) => Format("Gui_DiskMap_SumSafe", size);
    public static string GuiDiskMapSumVerify(string size) => Format("Gui_DiskMap_SumVerify", size);
    public static string GuiDiskMapSumDup(string size) => Format("Gui_DiskMap_SumDup", size);
    public static string GuiDiskMapSumHogs(string size) => Format("Gui_DiskMap_SumHogs", size);
    public static string GuiDiskMapSumBigOld(string size) => Format("Gui_DiskMap_SumBigOld", size);
    /// <summary>
    /// The window's section headers repeat the console signatures with Gui_ keys, so both
    /// renderings pass the same arguments.
    /// </summary>
    public static string GuiDiskMapSecRegenSure(string size) => Format("Gui_DiskMap_SecRegenSure", size);
    public static string GuiDiskMapSecRegenVerify(string size) => Format("Gui_DiskMap_SecRegenVerify", size);
    public static string GuiDiskMapSecDuplicates(string size) => Format("Gui_DiskMap_SecDuplicates", size);
    public static string GuiDiskMapSecBigOld(int days) => Format("Gui_DiskMap_SecBigOld", days);
    public static string GuiDiskMapSecFileNests(int count) => Format("Gui_DiskMap_SecFileNests", count);
    public static string GuiDiskMapSecKnownHogs(string size) => Format("Gui_DiskMap_SecKnownHogs", size);
    /// <summary>
    /// Browse labels; the other and more counts go in as ints.
    /// </summary>
    public static string GuiDiskMapSecBrowse => Get("Gui_DiskMap_SecBrowse");
    public static string GuiDiskMapBrowseUp => Get("Gui_DiskMap_BrowseUp");

    /// {0} = count.
    public static string GuiDiskMapBrowseOther(int count) => Format("Gui_DiskMap_BrowseOther", count);

    /// {0} = count.
    public static string GuiDiskMapBrowseMore(int count) => Format("Gui_DiskMap_BrowseMore", count);
    public static string GuiDiskMapBrowseEmpty => Get("Gui_DiskMap_BrowseEmpty");
    public static string GuiDiskMapSecTopFolders => Get("Gui_DiskMap_SecTopFolders");
    public static string GuiDiskMapSecLargestFiles => Get("Gui_DiskMap_SecLargestFiles");
    public static string GuiDiskMapDupGroup(int count) => Format("Gui_DiskMap_DupGroup", count);
    public static string GuiDiskMapOpenFolder => Get("Gui_DiskMap_OpenFolder");
    public static string GuiDiskMapNone => Get("Gui_DiskMap_None");
    public static string GuiDiskMapEmpty => Get("Gui_DiskMap_Empty");
    public static string GuiDiskMapReadOnlyNote => Get("Gui_DiskMap_ReadOnlyNote");
    /// <summary>
    /// The error text is an argument, not format text, so braces inside it cannot break
    /// string.Format.
    /// </summary>
    public static string GuiDiskMapFailed(string err) => Format("Gui_DiskMap_Failed", err);
    public static string GuiDiskMapBtnClean => Get("Gui_DiskMap_BtnClean");
    /// <summary>
    /// name goes into {0} and size into {1}; CleanTitle and Cleaned below are plain phrases.
    /// </summary>
    public static string GuiDiskMapCleanConfirm(string name, string size) => Format("Gui_DiskMap_CleanConfirm", name, size);
    public static string GuiDiskMapCleanTitle => Get("Gui_DiskMap_CleanTitle");
    public static string GuiDiskMapCleaned => Get("Gui_DiskMap_Cleaned");
    /// <summary>
    /// Error text in {0}, passed through unparsed as with GuiDiskMapFailed.
    /// </summary>
    public static string GuiDiskMapCleanFailed(string err) => Format("Gui_DiskMap_CleanFailed", err);
    public static string GuiDiskMapBtnExport => Get("Gui_DiskMap_BtnExport");
    /// <summary>
    /// The export path fills {0} as given.
    /// </summary>
    public static string GuiDiskMapExportDone(string path) => Format("Gui_DiskMap_ExportDone", path);
    public static string GuiDiskMapExportFailed(string err) => Format("Gui_DiskMap_ExportFailed", err);
    public static string GuiDiskMapExportTitle => Get("Gui_DiskMap_ExportTitle");

    /// Base name of the exported workbook.
    public static string GuiDiskMapExportBaseName => Get("Gui_DiskMap_ExportBaseName");

    // --- the export workbook -------------------------
    public static string XlsSheetDuplicates => Get("Xls_Sheet_Duplicates");
    /// <summary>
    /// Sheet names and column headers for the export workbook; plain lookups, so a workbook built
    /// after a language switch uses the new names.
    /// </summary>
    public static string XlsSheetBigOld => Get("Xls_Sheet_BigOld");
    public static string XlsSheetRegen => Get("Xls_Sheet_Regen");
    public static string XlsSheetTopFolders => Get("Xls_Sheet_TopFolders");
    public static string XlsSheetLargestFiles => Get("Xls_Sheet_LargestFiles");
    public static string XlsColGroup => Get("Xls_Col_Group");
    public static string XlsColReclaimable => Get("Xls_Col_Reclaimable");
    public static string XlsColSize => Get("Xls_Col_Size");
    public static string XlsColPath => Get("Xls_Col_Path");
    public static string XlsColFolder => Get("Xls_Col_Folder");
    public static string XlsColModified => Get("Xls_Col_Modified");
    public static string XlsColTier => Get("Xls_Col_Tier");
    public static string XlsColWhy => Get("Xls_Col_Why");
    public static string XlsTierSure => Get("Xls_Tier_Sure");
    public static string XlsTierVerify => Get("Xls_Tier_Verify");
    public static string XlsSheetFileNests => Get("Xls_Sheet_FileNests");
    public static string XlsSheetKnownHogs => Get("Xls_Sheet_KnownHogs");
    public static string XlsColFiles => Get("Xls_Col_Files");
    public static string XlsColAvgSize => Get("Xls_Col_AvgSize");
    public static string XlsColBreakdown => Get("Xls_Col_Breakdown");
    public static string XlsColType => Get("Xls_Col_Type");
}
