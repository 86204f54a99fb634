/*
 * Runs a self-test of the Linux code paths, reporting each assertion as a label and a pass flag
 * through the caller's Check callback. Run first checks the Linux rule set and its never-touch
 * protection, XDG user folders, mount classification and the live root-disk meter. It then builds
 * autostart and systemd fixtures under baseDir, lists them through a StartupManager, disables
 * entries into a QuarantineStore and restores them. The steps depend on order: the disable, purge,
 * restore and bloat checks reuse entries and on-disk state left by earlier steps. RunHealth then
 * drives the Linux health checks with fixture files and injected command output.
 */
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Health;
using Zalvoza.Core.Health.Checks;
using Zalvoza.Core.Resources;

namespace Zalvoza.Cli;

/// <summary>
/// Samotest CESTY LINUX: Zalvoza na stroji s Linuxem — pravidla se čtou pro linux,
/// nebezpečný soubor se nesmaže, domov a XDG složky (čtené z ~/.config/user-dirs.dirs),
/// zvoleny jsou jen skutečné disky, autostart aplikací (~/.config/autostart + /etc/xdg/autostart,
/// OnlyShowIn/TryExec, přesuny přes Díru) a systemd služby (zapnuté uživatelem = jde vypnout,
/// zapnuté distribucí = citlivé). Dál paměť, zbytky balíčků, jader a snapů a spadlé služby.
/// </summary>
internal static class SelfTestLinux
{
    /// <summary>
    /// One mebibyte in bytes (1048576), used to size sparse fixtures and expected totals.
    /// </summary>
    private const long MB = 1024 * 1024;

    /// <summary>
    /// baseDir is a scratch directory that receives every fixture; Check receives a label and
    /// whether the condition held, so one failed condition does not stop later checks.
    /// </summary>
    public static void Run(string baseDir, Action<string, bool> Check)
    {
        // ── Pravidla a pojistka ─────────────────────────────────────────────────
        var rules = RuleProvider.Load(null);
        // Flattens the paths of all rules so the two format checks below can inspect every path in
        // one pass.
        var paths = rules.Rules.SelectMany(r => r.Paths).ToList();
        // Load is called with null and the test expects the Linux set: at least five rules, one
        // Linux-only id present and the Windows temp rule absent.
        Check("linux: načtou se linuxová pravidla (rules.linux.json), ne windowsová",
            rules.Rules.Count >= 5 && rules.Rules.Any(r => r.Id == "linux-thumbnails")
            && !rules.Rules.Any(r => r.Id == "windows-temp"));
        // Backslashes or %VAR% markers would mean a Windows-style path had slipped into the Linux
        // rules.
        Check("linux: žádná cesta v pravidlech nemá „\\\" ani %ENV% (na Linuxu by nic nenašla)",
            paths.All(p => !p.Contains('\\') && !p.Contains('%')));
        // Every rule path must be anchored to a placeholder root or to an absolute path, so none
        // depends on the working directory.
        Check("linux: každá cesta začíná {Users}/, {Xdg:…} nebo / (žádná relativní)",
            paths.All(p => p.StartsWith("{Users}/") || p.StartsWith("{Xdg:") || p.StartsWith('/')));
        // IsSafe returning false means the path is protected by the rule file's NeverTouch list;
        // the checks below expect protection for secrets and user data and its absence for caches.
        var safety = new Safety(rules.NeverTouch);
        Check("linux pojistka: klíče SSH a GPG, hesla pass i klíčenka jsou chráněné",
            !safety.IsSafe("/home/x/.ssh/id_ed25519") && !safety.IsSafe("/home/x/.gnupg/pubring.kbx")
            && !safety.IsSafe("/home/x/.password-store/web.gpg")
            && !safety.IsSafe("/home/x/.local/share/keyrings/login.keyring"));
        Check("linux pojistka: hesla, cookies a historie Firefoxu i Chrome jsou chráněné",
            !safety.IsSafe("/home/x/.mozilla/firefox/ab.default/logins.json")
            && !safety.IsSafe("/home/x/.mozilla/firefox/ab.default/key4.db")
            && !safety.IsSafe("/home/x/.mozilla/firefox/ab.default/places.sqlite")
            && !safety.IsSafe("/home/x/.mozilla/firefox/ab.default/cookies.sqlite")
            && !safety.IsSafe("/home/x/.config/google-chrome/Default/Login Data"));
        // Protection of Documents and Desktop must also hold for forward-slash Linux paths,
        // including files nested in subfolders.
        Check("linux pojistka: Documents/Desktop chrání i s lomítky (fragmenty jsou psané s „\\\")",
            !safety.IsSafe("/home/x/Documents/cache/a.bin") && !safety.IsSafe("/home/x/Desktop/tmp"));
        // Caches and thumbnails must stay cleanable, otherwise the protection would block the
        // rules' main targets.
        Check("linux pojistka: běžná cache prohlížeče ani náhledy chráněné NEJSOU",
            safety.IsSafe("/home/x/.cache/google-chrome/Default/Cache/Cache_Data/f_000001")
            && safety.IsSafe("/home/x/.cache/mozilla/firefox/ab.default/cache2/entries/0A1B")
            && safety.IsSafe("/home/x/.cache/thumbnails/large/0a1b.png"));

        // ── XDG složky (domov a user-dirs.dirs) ─────────────────────────────────
        var home = Path.Combine(baseDir, "home-cs");
        // Fixture home containing only a user-dirs.dirs file: DESKTOP and DOWNLOAD are set,
        // TEMPLATES points at $HOME itself and MUSIC has no entry.
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        // WriteAllLines creates the file under the .config directory made on the line above.
        File.WriteAllLines(Path.Combine(home, ".config", "user-dirs.dirs"),
        [
            "# vyrobeno xdg-user-dirs-update",
            "XDG_DESKTOP_DIR=\"$HOME/Plocha\"",
            "XDG_DOWNLOAD_DIR=\"$HOME/Stažené\"",
            "XDG_TEMPLATES_DIR=\"$HOME/\"",
        ]);
        // "$HOME/Stažené" must resolve against the fixture home, not the real one.
        Check("xdg: Stažené se čtou z user-dirs.dirs ($HOME nahrazený domovem)",
            PathExpander.XdgUserDir(home, "DOWNLOAD") == Path.Combine(home, "Stažené"));
        // TEMPLATES is "$HOME/", so resolving it to the home folder would let a rule reach the
        // whole home; null is expected instead.
        Check("xdg: složka nastavená na samotný domov = vypnutá (null), NE celý domov",
            PathExpander.XdgUserDir(home, "TEMPLATES") == null);
        // A key missing from the file, or a home with no file at all, falls back to the English
        // default folder names Music and Downloads.
        Check("xdg: bez záznamu (nebo bez souboru) = anglické výchozí jméno",
            PathExpander.XdgUserDir(home, "MUSIC") == Path.Combine(home, "Music")
            && PathExpander.XdgUserDir(Path.Combine(baseDir, "nikdo"), "DOWNLOAD")
                == Path.Combine(baseDir, "nikdo", "Downloads"));

        // ── Disky (jen skutečné svazky Linuxu) ───────────────────────────────────
        Check("disky: / a /home na ext4/btrfs = pevný disk",
            Drives.Classify("/", "ext4") == Drives.Kind.Fixed
            && Drives.Classify("/home", "btrfs") == Drives.Kind.Fixed);
        // Classify takes the mount point and the filesystem type; EFI, squashfs snaps, tmpfs and
        // 9p mounts must all count as Other.
        Check("disky: /boot/efi, snapy (squashfs), tmpfs a /mnt/c ve WSL (9p) Zalvoza neřeší",
            Drives.Classify("/boot/efi", "vfat") == Drives.Kind.Other
            && Drives.Classify("/snap/core22/1380", "squashfs") == Drives.Kind.Other
            && Drives.Classify("/tmp", "tmpfs") == Drives.Kind.Other
            && Drives.Classify("/mnt/c", "9p") == Drives.Kind.Other);
        // A vfat mount under /media counts as removable, while fuse.rclone counts as virtual.
        Check("disky: flashka v /media = vyměnitelné, rclone = virtuální (místo za ním není disk)",
            Drives.Classify("/media/x/FLASH", "vfat") == Drives.Kind.Removable
            && Drives.Classify("/home/x/gdrive", "fuse.rclone") == Drives.Kind.Virtual);
        // Runs against the real machine, not a fixture, so this check also proves the disk meter
        // targets the Linux root.
        var dd = new DiskSpaceCheck().Run();
        Check("disky: místo na systémovém disku se měří na / (ne „C:\\\")",
            dd.Meters.Count == 1 && dd.Meters[0].Root == "/");

        // ── Autostart a systemd (fixture: ~/.config + /etc/xdg + usr/lib/systemd) ─
        var cfg = Path.Combine(baseDir, "cfg");
        // Fixture directories stand in for the system-wide autostart directory and the distro
        // systemd directory.
        var etc = Path.Combine(baseDir, "etc-xdg");
        var sysd = Path.Combine(baseDir, "usr-systemd");
        Directory.CreateDirectory(Path.Combine(cfg, "autostart"));
        Directory.CreateDirectory(Path.Combine(etc, "autostart"));
        // Kept as a constant so the /etc original can be compared byte for byte after disabling;
        // the test expects Command "sysapp", so the %U field code is not part of Command.
        const string sysOrig = "[Desktop Entry]\nType=Application\nName=Sys App\nName[cs]=Systémová appka\nExec=sysapp %U\n";
        File.WriteAllText(Path.Combine(etc, "autostart", "sysapp.desktop"), sysOrig);
        // Each fixture below exercises one branch: the keyring SSH agent and the autostart-phase
        // entry must be sensitive, while the KDE-only entry and the one whose TryExec program is
        // missing must not be listed.
        AddDesktop("gnome-keyring-ssh.desktop",       "Name=SSH Key Agent", "Exec=/usr/bin/gnome-keyring-daemon --start");
        AddDesktop("kde-only.desktop",                "Name=KDE Only", "Exec=kdething", "OnlyShowIn=KDE;");
        AddDesktop("phase.desktop",                   "Name=Panel Helper", "Exec=helper", "X-GNOME-Autostart-Phase=Panel");
        AddDesktop("uninstalled.desktop",             "Name=Gone", "Exec=gone", "TryExec=zalvoza-neexistujici-program");
        // A local function may be called before its declaration; every file gets the [Desktop
        // Entry] header and Type line before its own keys.
        void AddDesktop(string file, params string[] lines)
            => File.WriteAllText(Path.Combine(etc, "autostart", file),
                "[Desktop Entry]\nType=Application\n" + string.Join('\n', lines) + "\n");
        // Kept so the restore step can prove the user file returns to exactly this content.
        const string userOrig = "[Desktop Entry]\nType=Application\nName=My App\nExec=/usr/bin/myapp --tray\n";
        File.WriteAllText(Path.Combine(cfg, "autostart", "myapp.desktop"), userOrig);
        // Presence of syncthing.service in the user default.target.wants marks the unit as enabled
        // by the user.
        Directory.CreateDirectory(Path.Combine(cfg, "systemd", "user", "default.target.wants"));
        File.WriteAllText(Path.Combine(cfg, "systemd", "user", "default.target.wants", "syncthing.service"), "");
        // Description and ExecStart in the unit file are expected to become the entry's Name and
        // Command.
        File.WriteAllText(Path.Combine(cfg, "systemd", "user", "syncthing.service"),
            "[Unit]\nDescription=Syncthing\n[Service]\nExecStart=/usr/bin/syncthing serve\n");
        // A wants entry only under the distro directory, with no unit file; the test expects it
        // listed as SystemdUser but sensitive.
        Directory.CreateDirectory(Path.Combine(sysd, "default.target.wants"));
        File.WriteAllText(Path.Combine(sysd, "default.target.wants", "distro-helper.service"), "");
        // "GNOME" is the desktop name the KDE-only OnlyShowIn filter is checked against; building
        // a fresh manager for each step means no instance state carries over between steps.
        StartupManager Mgr() => new(cfg, [etc], [sysd], "GNOME");

        var list = Mgr().List();
        // These two entries are reused later by the Disable and restore steps.
        var sysApp = Find(list, StartupLocation.XdgAutostartSystem, "sysapp.desktop");
        var userApp = Find(list, StartupLocation.XdgAutostart, "myapp.desktop");
        // Both ordinary entries must be enabled and not sensitive, which is what allows Disable
        // below.
        Check("autostart: systémová i vlastní položka jsou vidět, zapnuté a vypnout je jde",
            sysApp != null && !sysApp.Sensitive && !sysApp.Disabled
            && userApp != null && !userApp.Sensitive && !userApp.Disabled && userApp.Name == "My App"
            && sysApp.Command == "sysapp");
        Check("autostart: klíčenka (SSH agent) i fáze startu prostředí jsou citlivé — jen ukázat",
            list.Any(e => e.Name == "SSH Key Agent" && e.Sensitive)
            && list.Any(e => e.Name == "Panel Helper" && e.Sensitive));
        Check("autostart: položka jen pro KDE se v GNOME neukazuje, odinstalovaný program (TryExec) taky ne",
            !list.Any(e => e.Name is "KDE Only" or "Gone"));
        // Units are matched by ShortcutPath being exactly the unit file name.
        var userUnit = list.FirstOrDefault(e => e.Location == StartupLocation.SystemdUser && e.ShortcutPath == "syncthing.service");
        var distroUnit = list.FirstOrDefault(e => e.Location == StartupLocation.SystemdUser && e.ShortcutPath == "distro-helper.service");
        Check("systemd: služba zapnutá uživatelem jde vypnout, zapnutá distribucí je citlivá",
            userUnit != null && userUnit.Name == "Syncthing" && !userUnit.Sensitive
            && userUnit.Command == "/usr/bin/syncthing serve" && distroUnit != null && distroUnit.Sensitive);
        Check("opatrně: nastavení grafiky (NVIDIA, CoreCtrl) a synchronizace souborů (Synology, Nextcloud, Syncthing)",
            StartupManager.IsCaution("NVIDIA X Server Settings", null)
            && StartupManager.IsCaution("CoreCtrl", null)
            && StartupManager.IsCaution("Synology Drive Client", null)
            && StartupManager.IsSync("Synology Drive Client", null)
            && StartupManager.IsSync("Nextcloud", null)
            && StartupManager.IsSync("Syncthing", null)
            && !StartupManager.IsSync("NVIDIA X Server Settings", null));
        Check("opatrně: běžné programy (Discord, Steam, Telegram) zůstávají zelené",
            !StartupManager.IsCaution("Discord", null)
            && !StartupManager.IsCaution("Steam", null)
            && !StartupManager.IsCaution("Telegram Desktop", null));

        // ── Purge autostartu přes Díru + vrácení ─────────────────────────────────
        var store = new QuarantineStore(Path.Combine(baseDir, "quar-linux"));
        var sysFile = Path.Combine(cfg, "autostart", "sysapp.desktop");
        // The system entry must not be edited in /etc; Disable is expected to create an override
        // at sysFile, which does not exist before this call.
        var disOk = sysApp != null && Mgr().Disable(sysApp, store);
        var afterList = Mgr().List();
        // Three conditions together: the override carries Hidden=true, the /etc file still equals
        // sysOrig, and a new listing reports the system entry as Disabled.
        Check("autostart: systémová položka se vypne kopií s Hidden=true v ~/.config, /etc zůstane netknuté",
            disOk && File.Exists(sysFile)
            && StartupManager.ReadDesktopEntry(sysFile).GetValueOrDefault("Hidden") == "true"
            && File.ReadAllText(Path.Combine(etc, "autostart", "sysapp.desktop")) == sysOrig
            && Find(afterList, StartupLocation.XdgAutostartSystem, "sysapp.desktop")?.Disabled == true);
        // The user-owned entry is disabled in place rather than by a copy.
        var userOk = userApp != null && Mgr().Disable(userApp, store);
        Check("autostart: vlastní položka dostane Hidden=true do svého souboru",
            userOk && StartupManager.ReadDesktopEntry(Path.Combine(cfg, "autostart", "myapp.desktop"))
                        .GetValueOrDefault("Hidden") == "true");
        var entries = store.List();
        // PurgeOlderThan with a zero age would remove any entry subject to expiry, yet startup
        // entries must survive it, so the call returns 0 and two records remain.
        Check("autostart: v Díře jsou dva trvalé záznamy a purge je nesmaže",
            entries.Count == 2 && entries.All(e => e.Kind == QuarantineKind.AutostartDesktop && e.IsStartup)
            && store.PurgeOlderThan(TimeSpan.Zero) == 0 && store.List().Count == 2);
        // Reads the system entry again after it has been disabled, to check that disabling is not
        // repeated.
        var again = Find(Mgr().List(), StartupLocation.XdgAutostartSystem, "sysapp.desktop");
        // Disable on an already-disabled entry returns false and must not add a third quarantine
        // record.
        Check("autostart: vypnutou položku Zalvoza znovu nevypíná (žádný druhý záznam v Díře)",
            again != null && !Mgr().Disable(again, store) && store.List().Count == 2);
        // Counts only restores whose result reports Ok; both are expected to succeed.
        var restored = store.List().Count(e => store.Restore(e.Id).Ok);
        var final = Mgr().List();
        // Restore must delete the override rather than rewrite it, return the user file to
        // userOrig, re-enable both entries and leave the store empty.
        Check("autostart: obnova smaže přidanou kopii a vlastnímu souboru vrátí PŘESNĚ původní obsah",
            restored == 2 && !File.Exists(sysFile)
            && File.ReadAllText(Path.Combine(cfg, "autostart", "myapp.desktop")) == userOrig
            && Find(final, StartupLocation.XdgAutostartSystem, "sysapp.desktop")?.Disabled == false
            && Find(final, StartupLocation.XdgAutostart, "myapp.desktop")?.Disabled == false
            && store.List().Count == 0);
        // Examples: "[Desktop Entry]\nHidden=false\nName=A" becomes "[Desktop
        // Entry]\nHidden=true\nName=A" with the key kept in place, and "Name=A" gains the header
        // and Hidden=true ahead of it.
        Check("autostart: Hidden se přepíše, ne zdvojí; bez hlavičky se [Desktop Entry] doplní",
            StartupManager.SetDesktopKey("[Desktop Entry]\nHidden=false\nName=A", "Hidden", "true")
                  == "[Desktop Entry]\nHidden=true\nName=A"
            && StartupManager.SetDesktopKey("Name=A", "Hidden", "true")
                  == "[Desktop Entry]\nHidden=true\nName=A");

        // ── Startup bloat: jen vlastní položky, součásti systému zmíní zvlášť ─────
        var bloat = new StartupBloatCheck(Mgr()).Run();
        // After the restore, the fixture holds three non-sensitive entries (sysapp, myapp,
        // syncthing) and three sensitive ones (SSH agent, panel helper, distro-helper), so the
        // finding counts 3 and the advice names 3 protected entries without listing them in the
        // finding.
        Check("startup-bloat: počítá jen vlastní položky (3), součásti systému zmíní zvlášť",
            bloat != null && !bloat.IsUnknown && bloat.Action == HealthAction.ZalvozaCanFix
            && bloat.Finding.Contains('3') && !bloat.Finding.Contains("SSH Key Agent")
            && bloat.Advice.Contains(Strings.StartupBloatAdviceProtectedLinux(3)));

        // Health checks run after the autostart steps and share the same scratch directory and
        // callback.
        RunHealth(baseDir, Check);
    }

    /// <summary>
    /// Prohlídka na Linuxu: paměť (/proc/meminfo), stará jádra, vypnuté snapy, zbytky balíčků
    /// a deníku, obsazené bloky (du), spadlé systemd služby a sestava výchozích kontrol.
    /// </summary>
    private static void RunHealth(string baseDir, Action<string, bool> Check)
    {
        // ── Paměť (fixture /proc/meminfo) ───────────────────────────────────────
        HealthResult Memory(long totalKb, long availKb, long swapKb, long swapFreeKb)
        {
            // A random suffix gives each call its own meminfo file, so the four fixtures do not
            // overwrite one another.
            var file = Path.Combine(baseDir, "meminfo-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            File.WriteAllLines(file,
            [
                $"MemTotal:       {totalKb} kB",
                "MemFree:          123456 kB",
                $"MemAvailable:   {availKb} kB",
                $"SwapTotal:      {swapKb} kB",
                $"SwapFree:       {swapFreeKb} kB",
            ]);
            // The check reads the given file instead of the real /proc/meminfo.
            return new MemoryPressureCheck(file).Run();
        }
        // 8388608 of 16777216 kB available is half the memory, the 0.5 fraction checked below.
        var healthy = Memory(16777216, 8388608, 4194304, 4194304);
        // 1048576 of 16777216 kB is 6.25 % available, with 262144 of 4194304 kB swap free, also
        // 6.25 %: the low-memory, full-swap case.
        var lowFullSwap = Memory(16777216, 1048576, 4194304, 262144);
        // Same low availability, but 3145728 of 4194304 kB swap free (75 %), which the test
        // expects to stay Ok.
        var lowFreeSwap = Memory(16777216, 1048576, 4194304, 3145728);
        // No swap and 524288 of 16777216 kB available, 3.125 %, below the 10 % mark named in the
        // label.
        var noSwap = Memory(16777216, 524288, 0, 0);
        // A healthy result still carries one meter and is excluded from the score.
        Check("paměť: zdravý stav = Ok, nebere body, pruh nese dostupnou/celkovou",
            healthy != null && healthy.Severity == HealthSeverity.Ok && healthy.ExcludeFromScore
            && healthy.Id == "memory-pressure" && healthy.Meters.Count == 1
            && Math.Abs(healthy.Meters[0].Fraction - 0.5) < 0.001);
        Check("paměť: málo dostupné + plný swap = varování; málo dostupné s volným swapem NE",
            lowFullSwap.Severity == HealthSeverity.Warning && lowFreeSwap.Severity == HealthSeverity.Ok);
        Check("paměť: bez swapu stačí pod 10 % dostupné",
            noSwap.Severity == HealthSeverity.Warning);
        // A missing file must yield IsUnknown, not an exception.
        Check("paměť: rozbitý /proc/meminfo = nevím (skryje se), ne pád",
            new MemoryPressureCheck(Path.Combine(baseDir, "neni-meminfo")).Run().IsUnknown);

        // ── Stará jádra ─────────────────────────────────────────────────────────
        string[] kernels = ["6.8.0-40-generic", "6.8.0-100-generic", "6.8.0-45-generic"];
        // Compared as text, "100" would sort before "40"; the expected result shows the numeric
        // order 40 < 45 < 100, with the running kernel plus one more kept.
        Check("jádra: běží nejnovější → navíc jen nejstarší (100 > 45 > 40, ne podle abecedy)",
            SystemLeftoversCheck.OldKernels(kernels, "6.8.0-100-generic").SequenceEqual(new[] { "6.8.0-40-generic" }));
        // Running 45 keeps 45 and the newest, 100, so again only 40 is listed.
        Check("jádra: běží starší → nejnovější zůstává jako záloha, navíc je nejstarší",
            SystemLeftoversCheck.OldKernels(kernels, "6.8.0-45-generic").SequenceEqual(new[] { "6.8.0-40-generic" }));
        // With an empty or unknown running kernel, nothing is listed, so the running kernel cannot
        // be suggested for removal.
        Check("jádra: neznámé běžící jádro = neradit nic (ani omylem to, na čem se jede)",
            SystemLeftoversCheck.OldKernels(kernels, "").Count == 0
            && SystemLeftoversCheck.OldKernels(kernels, "6.9.0-1-generic").Count == 0);

        // ── Vypnuté revize snapů ────────────────────────────────────────────────
        var snapOut = string.Join('\n',
            "Name     Version   Rev    Tracking       Publisher   Notes",
            "core22   20240111  1122   latest/stable  canonical✓  base,disabled",
            "core22   20240408  1380   latest/stable  canonical✓  base",
            "firefox  125.0     4173   latest/stable  mozilla✓    disabled",
            "firefox  126.0     4259   latest/stable  mozilla✓    -");
        // Parses the table from the second line onward; a row counts as disabled when its Notes
        // column includes "disabled", even inside a comma list such as "base,disabled".
        var disabledSnaps = SystemLeftoversCheck.ParseSnapDisabled(snapOut);
        // The expected result is (name, revision) pairs, in table order.
        Check("snapy: vypnuté revize se poznají i v „base,disabled\", aktivní ne",
            disabledSnaps.SequenceEqual(new[] { ("core22", "1122"), ("firefox", "4173") }));

        // ── Zbytky systému (fixture kořen se řídkými soubory) ───────────────────
        var root = Path.Combine(baseDir, "fsroot");
        // SetLength without writing data makes files of hundreds of MB cheap on filesystems that
        // support sparse files.
        void Sparse(string rel, long bytes)
        {
            var path = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var fs = File.Create(path);
            fs.SetLength(bytes);
        }
        // The partial download below must not be counted in the apt total.
        Sparse("var/cache/apt/archives/firefox_126.deb", 300 * MB);
        Sparse("var/cache/apt/archives/partial/rozestazene.deb", 900 * MB);
        Sparse("var/log/journal/abc/system.journal", 700 * MB);
        // One vmlinuz per kernel; only 6.8.0-40 gets initrd and modules, so its total is 14 + 70 +
        // 100 = 184 MB.
        foreach (var k in kernels)
            Sparse("boot/vmlinuz-" + k, 14 * MB);
        Sparse("boot/initrd.img-6.8.0-40-generic", 70 * MB);
        Sparse("lib/modules/6.8.0-40-generic/kernel/x.ko", 100 * MB);
        // 75 + 250 = 325 MB for the two disabled snap revisions.
        Sparse("var/lib/snapd/snaps/core22_1122.snap", 75 * MB);
        Sparse("var/lib/snapd/snaps/firefox_4173.snap", 250 * MB);
        // Arguments are the fixture root, a provider of snap list output, the running kernel name
        // and a du function that answers 650 MB for any path.
        var leftovers = new SystemLeftoversCheck(root, () => snapOut, "6.8.0-100-generic", _ => 650 * MB).Run();
        // Missing commands fall back to an empty string so the Contains checks fail instead of
        // throwing.
        var commands = leftovers.Facts.GetValueOrDefault("commands") ?? "";
        Check("zbytky: apt (jen archives, ne partial), deník (obsazené bloky), staré jádro i snapy sečtené",
            leftovers.Facts.GetValueOrDefault("aptBytes") == (300 * MB).ToString()
            && leftovers.Facts.GetValueOrDefault("journalBytes") == (650 * MB).ToString()
            && leftovers.Facts.GetValueOrDefault("kernelsCount") == "1"
            && leftovers.Facts.GetValueOrDefault("kernelsBytes") == (184 * MB).ToString()
            && leftovers.Facts.GetValueOrDefault("snapsCount") == "2"
            && leftovers.Facts.GetValueOrDefault("snapsBytes") == (325 * MB).ToString());
        // 300 + 650 + 184 + 325 = 1459 MB, above 500 MB, so the result is Info with copyable
        // commands and no score penalty.
        Check("zbytky: nad 500 MB = informace s příkazy ke zkopírování, skóre nesráží, Zalvoza nic nemaže",
            leftovers != null && leftovers.Severity == HealthSeverity.Info
            && leftovers.Action == HealthAction.UserMustDo && leftovers.ExcludeFromScore
            && commands.Contains("sudo apt clean") && commands.Contains("journalctl --vacuum-size=")
            && commands.Contains("sudo apt autoremove --purge")
            && commands.Contains("sudo snap remove firefox --revision=4173")
            && leftovers.CopyText == commands && leftovers.Advice.Contains(commands));
        var smallRoot = Path.Combine(baseDir, "fsroot-malo");
        Directory.CreateDirectory(Path.Combine(smallRoot, "var", "cache", "apt", "archives"));
        File.WriteAllBytes(Path.Combine(smallRoot, "var", "cache", "apt", "archives", "a.deb"), new byte[1000]);
        // A null snap listing and a null du result stand for snap and du being unavailable; only a
        // 1000-byte .deb exists.
        var small = new SystemLeftoversCheck(smallRoot, () => null, "x", _ => null).Run();
        Check("zbytky: drobnosti = v pořádku, bez příkazů (neradit kvůli pár kB)",
            small != null && small.Severity == HealthSeverity.Ok && !small.IsUnknown
            && !small.Facts.ContainsKey("commands"));
        // A root with none of the inspected directories must hide the check rather than report Ok.
        Check("zbytky: bez apt, deníku, /boot i snapu (jiná distribuce) = check se skryje",
            new SystemLeftoversCheck(Path.Combine(baseDir, "fsroot-prazdny"), () => null, "x", _ => null).Run().IsUnknown);

        // The argument selects user or system output: the user side returns no failures, the
        // system side two units, the first with a leading ● marker that must not appear in the
        // unit list.
        static string Failed(bool user)
            => user ? "" : "● foo.service loaded failed failed Foo daemon\nbar.mount loaded failed failed /bar\n";

        // ── du: obsazené bloky, ne zdánlivá velikost ────────────────────────────
        var du = Path.Combine(baseDir, "du");
        Directory.CreateDirectory(Path.Combine(du, "ridky"));
        Directory.CreateDirectory(Path.Combine(du, "plny"));
        // A 50 MB sparse file with no written data, to contrast with fully written content.
        using (var w = File.Create(Path.Combine(du, "ridky", "x.journal")))
            w.SetLength(50 * MB);
        // 200000 bytes actually written, so their blocks must be allocated.
        File.WriteAllBytes(Path.Combine(du, "plny", "x.journal"), Enumerable.Repeat((byte)7, 200000).ToArray());
        // DuAllocated is expected to report allocated blocks, not apparent size.
        var sparse = SystemLeftoversCheck.DuAllocated(Path.Combine(du, "ridky"));
        var full = SystemLeftoversCheck.DuAllocated(Path.Combine(du, "plny"));
        Check("du: řídký soubor 50 MB zabírá pod 1 MB, skutečných 200 kB aspoň 200 kB",
            sparse < MB && full >= 200000);

        // ── Spadlé systemd služby ───────────────────────────────────────────────
        var failed = new FailedUnitsCheck(Failed).Run();
        // Finding names each failed unit, the advice gives a systemctl status command, and the
        // units fact lists them comma-separated in order.
        Check("služby: spadlé se vypíšou jménem a rada řekne, jak zjistit proč",
            failed != null && failed.Severity == HealthSeverity.Info && failed.Action == HealthAction.UserMustDo
            && failed.Finding.Contains("foo.service") && failed.Finding.Contains("bar.mount")
            && failed.Advice.Contains("systemctl status foo.service")
            && failed.Facts.GetValueOrDefault("units") == "foo.service,bar.mount");
        // An empty listing is Ok; a null result from the delegate means no systemctl, which hides
        // the check.
        Check("služby: nic nespadlo = v pořádku; bez systemctl = check se skryje",
            new FailedUnitsCheck(_ => "").Run().Severity == HealthSeverity.Ok
            && new FailedUnitsCheck(_ => null).Run().IsUnknown);

        // ── Sestava prohlídky ───────────────────────────────────────────────────
        var ids = HealthChecker.Default().Select(c => c.Id).ToList();
        // The default set must include the seven Linux-relevant ids and leave out the BIOS-age and
        // SMART checks.
        Check("prohlídka na Linuxu: disk, datové svazky, paměť, služby, zbytky, programy po startu, Díra",
            new[] { "disk-space", "data-disk-space", "memory-pressure", "linux-failed-units", "linux-leftovers", "startup-bloat", "quarantine-expiry" }
                .All(ids.Contains)
            && !ids.Contains("bios-age") && !ids.Contains("disk-smart"));
    }

    /// <summary>
    /// Matches by location and by ShortcutPath ending with the file name; it returns null when
    /// nothing matches, which callers handle with null checks or ?.
    /// </summary>
    private static StartupEntry? Find(List<StartupEntry> list, StartupLocation location, string file)
        => list.FirstOrDefault(e => e.Location == location && e.ShortcutPath?.EndsWith(file) == true);
}
