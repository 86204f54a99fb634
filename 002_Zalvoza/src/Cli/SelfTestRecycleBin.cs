using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>Autotesty koše (self-test): INFO2/$I parser, fixture koše na disku, volitelná pravidla. Zvlášť, aby SelfTestCommand.cs zůstal v limitu délky souboru.</summary>
internal static class SelfTestRecycleBin
{
    public static void Run(string baseDir, Action<string, bool> Check)
    {
        // INFO2/$I parser (Windows) — cesta je UTF-16 NUL-ukončená; verze 1 ji má v pevném poli, verze 2 před ní uvádí délku.
        byte[] win = WinInfo2(@"C:\Users\x\Plocha\fotka.jpg", 1234);
        Check("koš: záznam $I verze 2 (Windows 10+) → původní cesta",
            RecycleBin.ParseWindowsInfo(win) is ({ } p1, _) && p1 == @"C:\Users\x\Plocha\fotka.jpg");
        // Verze 1 (Vista–8.1): cesta v UTF-16 v pevném poli 260 znaků od 24. bajtu.
        var v1 = new byte[520 + 24];
        // The version field is 1 and the original size is 99, in the first two little-endian Int64
        // fields; the parser goes by the version and returns the path with the deletion time.
        BinaryPrimitives.WriteInt64LittleEndian(v1, 1);
        BinaryPrimitives.WriteInt64LittleEndian(v1.AsSpan(8), 99);
        // Only 12 characters are written. The rest of the fixed field stays zero, so the parser
        // has to stop at the first NUL rather than read all 260 characters.
        Encoding.Unicode.GetBytes(@"D:\stare.doc").CopyTo(v1, 24);
        Check("koš: záznam $I verze 1 (Vista–8.1, cesta na pevných 260 znaků)",
            RecycleBin.ParseWindowsInfo(v1) is ({ } p2, _) && p2 == @"D:\stare.doc");
        // Neznámá verze / useknutý záznam → null (GUI pak ukáže rovnou jméno ve složce koše, nikdy ne pád).
        var bad = (byte[])win.Clone();
        // The version is overwritten with 7 and every other byte is left valid, so only the
        // unknown version can cause the null.
        BinaryPrimitives.WriteInt64LittleEndian(bad, 7);
        // The three bad inputs are an unknown version, a record cut at 20 bytes (before the length
        // field at offset 24), and a negative path length. Each has to give null rather than
        // throw.
        Check("koš: neznámá verze, useknutý záznam i nesmyslná délka → null (ukáže se cesta v koši)",
            RecycleBin.ParseWindowsInfo(bad) is null
            && RecycleBin.ParseWindowsInfo(win[..20]) is null
            && RecycleBin.ParseWindowsInfo(WithLen(win, -5)) is null);
        // Linux: .trashinfo je INI s percent-kódováním UTF-8; cesta ve výsledku je už dekódovaná.
        Check("koš: .trashinfo — Path= s %20 a diakritikou v UTF-8 se dekóduje",
            RecycleBin.ParseTrashInfo("[Trash Info]\nPath=/home/x/Plocha/m%C5%AFj%20soubor.txt\nDeletionDate=2026-10-19T10:00:00\n", null) == "/home/x/Plocha/můj soubor.txt");
        // A relative Path= is resolved against the parent of the trash directory, so
        // "/media/x/USB/.Trash-1000" plus "Fotky/a.jpg" gives "/media/x/USB/Fotky/a.jpg".
        Check("koš: .trashinfo na jiném svazku — relativní cesta se vztáhne ke kořeni svazku",
            RecycleBin.ParseTrashInfo("[Trash Info]\r\nPath=Fotky/a.jpg\r\n", "/media/x/USB/.Trash-1000") == "/media/x/USB/Fotky/a.jpg");

        // Volitelná pravidla (Koš / Linux koš) se do bezpečného výběru pro úklid nepočítají a v GUI se nepředškrtávají.
        // Pravidlo se skenuje vždy; předvolba se rozhoduje jen podle pravidla samého — nikdy podle jeho velikosti.
        string optin = Path.Combine(baseDir, "optin");
        Directory.CreateDirectory(optin);
        File.WriteAllBytes(Path.Combine(optin, "a.tmp"), new byte[1500]);
        var koshSet = new RuleSet { Rules = { new CleanupRule { Id = "volitelne", Name = "v", Category = default,
            Paths = { optin }, EnabledByDefault = false } } };
        var koshQuar = new QuarantineStore(Path.Combine(baseDir, "quar_optin"));
        var koshScan = new Scanner(koshSet, isAdmin: false).Scan();
        // The rule has EnabledByDefault = false, so its 1500 bytes show in Results but add nothing
        // to TotalBytes.
        Check("koš/volitelné: sken ho změří, ale do „můžu uklidit“ (TotalBytes) se nepočítá", koshScan.Results[0].Bytes == 1500 && koshScan.TotalBytes == 0);
        // Bez výběru (clean --yes) ho úklid NEtkne…
        var koshCleanNo = new Cleaner(koshSet, isAdmin: false, store: koshQuar).Clean(ruleFilter: null, progress: null);
        Check("koš/volitelné: úklid BEZ výběru (clean --yes) volitelné pravidlo nechá být",
            koshCleanNo.FilesHandled == 0 && File.Exists(Path.Combine(optin, "a.tmp")));
        // …a vybrané se uklidí normálně.
        var koshCleanYes = new Cleaner(koshSet, isAdmin: false, store: koshQuar).Clean(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "volitelne" }, progress: null);
        Check("koš/volitelné: když ho uživatel vybere, OPRAVDU se uklidí", koshCleanYes.BytesFreed == 1500 && !File.Exists(Path.Combine(optin, "a.tmp")));
        // Vestavěné pravidlo koše: volitelné, nevratné a bez předvyplněných cest.
        var srcRs = RuleProvider.Load(null);
        string binId = OperatingSystem.IsWindows() ? "recycle-bin" : "linux-trash";
        var binRule = srcRs.Rules.FirstOrDefault(r => r.Id == binId);
        Check($"koš: pravidlo {binId} je v pravidlech, volitelné, cesty si hledá samo",
            binRule is { Category: CleanupCategory.RecycleBin, EnabledByDefault: false, Paths: { Count: 0 }, Reversible: false });
        // 5L << 30 is 5 GiB and 200L << 20 is 200 MiB. Preselection must depend on the rule
        // itself, never on its size.
        Check("koš: v okně se NEzaškrtne ani 5 GB (jen volba), běžné velké pravidlo ano",
            binRule is not null && !CleanPreselect.Select(binRule, 5L << 30)
            && CleanPreselect.Select(new CleanupRule { Id = "user-temp" }, 200L << 20));
        // Filtr: bez koše = null (vše výchozí); s košem = všechna výchozí pravidla + ten jeden id.
        var filtrN = CleanCommand.RuleFilter(srcRs, false);
        var filtrS = CleanCommand.RuleFilter(srcRs, true);
        // The count check means the filter with the bin holds exactly the default rules plus one.
        // This only holds because the bin rule is not itself a default rule.
        Check("koš: clean --yes = bez koše; s --recycle-bin = všechna výchozí pravidla + koš",
            filtrN is null && filtrS is not null && filtrS.Contains(binId)
            && srcRs.Rules.Where(r => r.EnabledByDefault).All(r => filtrS.Contains(r.Id))
            && filtrS.Count == srcRs.Rules.Count(r => r.EnabledByDefault) + 1);

        // Fixture koše podle skutečného layoutu režimu téhle platformy: na Windows $I/$R pár v jedné složce
        // (+ $I osiřelý a desktop.ini, které se nepočítají), na Linuxu {root}/files + {root}/info s .trashinfo,
        // v obojím odkaz na složku mimo koš (junction na Windows, symlink jinde).
        string root = Path.Combine(baseDir, "kos", OperatingSystem.IsWindows() ? "S-1-5-21-1-2-3-1001" : "Trash");
        var precious = Path.Combine(baseDir, "nedotknutelne");
        Directory.CreateDirectory(precious);
        File.WriteAllBytes(Path.Combine(precious, "dulezite.bin"), new byte[7777]);
        // The returned list holds the entries expected to remain after emptying. shownA is the
        // original path that the drill-down must display.
        var expectedInBin = BuildBin(root, precious, out var shownA, out var linkOk);
        Check("koš: odkaz na složku mimo koš (junction / symlink) se podařilo vyrobit", linkOk);

        var binSet = new RuleSet { Rules = { new CleanupRule
        {
            Id = binId, Name = "Koš", Category = CleanupCategory.RecycleBin, EnabledByDefault = false, Paths = { root },
        } } };
        var s1 = new Scanner(binSet, isAdmin: false).Scan();
        var binHit = s1.Results[0];
        // $I a .trashinfo se NEpočítají, obsah odkazu taky ne: 1000 + 2500 + 300 = 3800 B.
        Check("koš: sken = 3 položky, 3800 B (odkaz dovnitř nepočítá, osiřelý záznam vynechá)",
            binHit.FileCount == 3 && binHit.Bytes == 3800);
        Check("koš: drill-down ukazuje PŮVODNÍ cestu smazaného, ne $R… / files/…", binHit.TopFiles.Any(f => f.Path == shownA));

        // Bez výběru se nevysype ANI BAJT.
        var quar = new QuarantineStore(Path.Combine(baseDir, "quar_kos"));
        var noYes = new Cleaner(binSet, isAdmin: false, store: quar).Clean(ruleFilter: null, progress: null);
        // Items still sees all 3 entries, which proves nothing was removed by a clean without
        // selection.
        Check("koš: bez výběru se nevysype ani bajt", noYes.FilesHandled == 0 && RecycleBin.Items(new[] { root }).Count == 3);

        var cleanRep = new Cleaner(binSet, isAdmin: false, store: quar).Clean(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { binId }, progress: null);
        // Co po vysypání v koši zbyde: osiřelé záznamy a pomocné soubory.
        var leftover = Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(root, p)).OrderBy(p => p, StringComparer.Ordinal).ToList();
        Check($"koš: vybraný se vysype — 3800 B, 3 položky, zbyde jen {string.Join(" + ", expectedInBin)}",
            cleanRep.BytesFreed == 3800 && cleanRep.FilesHandled == 3 && cleanRep.Skipped == 0
            && leftover.SequenceEqual(expectedInBin.OrderBy(p => p, StringComparer.Ordinal)));
        // Emptying the bin is permanent. Nothing may go to quarantine, because quarantining there
        // would free no space.
        Check("koš: do díry nic (natrvalo, druhá záchranná síť by nic neuvolnila)",
            cleanRep.BytesQuarantined == 0 && quar.List().Count == 0);
        // The link inside the deleted folder must be removed as a link only. Its target's 7777
        // bytes must remain.
        Check("koš: cíl odkazu ze smazané složky zůstal netknutý",
            new FileInfo(Path.Combine(precious, "dulezite.bin")) is var fi && fi.Exists && fi.Length == 7777);

        // Windows: soubor uvnitř položky je otevřený bez sdílení (FileShare.None) — položka se přeskočí
        // a zůstane v koši i se záznamem $I.
        if (OperatingSystem.IsWindows())
        {
            var lockDir = Path.Combine(baseDir, "kos-zamek");
            var lockBin = Path.Combine(lockDir, "S-1-5-21-1-2-3-1001");
            var lockR = Path.Combine(lockBin, "$RZZZ999");
            Directory.CreateDirectory(lockR);
            var lockI = Path.Combine(lockBin, "$IZZZ999");
            File.WriteAllBytes(lockI, WinInfo2(@"C:\Users\x\Otevrene", 600));
            File.WriteAllBytes(Path.Combine(lockR, "volny.bin"), new byte[100]);
            var held = Path.Combine(lockR, "otevreny.bin");
            File.WriteAllBytes(held, new byte[500]);

            var lockSet = new RuleSet { Rules = { new CleanupRule
            {
                Id = binId, Name = "Koš", Category = CleanupCategory.RecycleBin, EnabledByDefault = false, Paths = { lockBin },
            } } };
            CleanReport lockRep;
            // The stream is held open with FileShare.None for the whole Clean call and released
            // only afterwards. The expectation is that the item is skipped as a unit: volny.bin
            // counts too, so FilesHandled stays 0.
            using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.None))
                lockRep = new Cleaner(lockSet, isAdmin: false, store: quar)
                    .Clean(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { binId }, progress: null);
            Check("koš: zamčený soubor uvnitř → položka zůstane v koši i se záznamem, počítá se jako přeskočená",
                lockRep.Skipped == 1 && lockRep.FilesHandled == 0 && File.Exists(lockI) && File.Exists(held));
        }

        // Koš, který je sám odkazem, a na Linuxu koš, jehož files/ je odkaz na cizí složku: nic se nepočítá ani nesmaže.
        string victim = Path.Combine(baseDir, "obet");
        Directory.CreateDirectory(Path.Combine(victim, "files"));
        File.WriteAllBytes(Path.Combine(victim, "files", "$Rdata.bin"), new byte[500]);
        File.WriteAllBytes(Path.Combine(victim, "files", "data.bin"), new byte[500]);
        var linkedBin = Path.Combine(baseDir, "kos-odkaz");
        // On Windows the link points straight at the files folder, which holds a $R-named file. On
        // Linux it points at victim, so the linked bin has a files/ subfolder.
        bool lbOk = MakeDirLink(linkedBin, OperatingSystem.IsWindows() ? Path.Combine(victim, "files") : victim);
        var badBin = Path.Combine(baseDir, "kos-zly");
        // On Windows no badBin is built, so this stays true and Items receives a path that does
        // not exist; it must still yield no items.
        bool bbOk = true;
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(badBin);
            // Here only files/ is a link to the victim, while the bin directory itself is real.
            bbOk = MakeDirLink(Path.Combine(badBin, "files"), Path.Combine(victim, "files"));
        }
        Check("koš: koš, který je sám odkazem (nebo má files/ jako odkaz), se přeskočí a nic se nesmaže",
            lbOk && bbOk && RecycleBin.Items(new[] { linkedBin, badBin }).Count == 0
            && File.Exists(Path.Combine(victim, "files", "$Rdata.bin")) && File.Exists(Path.Combine(victim, "files", "data.bin")));
    }

    /// <summary>Vyrobí koš podle skutečného layoutu režimu této platformy; vrací relativní cesty, které v koši po vysypání
    /// zůstanou. Do <paramref name="precious"/> vede z koše odkaz (Windows: junction, jinak symlink na složku).</summary>
    private static List<string> BuildBin(string root, string precious, out string shownA, out bool linkOk)
    {
        Directory.CreateDirectory(root);
        if (OperatingSystem.IsWindows())
        {
            shownA = @"C:\Users\x\Plocha\a.txt";
            File.WriteAllBytes(Path.Combine(root, "$IAAA111.txt"), WinInfo2(shownA, 1000));
            File.WriteAllBytes(Path.Combine(root, "$RAAA111.txt"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "$IBBB222"), WinInfo2(@"C:\Users\x\Projekt", 2500));
            var rDir = Path.Combine(root, "$RBBB222");
            Directory.CreateDirectory(Path.Combine(rDir, "sub"));
            File.WriteAllBytes(Path.Combine(rDir, "sub", "f.bin"), new byte[2000]);
            var ro = Path.Combine(rDir, "jen-cteni.txt");
            File.WriteAllBytes(ro, new byte[500]);
            // Read-only files are counted and must still be deleted when the bin is emptied.
            File.SetAttributes(ro, FileAttributes.ReadOnly);
            // Odkaz ze smazané složky ven z koše: nepočítá se, nevysype se a jeho cíl zůstane netknutý.
            linkOk = MakeDirLink(Path.Combine(rDir, "odkaz"), precious);
            File.WriteAllBytes(Path.Combine(root, "$RCCC333.bin"), new byte[300]);       // $R bez záznamu: počítá se (patří do koše)
            File.WriteAllBytes(Path.Combine(root, "$IDDD444.txt"), WinInfo2(@"C:\pryc.txt", 5));
            File.WriteAllText(Path.Combine(root, "desktop.ini"), "[.ShellClassInfo]");
            return new List<string> { "$IDDD444.txt", "desktop.ini" };                   // ini je Windows-skrytý, ne měřený soubor; osiřelý záznam
        }

        shownA = "/home/x/Plocha/a b.txt";
        var files = Path.Combine(root, "files");
        var info = Path.Combine(root, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        File.WriteAllBytes(Path.Combine(files, "a b.txt"), new byte[1000]);
        File.WriteAllText(Path.Combine(info, "a b.txt.trashinfo"),
            "[Trash Info]\nPath=/home/x/Plocha/a%20b.txt\nDeletionDate=2026-10-19T10:00:00\n");
        var proj = Path.Combine(files, "Projekt");
        Directory.CreateDirectory(Path.Combine(proj, "sub"));
        File.WriteAllBytes(Path.Combine(proj, "sub", "f.bin"), new byte[2000]);
        File.WriteAllBytes(Path.Combine(proj, "jen-cteni.txt"), new byte[500]);
        // On Linux, owner-read-only mode stands in for the Windows read-only attribute.
        File.SetUnixFileMode(Path.Combine(proj, "jen-cteni.txt"), UnixFileMode.UserRead);
        // Odkaz ze smazané složky ven z koše: nepočítá se, nevysype se a jeho cíl zůstane netknutý.
        linkOk = MakeDirLink(Path.Combine(proj, "odkaz"), precious);
        File.WriteAllText(Path.Combine(info, "Projekt.trashinfo"), "[Trash Info]\nPath=/home/x/Projekt\n");
        // A file in files/ without a .trashinfo still counts toward the 3800 bytes.
        File.WriteAllBytes(Path.Combine(files, "sirotek.bin"), new byte[300]);           // bez .trashinfo — počítá se taky
        File.WriteAllText(Path.Combine(info, "pryc.txt.trashinfo"), "[Trash Info]\nPath=/home/x/pryc.txt\n");  // osiřelý info
        // The files and info directories themselves remain, together with the orphaned .trashinfo.
        return new List<string> { "files", "info", Path.Combine("info", "pryc.txt.trashinfo") };
    }

    /// <summary>Vyrobí odkaz na složku (Windows: junction přes <c>mklink /J</c>, jinde symlink) a ověří, že opravdu vznikl reparse bod.
    /// Při jakékoli chybě vrací false.</summary>
    private static bool MakeDirLink(string link, string target)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                Directory.CreateSymbolicLink(link, target);
            else
            {
                var psi = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // ArgumentList quotes each argument separately, so paths containing spaces need no
                // manual escaping.
                foreach (var a in new[] { "/c", "mklink", "/J", link, target }) psi.ArgumentList.Add(a);   // argumenty cesty s mezerami se předají samy, žádné ruční escapování
                using var p = Process.Start(psi)!;
                // The wait is capped at 10 seconds and the exit code is not checked. Success is
                // decided only by the attribute check below.
                p.WaitForExit(10_000);
            }
            // This also covers a link that points at a missing target or a failed mklink: any
            // exception, including the link not existing, returns false.
            return new DirectoryInfo(link).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch { return false; }
    }

    /// <summary>Postaví záznam $I verze 2: verze, velikost, čas smazání (FILETIME), od 24. bajtu délka cesty v UTF-16 jednotkách i se závěrečnou NUL, pak cesta.</summary>
    private static byte[] WinInfo2(string path, long size)
    {
        var pathBytes = Encoding.Unicode.GetBytes(path + "\0");
        // There are 28 header bytes: 8 for version, 8 for size, 8 for FILETIME and 4 for length.
        // For "C:\a", pathBytes is (4 + 1) × 2 = 10 bytes, so the array is 38 bytes.
        var win = new byte[28 + pathBytes.Length];
        BinaryPrimitives.WriteInt64LittleEndian(win, 2);
        BinaryPrimitives.WriteInt64LittleEndian(win.AsSpan(8), size);
        BinaryPrimitives.WriteInt64LittleEndian(win.AsSpan(16), DateTime.UtcNow.ToFileTimeUtc());
        // The length is in UTF-16 code units including the terminating NUL, so "C:\a" gives 5, not
        // the byte count 10.
        BinaryPrimitives.WriteInt32LittleEndian(win.AsSpan(24), path.Length + 1);
        pathBytes.CopyTo(win, 28);
        return win;
    }

    /// <summary>
    /// This copies a valid version 2 record and overwrites only the Int32 path length at offset 24.
    /// </summary>
    private static byte[] WithLen(byte[] v2, int len) { var c = (byte[])v2.Clone(); BinaryPrimitives.WriteInt32LittleEndian(c.AsSpan(24), len); return c; }
}
