/*
 * Supplies the console host's wording and the health checks' titles, findings and advice, each
 * member resolving one phrase key through the shared Get and Format. Properties re-read their
 * phrase on every access, so output follows CurrentUICulture at that moment, and any missing key
 * prints as its bracketed name. Arguments reach string.Format under CurrentCulture, which also
 * renders the DateTime passed to DiskErrorsFindingBadBlocksPast; a phrase that names a slot at or
 * past the argument count throws FormatException. CategoryLabel, DataDiskAiling and Quip choose
 * their key with logic of their own; the rest are single lookups.
 */
using System;
using System.Resources;

namespace Zalvoza.Core.Resources;

public static partial class Strings
{
    // --- the CLI ---------------------------------------------------------
    // Strings the console host prints. A missing key shows "[Key]" rather
    // than crashing.
    public static string CliTagline => Get("Cli_Tagline");
    /// <summary>
    /// CliModeLine takes the mode as a ready string in {0}, such as the text of CliModeAdmin or
    /// CliModeUser.
    /// </summary>
    public static string CliModeAdmin => Get("Cli_ModeAdmin");
    public static string CliModeUser => Get("Cli_ModeUser");
    public static string CliModeLine(string mode) => Format("Cli_ModeLine", mode);
    public static string CliScanning => Get("Cli_Scanning");
    /// <summary>
    /// The error text is an argument, so its braces are never read as slots.
    /// </summary>
    public static string CliLoadRulesFailed(string err) => Format("Cli_LoadRulesFailed", err);
    /// <summary>
    /// Size values come in as formatted strings, so units and separators are fixed by the caller.
    /// </summary>
    public static string CliCanCleanLabel(string size) => Format("Cli_CanCleanLabel", size);
    /// <summary>
    /// photos arrives as a string but movies as an int, so only the movie count is formatted here,
    /// in {1}.
    /// </summary>
    public static string CliEquivPhotosMovies(string photos, int movies) => Format("Cli_EquivPhotosMovies", photos, movies);
    public static string CliEquivPhotos(string photos) => Format("Cli_EquivPhotos", photos);
    /// <summary>
    /// Report-only, bin and opt-in lines share one (name, size) shape, {0} name and {1} size;
    /// swapping two compiles and prints the wrong wording.
    /// </summary>
    public static string CliReportOnlyLine(string name, string size) => Format("Cli_ReportOnlyLine", name, size);
    public static string CliBinLine(string name, string size) => Format("Cli_BinLine", name, size);
    public static string CliOptInLine(string name, string size) => Format("Cli_OptInLine", name, size);
    public static string CliAdminHint => Get("Cli_AdminHint");
    /// <summary>
    /// The blocked count fills {0}; one key serves every count including zero.
    /// </summary>
    public static string CliSafetySummary(int blocked) => Format("Cli_SafetySummary", blocked);
    public static string CliDryRunNote => Get("Cli_DryRunNote");

    // --- help, bare health/clean report, quarantine, warranty ----------
    public static string CliHelpUsage => Get("Cli_Help_Usage");
    /// <summary>
    /// Help screen lines are plain phrases; braces in their text print as written because none
    /// passes through Format.
    /// </summary>
    public static string CliHelpCommands => Get("Cli_Help_Commands");
    public static string CliHelpNoArgsLabel => Get("Cli_Help_NoArgsLabel");
    public static string CliHelpNoArgs => Get("Cli_Help_NoArgs");
    public static string CliHelpHealth => Get("Cli_Help_Health");
    public static string CliHelpClean => Get("Cli_Help_Clean");
    public static string CliHelpQuarantine => Get("Cli_Help_Quarantine");
    public static string CliHelpQuarRestore => Get("Cli_Help_QuarRestore");
    public static string CliHelpQuarEmpty => Get("Cli_Help_QuarEmpty");
    public static string CliHelpQuarPurge => Get("Cli_Help_QuarPurge");
    public static string CliHelpStartup => Get("Cli_Help_Startup");
    /// <summary>
    /// This key separates Startup and Linux with an underscore, while StartupBloat keys attach
    /// Linux directly, as in "StartupBloat_FindingNoneLinux"; lookups match the exact string, so
    /// the resource entry must use this spelling.
    /// </summary>
    public static string CliHelpStartupLinux => Get("Cli_Help_Startup_Linux");
    public static string CliHelpDiskMap => Get("Cli_Help_DiskMap");
    public static string CliHelpSelfTest => Get("Cli_Help_SelfTest");
    public static string CliHelpMcp => Get("Cli_Help_Mcp");
    public static string CliHelpThis => Get("Cli_Help_This");
    public static string CliHelpJson => Get("Cli_Help_Json");
    public static string CliHelpLangNote => Get("Cli_Help_LangNote");
    /// <summary>
    /// Same "_Linux" key spelling as the startup help line.
    /// </summary>
    public static string CliHelpLangNoteLinux => Get("Cli_Help_LangNote_Linux");
    /// <summary>
    /// The unknown command goes into {0} as typed; as an argument it is never parsed, so braces in
    /// it cannot make Format throw.
    /// </summary>
    public static string CliHelpUnknown(string cmd) => Format("Cli_Help_Unknown", cmd);
    public static string CliHelpHint => Get("Cli_Help_Hint");
    public static string CliHealthTitle => Get("Cli_Health_Title");
    public static string CliHealthTagline => Get("Cli_Health_Tagline");
    /// <summary>
    /// The check id fills {0} as given.
    /// </summary>
    public static string CliHealthChecking(string id) => Format("Cli_Health_Checking", id);
    public static string CliHealthScoreLabel => Get("Cli_Health_ScoreLabel");
    /// <summary>
    /// Three tags for fix, tune and advise, each its own key with no slots.
    /// </summary>
    public static string CliHealthTagFix => Get("Cli_Health_TagFix");
    public static string CliHealthTagTune => Get("Cli_Health_TagTune");
    public static string CliHealthTagAdvise => Get("Cli_Health_TagAdvise");
    /// <summary>
    /// count goes in as an int with no format spec, so it prints without digit grouping unless the
    /// phrase adds one such as {0:N0}.
    /// </summary>
    public static string CliHealthCanFix(int count) => Format("Cli_Health_CanFix", count);
    public static string CliHealthNothingToFix => Get("Cli_Health_NothingToFix");
    public static string CliHealthReadOnly => Get("Cli_Health_ReadOnly");
    public static string CliCleanTitle => Get("Cli_Clean_Title");
    /// <summary>
    /// FreeNow and ToQuarantinePreview each carry one size in {0}.
    /// </summary>
    public static string CliCleanFreeNow(string size) => Format("Cli_Clean_FreeNow", size);
    public static string CliCleanToQuarantinePreview(string size) => Format("Cli_Clean_ToQuarantinePreview", size);
    public static string CliCleanPreviewNote => Get("Cli_Clean_PreviewNote");
    public static string CliCleanConfirmHint => Get("Cli_Clean_ConfirmHint");
    /// <summary>
    /// Same (size, files) order as CliCleanFreedNowTools, so a caller can switch between the two
    /// keys without reordering arguments.
    /// </summary>
    public static string CliCleanFreedNow(string size, int files) => Format("Cli_Clean_FreedNow", size, files);

    /// {0} = size freed, {1} = file count — the variant for cleanups whose
    /// space only fully comes back after Windows restarts.
    public static string CliCleanFreedNowTools(string size, int files)
        => Format("Cli_Clean_FreedNowTools", size, files);
    /// <summary>
    /// Quarantined takes a size and Skipped a count, each in {0}; the two hints after them are
    /// plain.
    /// </summary>
    public static string CliCleanQuarantined(string size) => Format("Cli_Clean_Quarantined", size);
    public static string CliCleanSkipped(int count) => Format("Cli_Clean_Skipped", count);
    public static string CliCleanRestoreHint => Get("Cli_Clean_RestoreHint");
    public static string CliCleanEmptyHint => Get("Cli_Clean_EmptyHint");
    /// <summary>
    /// NotFound, Sensitive and Disabled all put the entry name in {0}; NeedsAdmin and DisableFailed
    /// carry no slots.
    /// </summary>
    public static string CliStartupNotFound(string name) => Format("Cli_Startup_NotFound", name);
    public static string CliStartupSensitive(string name) => Format("Cli_Startup_Sensitive", name);
    public static string CliStartupNeedsAdmin => Get("Cli_Startup_NeedsAdmin");
    public static string CliStartupDisabled(string name) => Format("Cli_Startup_Disabled", name);
    public static string CliStartupDisableFailed => Get("Cli_Startup_DisableFailed");
    /// <summary>
    /// Title, none line, the two tags and the hint are fixed phrases.
    /// </summary>
    public static string CliStartupTitle => Get("Cli_Startup_Title");
    public static string CliStartupNone => Get("Cli_Startup_None");
    public static string CliStartupTagSensitive => Get("Cli_Startup_TagSensitive");
    public static string CliStartupTagAdmin => Get("Cli_Startup_TagAdmin");
    public static string CliStartupDisableHint => Get("Cli_Startup_DisableHint");
    /// <summary>
    /// Fixed location labels, one key each, with no slots.
    /// </summary>
    public static string CliLocHkcuRun => Get("Cli_Loc_HkcuRun");
    public static string CliLocHklmRun => Get("Cli_Loc_HklmRun");
    public static string CliLocHklmRunWow => Get("Cli_Loc_HklmRunWow");
    public static string CliLocUserStartup => Get("Cli_Loc_UserStartup");
    public static string CliLocCommonStartup => Get("Cli_Loc_CommonStartup");
    public static string CliLocXdgAutostart => Get("Cli_Loc_XdgAutostart");
    public static string CliLocXdgAutostartSystem => Get("Cli_Loc_XdgAutostartSystem");
    public static string CliLocSystemdUser => Get("Cli_Loc_SystemdUser");
    /// <summary>
    /// Emptied and Purged each put one count in {0}.
    /// </summary>
    public static string CliQuarEmptied(int n) => Format("Cli_Quar_Emptied", n);
    public static string CliQuarPurged(int n) => Format("Cli_Quar_Purged", n);
    /// <summary>
    /// ok fills {0} and total {1}; restoring five items with four succeeding passes (4, 5).
    /// </summary>
    public static string CliQuarRestored(int ok, int total) => Format("Cli_Quar_Restored", ok, total);
    public static string CliQuarTitle => Get("Cli_Quar_Title");
    public static string CliQuarEmpty => Get("Cli_Quar_Empty");
    /// <summary>
    /// count fills {0} and the size string {1}.
    /// </summary>
    public static string CliQuarHolding(int count, string size) => Format("Cli_Quar_Holding", count, size);
    /// <summary>
    /// The days left fill {0}; CliQuarPermanent is the slot-free line beside it.
    /// </summary>
    public static string CliQuarDaysLeft(int days) => Format("Cli_Quar_DaysLeft", days);
    public static string CliQuarPermanent => Get("Cli_Quar_Permanent");
    /// <summary>
    /// The remaining count fills {0}.
    /// </summary>
    public static string CliQuarAndMore(int n) => Format("Cli_Quar_AndMore", n);
    public static string CliQuarRestoreAllHint => Get("Cli_Quar_RestoreAllHint");
    /// <summary>
    /// Only the failed count goes in, in {0}.
    /// </summary>
    public static string CliQuarRestoreFailed(int failed) => Format("Cli_Quar_RestoreFailed", failed);
    public static string CliQuarRestoreNeedsAdmin => Get("Cli_Quar_RestoreNeedsAdmin");
    public static string CliQuarEmptyHint => Get("Cli_Quar_EmptyHint");

    // --- category labels: one word per finding ------------------------
    /// Show one CleanupCategory the way the user will SEE it. Unmapped
    /// categories degrade to the enum name rather than crashing, so a new
    /// category never breaks reporting.
    public static string CategoryLabel(CleanupCategory c) => c switch
    {
        CleanupCategory.Temp => Get("Category_Temp"),
        CleanupCategory.Browser => Get("Category_Browser"),
        CleanupCategory.Cache => Get("Category_Cache"),
        CleanupCategory.Logs => Get("Category_Logs"),
        CleanupCategory.WindowsUpdate => Get("Category_WindowsUpdate"),
        CleanupCategory.RecycleBin => Get("Category_RecycleBin"),
        _ => c.ToString(),
    };

    // --- common (shared, hardware one-liners) ------------------------------
    /// The line for a check that DIDN'T come back with an answer. Reason
    /// verbatim, so nobody confuses this with a real finding.
    public static string CommonUnknownFinding(string reason)
        => Format("Common_UnknownFinding", reason);

    // --- the tags on a health check's card -------------------------------
    public static string TagZalvozaCanFix => Get("Tag_ZalvozaCanFix");
    /// <summary>
    /// Tags are fixed phrases; each culture needs all three keys or the missing one shows as its
    /// bracketed key, such as "[Tag_UserMustDo]".
    /// </summary>
    public static string TagZalvozaCanClean => Get("Tag_ZalvozaCanClean");
    public static string TagUserMustDo => Get("Tag_UserMustDo");

    // --- CheckDiskSpace (health check "Disk space") ----------------------
    public static string DiskSpaceTitleNeutral => Get("DiskSpace_TitleNeutral");
    /// <summary>
    /// Neutral and low titles are separate keys with no slots.
    /// </summary>
    public static string DiskSpaceTitleLow => Get("DiskSpace_TitleLow");

    /// {0} = the drive.
    public static string DiskSpaceFindingLow(string drive)
        => Format("DiskSpace_FindingLow", drive);

    /// All-clear form — {0} = the drive.
    public static string DiskSpaceFindingOk(string drive)
        => Format("DiskSpace_FindingOk", drive);
    public static string DiskSpaceAdvice => Get("DiskSpace_Advice");
    /// <summary>
    /// The data-disk keys follow the same layout as the system-drive ones: neutral and low titles,
    /// a drive-list finding, an all-clear and advice.
    /// </summary>
    public static string DataDiskTitleNeutral => Get("DataDisk_TitleNeutral");
    public static string DataDiskTitleLow => Get("DataDisk_TitleLow");

    /// {0} = drive list: "D: (thin, 2,1 TB free), E: (9,7 GB free)".
    public static string DataDiskFindingLow(string drives)
        => Format("DataDisk_FindingLow", drives);
    public static string DataDiskFindingOk => Get("DataDisk_FindingOk");
    public static string DataDiskAdvice => Get("DataDisk_Advice");
    public static string DataDiskOpenMap => Get("DataDisk_OpenMap");
    /// <summary>
    /// Chooses between two keys rather than formatting the count: ailing = 1 reads
    /// "DataDisk_AilingOne", while 0, 2 or any other value reads "DataDisk_AilingMany". Because Get
    /// is used, the number itself never appears in the text, and braces in either phrase print as
    /// written.
    /// </summary>
    public static string DataDiskAiling(int ailing)
        => Get(ailing == 1 ? "DataDisk_AilingOne" : "DataDisk_AilingMany");

    /// {0} = bytes free, {1} = percent.
    public static string MeterFree(string free, string pct)
        => Format("Meter_Free", free, pct);
    public static string GuiMeterOpenMapTip => Get("Gui_Meter_OpenMapTip");

    // --- CheckDiskSmart (health check "Disk health") ---------------------
    public static string DiskSmartTitleNeutral => Get("DiskSmart_TitleNeutral");
    /// <summary>
    /// A fixed name phrase; it takes no arguments.
    /// </summary>
    public static string DiskSmartDiskUnknownName => Get("DiskSmart_DiskUnknownName");
    /// <summary>
    /// Warning and Fault put the disk name in {0} and differ only in key.
    /// </summary>
    public static string DiskSmartProblemWarning(string name) => Format("DiskSmart_ProblemWarning", name);
    public static string DiskSmartProblemFault(string name) => Format("DiskSmart_ProblemFault", name);
    public static string DiskSmartTitleProblem => Get("DiskSmart_TitleProblem");
    /// <summary>
    /// Slot-free finding, beside the list-based DiskSmartFindingProblem.
    /// </summary>
    public static string DiskSmartFindingPredicted => Get("DiskSmart_FindingPredicted");

    /// {0} = the problem lines, ' · '-separated.
    public static string DiskSmartFindingProblem(string list) => Format("DiskSmart_FindingProblem", list);
    public static string DiskSmartAdviceProblem => Get("DiskSmart_AdviceProblem");

    /// {0} = model. A calm note for a USB disk that couldn't be verified.
    public static string DiskSmartUnverifiedUsb(string name) => Format("DiskSmart_UnverifiedUsb", name);
    public static string DiskSmartTitleUnverified => Get("DiskSmart_TitleUnverified");

    /// {0} = how many disks DID verify, {1} = how many couldn't, {2} = the
    /// unverified disks' model names ' · '-separated.
    public static string DiskSmartFindingUnverifiedSome(int ok, int unverified, string list)
        => Format("DiskSmart_FindingUnverifiedSome", ok, unverified, list);

    /// {0} = unverified disk count, {1} = their model names.
    public static string DiskSmartFindingUnverifiedAll(int unverified, string list)
        => Format("DiskSmart_FindingUnverifiedAll", unverified, list);
    /// <summary>
    /// Advice for the unverified state; no slots.
    /// </summary>
    public static string DiskSmartAdviceUnverified => Get("DiskSmart_AdviceUnverified");

    /// {0} = verified-disk count.
    public static string DiskSmartFindingOk(int count) => Format("DiskSmart_FindingOk", count);

    // --- CheckDiskErrors (health check "Disk health records") ------------
    public static string DiskErrorsTitleNeutral => Get("DiskErrors_TitleNeutral");

    /// {0} = the disk's model name, {1} = its event count — one entry
    /// of the ' · '-separated per-disk list in the finding line.
    public static string DiskErrorsDiskCount(string model, int count) => Format("DiskErrors_DiskCount", model, count);
    public static string DiskErrorsDiskUnknown => Get("DiskErrors_DiskUnknown");

    /// {0} = window in days, {1} = total event count, {2} = per-disk list.
    public static string DiskErrorsTitleBadBlocks => Get("DiskErrors_TitleBadBlocks");
    /// <summary>
    /// Two ints and a string fill {0} to {2}; the ints render without grouping unless the phrase
    /// gives a spec such as {1:N0}.
    /// </summary>
    public static string DiskErrorsFindingBadBlocks(int days, int total, string list)
        => Format("DiskErrors_FindingBadBlocks", days, total, list);

    /// {0} = per-disk list, {1} = timestamp of the last event.
    public static string DiskErrorsFindingBadBlocksPast(string list, DateTime last)
        => Format("DiskErrors_FindingBadBlocksPast", list, last);
    public static string DiskErrorsAdviceBadBlocks => Get("DiskErrors_AdviceBadBlocks");

    /// {0} = window in days, {1} = total event count.
    public static string DiskErrorsTitleIo => Get("DiskErrors_TitleIo");
    /// <summary>
    /// days fills {0} and the event count {1}; the I/O title and advice are plain.
    /// </summary>
    public static string DiskErrorsFindingIo(int days, int count) => Format("DiskErrors_FindingIo", days, count);
    public static string DiskErrorsAdviceIo => Get("DiskErrors_AdviceIo");

    /// {0} = window in days.
    public static string DiskErrorsFindingOk(int days) => Format("DiskErrors_FindingOk", days);

    // --- CheckMemorySpeed ([MemorySpeed]) --------------------------
    public static string MemorySpeedTitleNeutral => Get("MemorySpeed_TitleNeutral");
    /// <summary>
    /// The no-speed line has no slots, unlike the ok and slow findings that take uint speeds.
    /// </summary>
    public static string MemorySpeedUnknownNoSpeed => Get("MemorySpeed_UnknownNoSpeed");
    public static string MemorySpeedTitleSlow => Get("MemorySpeed_TitleSlow");

    /// {0} = configured, {1} = rated speed.
    public static string MemorySpeedFindingSlow(uint configured, uint rated)
        => Format("MemorySpeed_FindingSlow", configured, rated);
    public static string MemorySpeedAdviceSlow => Get("MemorySpeed_AdviceSlow");

    /// {0} = configured speed.
    public static string MemorySpeedFindingOk(uint current)
        => Format("MemorySpeed_FindingOk", current);

    // --- CheckSystemDisk ([SysDisk]) -----------------------------
    public static string SysDiskTitleNeutral => Get("SysDisk_TitleNeutral");
    /// <summary>
    /// System-disk phrases carry no slots; each state has its own key.
    /// </summary>
    public static string SysDiskFindingSsd => Get("SysDisk_FindingSsd");
    public static string SysDiskTitleHdd => Get("SysDisk_TitleHdd");
    public static string SysDiskFindingHdd => Get("SysDisk_FindingHdd");
    public static string SysDiskAdviceHdd => Get("SysDisk_AdviceHdd");
    public static string SysDiskUnknownNoMap => Get("SysDisk_UnknownNoMap");

    // --- CheckTrim ([Trim]) ------------------------------------------
    public static string TrimTitleNeutral => Get("Trim_TitleNeutral");
    /// <summary>
    /// Trim phrases are all slot-free, one key per state: on, no SSD, off and no data.
    /// </summary>
    public static string TrimFindingOn => Get("Trim_FindingOn");
    public static string TrimFindingNoSsd => Get("Trim_FindingNoSsd");
    public static string TrimTitleOff => Get("Trim_TitleOff");
    public static string TrimFindingOff => Get("Trim_FindingOff");
    public static string TrimAdviceOff => Get("Trim_AdviceOff");
    public static string TrimUnknownNoData => Get("Trim_UnknownNoData");

    // --- CheckMemoryChannels ([MemChan]) ----------------------------
    public static string MemChanTitleNeutral => Get("MemChan_TitleNeutral");
    /// <summary>
    /// Multi takes a module count and Single a slot count, both into {0}; the two ints mean
    /// different things though the types match.
    /// </summary>
    public static string MemChanFindingMulti(int modules) => Format("MemChan_FindingMulti", modules);
    public static string MemChanTitleSingle => Get("MemChan_TitleSingle");
    public static string MemChanFindingSingle(int slots) => Format("MemChan_FindingSingle", slots);
    /// <summary>
    /// Advice and unknown lines without slots.
    /// </summary>
    public static string MemChanAdviceSingle => Get("MemChan_AdviceSingle");
    public static string MemChanUnknownNoData => Get("MemChan_UnknownNoData");

    // --- CheckCpuSpeed ([CpuSpeed]) -------------------------------
    public static string CpuSpeedTitleNeutral => Get("CpuSpeed_TitleNeutral");
    /// <summary>
    /// A plain phrase; as a string it fits the name parameter of the CPU findings around it.
    /// </summary>
    public static string CpuSpeedFallbackName => Get("CpuSpeed_FallbackName");
    public static string CpuSpeedFindingOk(string name) => Format("CpuSpeed_FindingOk", name);
    public static string CpuSpeedTitleThrottled => Get("CpuSpeed_TitleThrottled");

    /// {0} = cpu name, {1} = max boost limit percent.
    public static string CpuSpeedFindingCapped(string name, int pct) => Format("CpuSpeed_FindingCapped", name, pct);
    /// <summary>
    /// Only the CPU name goes into {0}; CpuSpeedFindingCapped also takes a percent.
    /// </summary>
    public static string CpuSpeedFindingBoostOff(string name) => Format("CpuSpeed_FindingBoostOff", name);
    public static string CpuSpeedAdviceThrottled => Get("CpuSpeed_AdviceThrottled");

    // --- CheckPowerPlan ([PowerPlan]) ------------------------------
    public static string PowerPlanTitleNeutral => Get("PowerPlan_TitleNeutral");

    /// {0} = plan name.
    public static string PowerPlanFindingOk(string name) => Format("PowerPlan_FindingOk", name);
    /// <summary>
    /// Saver title, finding and advice, the launch label and the unknown line are fixed phrases.
    /// </summary>
    public static string PowerPlanTitleSaver => Get("PowerPlan_TitleSaver");
    public static string PowerPlanFindingSaver => Get("PowerPlan_FindingSaver");
    public static string PowerPlanAdviceSaver => Get("PowerPlan_AdviceSaver");
    public static string PowerPlanLaunchLabel => Get("PowerPlan_LaunchLabel");
    public static string PowerPlanUnknownNoData => Get("PowerPlan_UnknownNoData");

    // --- CheckMemoryTest ([MemTest]) ------------------------------
    public static string MemTestTitleNeutral => Get("MemTest_TitleNeutral");
    /// <summary>
    /// Untested finding and advice plus the launch label carry no slots.
    /// </summary>
    public static string MemTestFindingUntested => Get("MemTest_FindingUntested");
    public static string MemTestAdviceUntested => Get("MemTest_AdviceUntested");
    public static string MemTestLaunchLabel => Get("MemTest_LaunchLabel");
    /// <summary>
    /// Title for the errors case; the finding that follows takes the run time as a string.
    /// </summary>
    public static string MemTestTitleErrors => Get("MemTest_TitleErrors");

    /// {0} = when the memory test ran.
    public static string MemTestFindingErrors(string when) => Format("MemTest_FindingErrors", when);
    public static string MemTestAdviceErrors => Get("MemTest_AdviceErrors");

    /// {0} = when the memory test ran.
    public static string MemTestFindingOk(string when) => Format("MemTest_FindingOk", when);

    // --- CheckShutdowns ([Shutdown]) -------------------------------
    public static string ShutdownTitleNeutral => Get("Shutdown_TitleNeutral");

    /// {0} = window in days.
    public static string ShutdownFindingOk(int days) => Format("Shutdown_FindingOk", days);

    /// Parts of the finding, ' · '-joined.
    public static string ShutdownPartResets(int count) => Format("Shutdown_PartResets", count);

    /// {0} = count, {1} = bugcheck codes with symbolic names, ' · '-joined.
    public static string ShutdownPartBsod(int count, string types) => Format("Shutdown_PartBsod", count, types);
    public static string ShutdownTitleUnexpected => Get("Shutdown_TitleUnexpected");

    /// {0} = window in days, {1} = the joined parts.
    public static string ShutdownFinding(int days, string parts) => Format("Shutdown_Finding", days, parts);
    public static string ShutdownAdviceUnexpected => Get("Shutdown_AdviceUnexpected");

    /// <summary>
    /// Bugcheck hints are fixed phrases with one key for each ordering of causes, so DriverMemory
    /// and MemoryDriver, or HwCpu and CpuHw, are separate entries each culture must supply.
    /// </summary>
    public static string BugcheckHintDriverMemory => Get("Bugcheck_Hint_DriverMemory");
    public static string BugcheckHintMemory => Get("Bugcheck_Hint_Memory");
    public static string BugcheckHintDriver => Get("Bugcheck_Hint_Driver");
    public static string BugcheckHintMemoryDriver => Get("Bugcheck_Hint_MemoryDriver");
    public static string BugcheckHintHwCpu => Get("Bugcheck_Hint_HwCpu");
    public static string BugcheckHintCpuHw => Get("Bugcheck_Hint_CpuHw");
    public static string BugcheckHintCpu => Get("Bugcheck_Hint_Cpu");
    public static string BugcheckHintHardware => Get("Bugcheck_Hint_Hardware");
    public static string BugcheckHintDriverStorage => Get("Bugcheck_Hint_DriverStorage");

    // --- CheckWheaErrors ([Whea]) ---------------------------------
    public static string WheaTitleNeutral => Get("Whea_TitleNeutral");
    /// <summary>
    /// Serious and corrected findings share the (days, count, comps) order into {0} to {2}.
    /// </summary>
    public static string WheaTitleSerious => Get("Whea_TitleSerious");

    /// {0} = window in days, {1} = count, {2} = the reporting components.
    public static string WheaFindingSerious(int days, int count, string comps) => Format("Whea_FindingSerious", days, count, comps);
    public static string WheaAdviceSerious => Get("Whea_AdviceSerious");
    public static string WheaTitleCorrected => Get("Whea_TitleCorrected");

    /// {0} = window in days, {1} = count, {2} = the reporting components.
    public static string WheaFindingCorrected(int days, int count, string comps) => Format("Whea_FindingCorrected", days, count, comps);
    /// <summary>
    /// Corrected-case advice, then the all-clear that takes only the day window in {0}.
    /// </summary>
    public static string WheaAdviceCorrected => Get("Whea_AdviceCorrected");
    public static string WheaFindingOk(int days) => Format("Whea_FindingOk", days);

    /// "Reported by ..." source-name list pieces.
    public static string WheaCompFatal => Get("Whea_Comp_Fatal");
    /// <summary>
    /// Component names take no arguments; each is its own key under the Whea_Comp_ prefix.
    /// </summary>
    public static string WheaCompCpuCache => Get("Whea_Comp_CpuCache");
    public static string WheaCompPcie => Get("Whea_Comp_Pcie");
    public static string WheaCompRam => Get("Whea_Comp_Ram");
    public static string WheaCompNmi => Get("Whea_Comp_Nmi");
    public static string WheaCompHardware => Get("Whea_Comp_Hardware");

    // --- CheckBios (BIOS/UEFI firmware age) ------------------------
    public static string BiosTitleNeutral => Get("Bios_TitleNeutral");
    /// <summary>
    /// The unknown-version line and the two unknown-state lines are plain phrases.
    /// </summary>
    public static string BiosVersionUnknown => Get("Bios_VersionUnknown");
    public static string BiosUnknownNoBios => Get("Bios_UnknownNoBios");
    public static string BiosUnknownBadDate => Get("Bios_UnknownBadDate");
    public static string BiosTitleOld => Get("Bios_TitleOld");

    /// {0} = version, {1} = release date, {2} = rounded years (0 when under one).
    public static string BiosFindingOld(string version, string when, string years)
        => Format("Bios_FindingOld", version, when, years);
    public static string BiosAdviceOld => Get("Bios_AdviceOld");

    /// {0} = version, {1} = release date.
    public static string BiosFindingOk(string version, string when)
        => Format("Bios_FindingOk", version, when);

    /// {0} = board product, "Motherboard: {0}".
    public static string BiosBoardPrefix(string name) => Format("Bios_BoardPrefix", name);

    /// {0} = system model, "System: {0}".
    public static string BiosSystemPrefix(string name) => Format("Bios_SystemPrefix", name);

    /// {0} = the searched version, e.g. "ver. 1.40".
    public static string BiosSearchHint(string query) => Format("Bios_SearchHint", query);

    /// The pinned quips, by their pin numbers (Quip(7) looks up "Quip_07").
    /// Pins are forever — a translation replaces the TEXT, never the pin.
    public static string Quip(int index) => Get($"Quip_{index:00}");
}
