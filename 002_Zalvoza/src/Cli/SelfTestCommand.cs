/*
 * Runs the built-in self-test and turns its results into an exit code. It works in a fresh
 * temporary folder and counts each check through one local callback. That callback is shared by
 * this class's own checks (QR fingerprints against fixed hashes, health-score arithmetic, board
 * naming, and a disk-map scan with xlsx export), a registry-based packaged-startup test on Windows
 * or the Linux suite elsewhere, and the recycle-bin suite. Any exception ends the run as one
 * failed check, and the temporary folder is removed afterwards.
 */
using System.IO.Compression;
using System.Text.Json;
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Donation;
using Zalvoza.Core.Health;
using Zalvoza.Core.Health.Checks;
using Zalvoza.Core.Insight;
using Zalvoza.Core.Update;
using static Zalvoza.Cli.Ui;

namespace Zalvoza.Cli;

internal static class SelfTestCommand
{
    /// <summary>
    /// The finally block in RunPackagedStartup deletes this root, and PkgTestBase sits under it, so
    /// everything the packaged test writes goes with it.
    /// </summary>
    private const string PkgTestRoot = @"Software\ZalvozaSelfTest";
    private const string PkgTestBase = @"Software\ZalvozaSelfTest\SystemAppData";

    /// <summary>
    /// `zalvoza selftest`: the built-in checks in a temporary folder, each printed as it passes or
    /// fails; the Linux suite on Linux, the bin suite everywhere. Exit code 0 only when every
    /// check passed.
    /// </summary>
    public static int Run()
    {
        // Creates a uniquely named folder under the system temp path. All file-based suites share
        // it.
        var baseDir = Directory.CreateTempSubdirectory("zalvoza-selftest-").FullName;
        int passed = 0, failed = 0;
        // Closes over passed and failed. The same delegate is handed to every suite, so their
        // results add into one tally.
        void Check(string label, bool ok)
        {
            if (ok) { passed++; Good("  ✓ " + label); }
            else { failed++; Warn("  ✗ " + label); }
        }

        Line();
        Accent("  V I K T O R   —   selftest");
        Line();
        try
        {
            RunOwn(baseDir, Check);
            if (OperatingSystem.IsWindows()) RunPackagedStartup(Check);
            else SelfTestLinux.Run(baseDir, Check);
            SelfTestRecycleBin.Run(baseDir, Check);
        }
        catch (Exception ex)
        {
            // An exception skips every check after the one that threw. It is counted as a single
            // failure, so the run still exits with 1.
            Check("samotest doběhl bez výjimky (" + ex.GetType().Name + ": " + ex.Message + ")", false);
        }
        finally
        {
            // A cleanup failure is ignored so that it cannot change the result or hide the
            // summary.
            try { Directory.Delete(baseDir, recursive: true); } catch { }
        }

        Line();
        if (failed == 0) Good($"  Prošlo všech {passed} kontrol.");
        else Warn($"  Selhalo {failed} z {passed + failed} kontrol.");
        Line();
        return failed == 0 ? 0 : 1;
    }

    /// <summary>QR for the donation window, the health score, the board name and the disk map's
    /// workbook.</summary>
    private static void RunOwn(string baseDir, Action<string, bool> Check)
    {
        // ── QR platba ────────────────────────────────────────────────────────────
        string spd200 = QrFingerprint(DonationInfo.BuildSpd(200, "CZK", "Zalvoza"));
        // The fingerprint is the matrix row count plus a SHA-256 of its modules, so any change in
        // size or in a single module changes the string.
        Check("qr: platba 200 CZK dává pořád stejný kód (velikost i moduly)",
            spd200 == "37:f660aa07f4054c5bbce37d4f994991efd539bb7f84a9fc080f6102bbd89802f6");
        Check("qr: jiná částka nebo měna = jiný kód",
            spd200 != QrFingerprint(DonationInfo.BuildSpd(500, "CZK", "Zalvoza"))
            && spd200 != QrFingerprint(DonationInfo.BuildSpd(200, "EUR", "Zalvoza")));
        // Compares against a second fixed fingerprint, this time with a different row count.
        Check("qr: text s diakritikou se zakóduje v UTF-8 beze změny otisku",
            QrFingerprint("Příliš žluťoučký kůň úpěl ďábelské ódy") == "33:e45afc1eebfc9459ad4976a171e0b12bf7d388e45bfdbd55291a48e19be11f6b");

        // ── Skóre zdraví ─────────────────────────────────────────────────────────
        Check("skóre: kritické 40, varování 15, informace 3 (100 − 40 − 30 − 3 = 27)",
            ScoreOf(MakeResult(HealthSeverity.Critical), MakeResult(HealthSeverity.Warning),
                MakeResult(HealthSeverity.Warning), MakeResult(HealthSeverity.Info), MakeResult(HealthSeverity.Ok)) == 27);
        // Expects three critical results to leave the score at 100: one marked unknown, one
        // excluded from the score, and one with id "memory-speed".
        Check("skóre: neznámá kontrola, nález mimo skóre a výkonová rada body neberou",
            ScoreOf(MakeResult(HealthSeverity.Critical, neznamy: true), MakeResult(HealthSeverity.Critical, mimoSkore: true),
                MakeResult(HealthSeverity.Critical, id: "memory-speed")) == 100);
        // Three criticals would cost 3 × 40 = 120 points. The score is expected to stop at 0
        // rather than go negative.
        Check("skóre: nikdy pod nulou",
            ScoreOf(MakeResult(HealthSeverity.Critical), MakeResult(HealthSeverity.Critical), MakeResult(HealthSeverity.Critical)) == 0);

        // ── Jméno desky ──────────────────────────────────────────────────────────
        Check("deska: výrobce zkrácený, zástupný text systému se nebere",
            BoardName("ASUSTeK COMPUTER INC.", "PRIME B550-PLUS", "System manufacturer", "System Product Name") == "ASUS PRIME B550-PLUS");
        // Vendor "HP" appears in both the board and system names, and the result must not repeat
        // it.
        Check("deska: notebook se jmenuje podle systému, výrobce se nezdvojí",
            BoardName("HP", "8603", "HP", "HP ProBook 450 G7") == "HP ProBook 450 G7");

        // ── Mapa místa a sešit xlsx ──────────────────────────────────────────────
        var map = Path.Combine(baseDir, "mapa");
        // Two files with identical content and one of the same size with different content. Only
        // the pair should be reported as a duplicate.
        Directory.CreateDirectory(Path.Combine(map, "kopie"));
        File.WriteAllBytes(Path.Combine(map, "kopie", "kopie-a.bin"), MakeBlob(1));
        File.WriteAllBytes(Path.Combine(map, "kopie", "kopie-b.bin"), MakeBlob(1));
        File.WriteAllBytes(Path.Combine(map, "jina.bin"), MakeBlob(2));
        var seen = new List<string>();
        // The threshold is exactly the 1 MiB blob size, so the test files qualify as candidates.
        // SyncProgress adds to seen on the scanning thread, so seen is filled before the check
        // reads it.
        var report = new DiskMapScanner(new DiskMapOptions { DupCandidateThreshold = 1 << 20 })
            .Scan(map, new SyncProgress<string>(seen.Add));
        var dups = report.ByBucket(SpaceBucket.Duplicate).ToList();
        // seen.Count > 0 also confirms that the scanner reported progress.
        Check("mapa: stejný obsah = duplikát (2 kopie), stejná velikost s jiným obsahem ne",
            dups.Count == 1 && dups[0].Copies.Count == 2 && dups[0].Bytes == 1 << 20 && seen.Count > 0);
        var xlsx = Path.Combine(baseDir, "mapa.xlsx");
        DiskMapExport.ToXlsx(report, xlsx);
        // Expects seven worksheets, with the duplicate's file name appearing in sheet1.xml.
        Check("mapa: export je platný sešit se 7 listy a duplikát v něm je",
            XlsxValid(xlsx, 7) && XlsxSheetContains(xlsx, 1, "kopie-b.bin"));
    }

    /// <summary>
    /// Packaged apps' startup tasks under a test key of HKCU: Enabled (2) becomes DisabledByUser (1)
    /// with a fresh LastDisabledTime, and the quarantine puts it back. Windows only.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RunPackagedStartup(Action<string, bool> Check)
    {
        const string fam = "Zalvoza.SelfTest_8wekyb3d8bbwe", task = "ZalvozaSelfTestTask";
        try
        {
            // Writes the task as Enabled (State 2, DWORD) under the test base that StartupManager
            // is pointed at.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PkgTestBase + @"\" + fam + @"\" + task))
                key.SetValue("State", 2, Microsoft.Win32.RegistryValueKind.DWord);
            var mgr = new StartupManager(PkgTestBase);
            // May be null. The property pattern on the next check rejects null before && reaches
            // Disable.
            var entry = mgr.List().FirstOrDefault(e => e.PackageFamily == fam);
            var store = new QuarantineStore(Path.Combine(Path.GetTempPath(), "zalvoza-selftest-pkg"));
            Check("balíček: úloha po startu se najde a vypne (State 2 → 1, čas vypnutí)",
                entry is { Location: StartupLocation.PackagedTask, Disabled: false } && mgr.Disable(entry, store)
                && ReadPkgState(fam, task) == 1 && HasRecentDisableTime(fam, task));
            // All returns true on an empty quarantine list, so in that case only the final State
            // == 2 read decides this check.
            Check("balíček: Díra vrátí úlohu zpět (State 2)",
                store.List().All(e => store.Restore(e.Id).Ok) && ReadPkgState(fam, task) == 2);
            Directory.Delete(store.Root, recursive: true);
        }
        finally
        {
            // Runs whether or not the checks succeeded. throwOnMissingSubKey: false keeps it quiet
            // if the key was never created.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(PkgTestRoot, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// Turns each row of the QR matrix into '1'/'0' characters, joins the rows with ';', and hashes
    /// the result as ASCII. For example, rows [true,false] and [false,true] become "10;01", giving
    /// "2:&lt;hex&gt;".
    /// </summary>
    private static string QrFingerprint(string text)
    {
        var m = QrEncoder.Encode(text);
        var sb = string.Join(";", m.Select(row => string.Concat(row.Select(b => b ? '1' : '0'))));
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(sb));
        return $"{m.Length}:{Convert.ToHexString(hash).ToLowerInvariant()}";
    }

    /// <summary>
    /// Checks that the file is a readable zip with a content-types part and a workbook part. It
    /// then counts entries named xl/worksheets/sheet*.xml. Any exception counts as invalid.
    /// </summary>
    private static bool XlsxValid(string path, int expectedSheets)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var zip = ZipFile.OpenRead(path);
            if (zip.GetEntry("[Content_Types].xml") is null) return false;
            if (zip.GetEntry("xl/workbook.xml") is null) return false;
            int sheets = zip.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"));
            return sheets == expectedSheets;
        }
        catch { return false; }
    }

    /// <summary>
    /// neznamy takes the HealthResult.Unknown path and ignores sev and mimoSkore. Otherwise it
    /// builds a result with no action and sets ExcludeFromScore from mimoSkore.
    /// </summary>
    internal static HealthResult MakeResult(
        HealthSeverity sev, bool mimoSkore = false, bool neznamy = false, string id = "t")
    {
        if (neznamy)
            return HealthResult.Unknown(id, HealthArea.System, "t", "t");
        return new HealthResult
        {
            Id = id, Area = HealthArea.System, Severity = sev,
            Action = HealthAction.None, Title = "t", Finding = "t",
            ExcludeFromScore = mimoSkore
        };
    }

    /// <summary>
    /// Adds the results to an empty report and returns whatever its Score property computes.
    /// </summary>
    internal static int ScoreOf(params HealthResult[] n)
    {
        var r = new HealthReport();
        foreach (var x in n) r.Results.Add(x);
        return r.Score;
    }

    internal static string BoardName(string bv, string bm, string sv, string sm)
        => new BoardInfo(bv, bm, sv, sm).Name;

    /// <summary>
    /// Fills 1 MiB with seed + i % 251, truncated to a byte. With seed 1, byte 0 is 1, byte 250 is
    /// 251 and byte 251 is 1 again. Seed 2 shifts every byte by one, which gives the same size with
    /// different content.
    /// </summary>
    internal static byte[] MakeBlob(int seed)
    {
        var b = new byte[1 * 1024 * 1024];
        for (int i = 0; i < b.Length; i++) b[i] = (byte)(seed + (i % 251));
        return b;
    }

    /// <summary>
    /// Returns null when the key is missing or the value is not an int, which is how a DWORD is
    /// read.
    /// </summary>
    internal static int? ReadPkgState(string fam, string task)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            PkgTestBase + @"\" + fam + @"\" + task);
        return key?.GetValue("State") as int?;
    }

    /// <summary>
    /// Requires a QWORD value read as long that lies within 600 seconds of the current Unix time in
    /// seconds.
    /// </summary>
    internal static bool HasRecentDisableTime(string fam, string task)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            PkgTestBase + @"\" + fam + @"\" + task);
        return key?.GetValue("LastDisabledTime") is long t
            && key.GetValueKind("LastDisabledTime") == Microsoft.Win32.RegistryValueKind.QWord
            && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) < 600;
    }

    /// <summary>
    /// sheetIndex maps directly into the part name, for example 1 → sheet1.xml. The search is a
    /// case-insensitive substring match over the raw XML.
    /// </summary>
    private static bool XlsxSheetContains(string path, int sheetIndex, string needle)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry($"xl/worksheets/sheet{sheetIndex}.xml");
            if (entry is null) return false;
            using var reader = new StreamReader(entry.Open());
            string sheet = reader.ReadToEnd();
            return sheet.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread instead of posting it elsewhere, so
    /// reports are complete when Scan returns.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _onReport;
        public SyncProgress(Action<T> onReport) => _onReport = onReport;
        public void Report(T value) => _onReport(value);
    }
}
