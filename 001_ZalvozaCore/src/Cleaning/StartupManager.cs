using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zalvoza.Core.Health.Checks;

namespace Zalvoza.Core.Cleaning;

/// <summary>Startup apps. List / disable (reversible).</summary>
/// <remarks>
/// Windows reads the registry, the startup folders and packaged tasks; elsewhere, and whenever the
/// XDG constructor is used, the XDG autostart folders and the systemd user units.
/// </remarks>
public sealed class StartupManager
{
    /// <summary>
    /// Run-key values and the folder shortcuts are never deleted; disabling only writes a marker
    /// under StartupApproved, which keeps the change reversible.
    /// </summary>
    const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunWow6432SubKey = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    /// <summary>Default registry location of Store/MSIX app startup state. Overridable for tests.</summary>
    public const string PackagedBaseDefault = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    // Windows' StartupTask state machine. The legacy StartupApproved blobs always read
    // "enabled" for packaged apps — the State DWORD under AppModel\...\StartupTask is the
    // live source of truth.
    const int StateDisabledByUser = 1;
    /// <summary>
    /// Only tasks in this state are switched off. State 4 is treated as active but is left alone,
    /// because policy holds it.
    /// </summary>
    const int StateEnabled = 2;
    const int StateEnabledByPolicy = 4;
    readonly string _packagedBase;
    // Set only for the XDG listing: the user's config home and the folders searched after it.
    readonly string? _configHome;
    readonly string[] _xdgConfigDirs = [];
    readonly string[] _systemdDirs = [];
    readonly string _desktop = "";

    /// <summary>
    /// A null argument selects the real per-user registry location. Tests pass another base key so
    /// they touch no live app state. Off Windows the session's own XDG and systemd folders are read.
    /// </summary>
    public StartupManager(string? packagedBase = null)
    {
        _packagedBase = packagedBase ?? PackagedBaseDefault;
        if (OperatingSystem.IsWindows()) return;
        // Empty variables count as unset, as the XDG base directory spec says.
        static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
        _configHome = Env("XDG_CONFIG_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        _xdgConfigDirs = (Env("XDG_CONFIG_DIRS") ?? "/etc/xdg").Split(':', StringSplitOptions.RemoveEmptyEntries);
        // The user-unit folders systemd itself searches, the administrator's before the vendor's.
        _systemdDirs = ["/etc/systemd/user", "/usr/local/lib/systemd/user", "/usr/lib/systemd/user"];
        _desktop = Env("XDG_CURRENT_DESKTOP") ?? "";
    }

    /// <summary>
    /// The XDG listing over given folders: <paramref name="configHome"/> as $XDG_CONFIG_HOME,
    /// <paramref name="xdgConfigDirs"/> as $XDG_CONFIG_DIRS (each with an autostart folder),
    /// <paramref name="systemdDirs"/> as the systemd user-unit folders, and
    /// <paramref name="desktop"/> as $XDG_CURRENT_DESKTOP (names separated by ':').
    /// </summary>
    public StartupManager(string configHome, string[] xdgConfigDirs, string[] systemdDirs, string desktop)
    {
        _packagedBase = PackagedBaseDefault;
        (_configHome, _xdgConfigDirs, _systemdDirs, _desktop) = (configHome, xdgConfigDirs, systemdDirs, desktop);
    }

    /// <summary>
    /// The order is fixed: HKCU Run, the HKLM Run keys, the two startup folders, then packaged
    /// tasks. Each reader swallows its own errors, so one unreadable source only drops its own
    /// entries.
    /// </summary>
    public List<StartupEntry> List()
    {
        if (_configHome is not null || !OperatingSystem.IsWindows()) return ListXdg();
        var list = new List<StartupEntry>();
        ReadRunKey(Registry.CurrentUser, RunSubKey, StartupLocation.HkcuRun, list);
        ReadRunKey(Registry.LocalMachine, RunSubKey, StartupLocation.HklmRun, list);
        ReadRunKey(Registry.LocalMachine, RunWow6432SubKey, StartupLocation.HklmRunWow6432, list);
        ReadStartupFolder(Environment.SpecialFolder.Startup, StartupLocation.UserStartupFolder, list);
        ReadStartupFolder(Environment.SpecialFolder.CommonStartup, StartupLocation.CommonStartupFolder, list);
        ReadPackagedTasks(list);
        return list;
    }

    /// <returns>false if nothing changed (e.g. HKLM entry but process not elevated).</returns>
    public bool Disable(StartupEntry entry, QuarantineStore store)
    {
        if (_configHome is not null || !OperatingSystem.IsWindows()) return DisableXdg(entry, store);
        // Entries flagged as not disablable are refused before any registry write, so no store
        // record is made for them.
        if (entry.ZalvozaCannotDisable) return false;
        if (entry.Location == StartupLocation.PackagedTask)
            return DisablePackaged(entry, store);
        // Null means the location has no StartupApproved mapping, and the entry is reported as
        // unchanged.
        var map = MapApproved(entry.Location, entry.Name, entry.ShortcutPath);
        if (map is null) return false;
        var (hive, hiveName, subKey, valueName) = map.Value;

        try
        {
            // CreateSubKey is used because the StartupApproved subkey may not exist yet. For HKLM
            // entries without elevation this throws, and the catch returns false.
            using var key = hive.CreateSubKey(subKey, writable: true);
            if (key is null) return false;
            // The prior blob can be null when the entry was never toggled. The store records that
            // null so undo can tell "no value" apart from "enabled blob".
            var prior = key.GetValue(valueName) as byte[];
            key.SetValue(valueName, DisabledMarker(), RegistryValueKind.Binary);
            // The record is appended only after SetValue succeeds. A failed write therefore leaves
            // no record that undo would replay.
            store.Append(new QuarantineEntry
            {
                Kind = QuarantineKind.StartupApproved,
                Label = $"Startup: {entry.Name}",
                RegHive = hiveName, RegSubKey = subKey, RegName = valueName,
                RegValueData = prior is null ? null : Convert.ToBase64String(prior),
            });
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch { return false; }
    }

    /// <summary>Rewrite the packaged app's StartupTask entries from Enabled to DisabledByUser.</summary>
    [SupportedOSPlatform("windows")]
    bool DisablePackaged(StartupEntry entry, QuarantineStore store)
    {
        var family = entry.PackageFamily;
        if (string.IsNullOrEmpty(family)) return false;
        var fullKey = _packagedBase + @"\" + family;
        // Task-entry → state before
        var before = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int wrote = 0;
        try
        {
            // The family key itself is opened read-only. Each task subkey is reopened writable
            // below, so one task that denies write access fails alone.
            using var appKey = Registry.CurrentUser.OpenSubKey(fullKey);
            if (appKey is null) return false;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var taskName in appKey.GetSubKeyNames())
            {
                try
                {
                    using var t = appKey.OpenSubKey(taskName, writable: true);
                    // A missing key, or a State that is not a DWORD, maps to -1. That never equals
                    // Enabled, so such tasks are skipped.
                    var state = t?.GetValue("State") is int s ? s : -1;
                    if (state != StateEnabled) continue;          // already off / policy-held
                    // The counter goes up before the write. If SetValue throws, wrote ends above
                    // before.Count, and the method returns false even when other tasks switched.
                    wrote++;
                    t!.SetValue("State", StateDisabledByUser, RegistryValueKind.DWord);
                    // The prior state is recorded only after State is written. As a result the
                    // store lists exactly the tasks that were changed. For those tasks the
                    // recorded value is always 2.
                    before[taskName] = state;
                    t.SetValue("LastDisabledTime", now, RegistryValueKind.QWord);
                }
                catch { /* one task failing must not abort the toggle */ }
            }
        }
        catch { }

        // The JSON maps task name to prior state, e.g. {"App":2}. Undo needs it to restore each
        // task, and nothing is stored when no task changed.
        if (before.Count > 0)
            store.Append(new QuarantineEntry
            {
                Kind = QuarantineKind.PackagedStartup,
                Label = $"Startup: {entry.Name}",
                RegHive = "HKCU", RegSubKey = fullKey,
                RegValueData = JsonSerializer.Serialize(before),
            });
        // Success only if at least one task was switched off and every attempted one was recorded.
        return wrote > 0 ? before.Count == wrote : false;
    }

    /// <summary>
    /// The blob is 12 bytes: byte 0 = 0x03, bytes 4..11 = local-time FILETIME, and the rest are
    /// zero. ReadDisabled tests only the low bit of byte 0.
    /// </summary>
    static byte[] DisabledMarker()
    {
        // [03 00 00 00, FILETIME little-endian] — the shape Windows itself writes when disabling from Task Manager.
        var b = new byte[12];
        b[0] = 0x03;
        BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(b, 4);
        return b;
    }

    [SupportedOSPlatform("windows")]
    static (RegistryKey hive, string hiveName, string subKey, string valueName)? MapApproved(
        StartupLocation loc, string name, string? shortcutPath)
    {
        string? sub = loc switch
        {
            StartupLocation.HkcuRun or StartupLocation.HklmRun => "Run",
            StartupLocation.HklmRunWow6432 => "Run32",
            StartupLocation.UserStartupFolder or StartupLocation.CommonStartupFolder => "StartupFolder",
            _ => null,
        };
        if (sub is null) return null;
        // Run32 lives only under HKLM, and CommonStartupFolder maps to HKLM as well. Only HkcuRun
        // and UserStartupFolder use HKCU.
        var hive = loc is StartupLocation.HkcuRun or StartupLocation.UserStartupFolder ? Registry.CurrentUser : Registry.LocalMachine;
        var hiveName = ReferenceEquals(hive, Registry.CurrentUser) ? "HKCU" : "HKLM";
        // Folder entries are keyed by file name with its extension, e.g. "App.lnk", while list
        // names drop the extension. Passing the full shortcut path makes these match.
        var valueName = loc is StartupLocation.UserStartupFolder or StartupLocation.CommonStartupFolder
            ? Path.GetFileName(shortcutPath ?? name)
            : name; // Run-key entries are keyed by name in StartupApproved
        return (hive, hiveName, ApprovedBase + @"\" + sub, valueName);
    }

    [SupportedOSPlatform("windows")]
    static bool ReadDisabled(StartupLocation loc, string name, string? shortcutPath)
    {
        var map = MapApproved(loc, name, shortcutPath);
        if (map is null) return false;
        try
        {
            using var key = map.Value.hive.OpenSubKey(map.Value.subKey);
            if (key?.GetValue(map.Value.valueName) is byte[] blob && blob.Length > 0)
                return (blob[0] & 1) == 1; // odd first byte (e.g. 0x03) means disabled
        }
        catch { }
        return false;
    }

    [SupportedOSPlatform("windows")]
    static void ReadRunKey(RegistryKey hive, string subKey, StartupLocation loc, List<StartupEntry> into)
    {
        try
        {
            using var key = hive.OpenSubKey(subKey);
            if (key is null) return;
            foreach (var valueName in key.GetValueNames())
            {
                // This skips the unnamed default value of the Run key.
                if (string.IsNullOrEmpty(valueName)) continue;
                var cmd = key.GetValue(valueName)?.ToString();
                into.Add(new StartupEntry
                {
                    Name = valueName,
                    Location = loc,
                    Command = cmd,
                    Sensitive = IsSensitive(valueName) || IsSensitive(cmd ?? ""),
                    Disabled = ReadDisabled(loc, valueName, null),
                });
            }
        }
        catch { }
    }

    [SupportedOSPlatform("windows")]
    static void ReadStartupFolder(Environment.SpecialFolder folder, StartupLocation loc, List<StartupEntry> into)
    {
        try
        {
            var path = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            foreach (var file in Directory.EnumerateFiles(path))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // This skips the desktop.ini that Explorer keeps in startup folders.
                if (name.Equals("desktop", StringComparison.OrdinalIgnoreCase)) continue;
                into.Add(new StartupEntry
                {
                    Name = name,
                    Location = loc,
                    ShortcutPath = file,
                    Sensitive = IsSensitive(name),
                    Disabled = ReadDisabled(loc, name, file),
                });
            }
        }
        catch { }
    }

    /// <summary>Enumerate packaged-app startup tasks from the StartupTask state machine.</summary>
    [SupportedOSPlatform("windows")]
    void ReadPackagedTasks(List<StartupEntry> into)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(_packagedBase);
            if (root is null) return;
            foreach (var family in root.GetSubKeyNames())
            {
                using var appKey = root.OpenSubKey(family);
                if (appKey is null) continue;
                // Controllable means at least one task has a DWORD State. Active means any task is
                // enabled, so the app shows Disabled only when every task is off.
                bool controllable = false, active = false, policy = false;
                string? firstTask = null;
                foreach (var taskName in appKey.GetSubKeyNames())
                {
                    using var t = appKey.OpenSubKey(taskName);
                    if (t?.GetValue("State") is not int state) continue;
                    controllable = true;
                    // Only the first task with a valid State is kept as TaskId. Disabling still
                    // acts on every task of the family.
                    firstTask ??= taskName;
                    if (state is StateEnabled or StateEnabledByPolicy) active = true;
                    if (state == StateEnabledByPolicy) policy = true;
                }
                if (!controllable) continue;
                var friendly = FriendlyFromFamily(family);
                into.Add(new StartupEntry
                {
                    Name = friendly,
                    Location = StartupLocation.PackagedTask,
                    Command = family,
                    PackageFamily = family,
                    TaskId = firstTask,
                    Sensitive = IsSensitive(friendly) || IsSensitive(family),
                    PolicyControlled = policy,
                    Disabled = !active,
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// "EpsonNetworkPrintingUtility_fpz6radqgj2ga" → "Epson Network Printing Utility".
    /// Drops the publisher hash suffix, then any dotted prefix, then splits PascalCase.
    /// </summary>
    public static string FriendlyFromFamily(string family)
    {
        var s = family;
        var u = s.IndexOf('_');
        // The guard u > 0 keeps names that start with '_' whole, so they never become empty.
        if (u > 0) s = s[..u];                       // drop publisher hash
        var d = s.LastIndexOf('.');
        // A trailing dot is left as is, because cutting after it would yield an empty name.
        if (d >= 0 && d < s.Length - 1) s = s[(d + 1)..]; // MicrosoftTeams.Teams0 -> Teams0
        return SplitPascalCase(s);
    }

    static string SplitPascalCase(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (i > 0 && char.IsUpper(c))
            {
                char prev = s[i - 1];
                // A space goes before an uppercase letter that follows a lowercase letter
                // ("printMix" → "print Mix"). It also goes before the last capital of an acronym
                // that is followed by lowercase ("EPSONm" → "EPSO Nm"). Digits do not trigger a
                // break.
                bool boundary = (!char.IsUpper(prev) && !char.IsDigit(prev))                 // printMix
                             || (char.IsUpper(prev) && i + 1 < s.Length && char.IsLower(s[i + 1])); // EPSONm
                if (boundary) sb.Append(' ');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// These are matched as case-insensitive substrings, so short items like "avg" or "elan" also
    /// hit unrelated names.
    /// </summary>
    static readonly string[] SensitiveFragments =
    {
        "secur", "defender", "bitdefender", "bdagent", "bitdef", "antivir", "avast", "avg",
        "kaspersky", "norton", "eset", "malware", "vanguard", "veeam", "backup", "anydesk",
        "rustdesk", "teamviewer", "onedrive", "realtek", "audio", "nahimic", "synaptics",
        "elan", "touchpad", "intel(r) graphics", "keyring",
    };

    // Publisher OR entry-name vendors whose tools commonly touch THINGS OTHER THAN this
    // machine's own drives/disks — peripherals, scanners, network shares, music hardware,
    // cross-device transfer.
    static readonly string[] CautionVendors =
    {
        "epson", "canon", "brother", "hewlett", "hp inc", "lexmark", "ricoh", "kyocera",
        "xerox", "konica minolta", "pantum", "dymo", "zebra",
        "native instruments", "focusrite", "steinberg", "presonus", "roland", "behringer",
        "motu", "antelope audio", "universal audio", "m-audio", "arturia", "korg",
        "logitech", "logicool", "razer", "corsair", "steelseries",
        "wacom", "elgato", "xp-pen", "huion",
        "micro-star", "nvidia", "radeon", "advanced micro devices", "corectrl",
    };

    // Short vendor tokens that false-positive INSIDE other words if matched as substrings —
    // these need word boundaries.
    static readonly Regex CautionVendorWords = new(@"\b(msi|intel|amd)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Cloud-sync clients.
    static readonly string[] SyncFragments =
    {
        "synology", "dropbox", "google drive", "googledrivefs", "nextcloud", "owncloud",
        "megasync", "pcloud", "seafile", "syncthing", "resilio", "icloud", "proton drive", "tresorit",
    };

    static readonly string[] CautionKeywords =
    {
        "printer", "scanner", "scan to", "webcam", "graphics tablet", "cross device",
    };

    public static bool IsSensitive(string name)
    {
        // Matching is OrdinalIgnoreCase on substrings, and an empty string never matches.
        foreach (var f in SensitiveFragments) if (name.Contains(f, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Cloud-sync client.</summary>
    public static bool IsSync(string name, string? publisher)
    {
        // Name and publisher are joined with a space, so a fragment can span the two, e.g. name
        // "google" + publisher "drive".
        var hay = (name + " " + publisher).ToLowerInvariant();
        foreach (var f in SyncFragments) if (hay.Contains(f)) return true;
        return false;
    }

    public static bool IsCaution(string name, string? publisher)
    {
        if (IsSync(name, publisher)) return true; // sync clients are the caution class too
        var hay = (name + " " + publisher).ToLowerInvariant();
        foreach (var f in CautionVendors) if (hay.Contains(f)) return true;
        foreach (var f in CautionKeywords) if (hay.Contains(f)) return true;
        // The regex runs last, on the lowercased text. \b keeps "amd" from matching inside a
        // longer word.
        return CautionVendorWords.IsMatch(hay);
    }

    /// <summary>
    /// Richer description: where the app says itself it comes from.
    /// Reads the entry's VERSION INFO — the exe for Run-key entries, the shortcut target for
    /// startup-folder shortcuts.
    /// </summary>
    public StartupDetails Describe(StartupEntry e)
    {
        if (e.Location == StartupLocation.PackagedTask)
        {
            // Package family without its publisher hash.
            var fam = e.PackageFamily ?? e.Name;
            // This matches the split in FriendlyFromFamily, but keeps the raw dotted PascalCase
            // prefix.
            int u = fam.IndexOf('_');
            var vendor = u > 0 ? fam[..u] : fam;
            return new StartupDetails(null, vendor, null);
        }
        var exe = ResolveExe(e);
        // The exe path is still returned when the file is missing, so callers can show where it
        // pointed.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            return new StartupDetails(null, null, exe);
        try
        {
            var vi = FileVersionInfo.GetVersionInfo(exe);
            var company = string.IsNullOrWhiteSpace(vi.CompanyName) ? null : vi.CompanyName.Trim();
            var desc = string.IsNullOrWhiteSpace(vi.FileDescription) ? null : vi.FileDescription.Trim();
            return new StartupDetails(company, desc, exe);
        }
        catch { return new StartupDetails(null, null, exe); }
    }

    static string? ResolveExe(StartupEntry e) => e.Location is StartupLocation.UserStartupFolder or StartupLocation.CommonStartupFolder
        ? (e.ShortcutPath is null || !OperatingSystem.IsWindows() ? null : ResolveShortcutTarget(e.ShortcutPath))
        : ExtractExePath(e.Command);

    /// <summary>"C:\Path\app.exe" -arg  →  C:\Path\app.exe (unquoted commands split at .exe or first space).</summary>
    internal static string? ExtractExePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var s = command.Trim();
        string path;
        if (s.StartsWith('"'))
        {
            var close = s.IndexOf('"', 1);
            // An unclosed opening quote yields the rest of the string with the quotes trimmed. A
            // pair of empty quotes ("") also falls to Trim.
            path = close > 1 ? s[1..close] : s.Trim('"');
        }
        else
        {
            var exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // The cut is at the first ".exe", so C:\My App\a.exe -x becomes C:\My App\a.exe.
            // Without ".exe" the cut falls at the first space.
            path = exe >= 0 ? s[..(exe + 4)] : s.Split(' ')[0];
        }
        try { return Environment.ExpandEnvironmentVariables(path); } catch { return path; }
    }

    /// <summary>Resolve a .lnk target via WScript.Shell COM. Returns null on any failure.</summary>
    [SupportedOSPlatform("windows")]
    static string? ResolveShortcutTarget(string lnkPath)
    {
        object? shell = null;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return null;
            shell = Activator.CreateInstance(t);
            // Late binding through Microsoft.CSharp avoids a compile-time interop reference to
            // WScript.Shell.
            dynamic sc = ((dynamic)shell!).CreateShortcut(lnkPath);
            string? target = sc.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch { return null; }
        finally { if (shell is not null) { try { Marshal.ReleaseComObject(shell); } catch { } } }
    }

    // ---------- XDG autostart and systemd user units ----------

    /// <summary>
    /// User autostart files first, then the system ones, then the systemd user units enabled in
    /// default.target.wants. A user file overrides the system file of the same name (the first
    /// system folder wins among those); the row keeps the system location then, so a Hidden copy
    /// reads as that system entry switched off. Each reader swallows its own errors.
    /// </summary>
    List<StartupEntry> ListXdg()
    {
        var list = new List<StartupEntry>();
        var user = DesktopFiles([Path.Combine(_configHome!, "autostart")]);
        var system = DesktopFiles(_xdgConfigDirs.Select(d => Path.Combine(d, "autostart")));
        foreach (var (file, path) in user.Where(u => !system.ContainsKey(u.Key)))
            AddAutostart(path, StartupLocation.XdgAutostart, list);
        foreach (var (file, path) in system)
            AddAutostart(user.GetValueOrDefault(file) ?? path, StartupLocation.XdgAutostartSystem, list);
        ReadSystemdUnits(list);
        return list;
    }

    /// <summary>File name → path of the .desktop files in the folders, the first folder winning.</summary>
    static Dictionary<string, string> DesktopFiles(IEnumerable<string> dirs)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir, "*.desktop").Order(StringComparer.Ordinal))
                    files.TryAdd(Path.GetFileName(f), f);
            }
            catch { }
        }
        return files;
    }

    void AddAutostart(string path, StartupLocation loc, List<StartupEntry> into)
    {
        var d = ReadDesktopEntry(path);
        // Another desktop's entry, or one whose program is no longer installed, never starts here
        // and is not listed at all.
        if (!ShownHere(d)) return;
        if (d.TryGetValue("TryExec", out var tryExec) && !Proc.OnPath(tryExec)) return;
        var name = d.GetValueOrDefault("Name") is { Length: > 0 } n ? n : Path.GetFileNameWithoutExtension(path);
        var cmd = d.TryGetValue("Exec", out var exec) ? FieldCodes.Replace(exec, m => m.Value == "%%" ? "%" : "").Trim() : null;
        into.Add(new StartupEntry
        {
            Name = name,
            Location = loc,
            Command = cmd,
            ShortcutPath = path,
            // A start phase means the entry is a piece of the desktop session itself.
            Sensitive = IsSensitive(name) || IsSensitive(cmd ?? "") || d.ContainsKey("X-GNOME-Autostart-Phase"),
            // GLib reads "1" as true as well.
            Disabled = d.GetValueOrDefault("Hidden") is "true" or "1",
        });
    }

    /// <summary>
    /// The Exec field codes (%f, %U, …) that a launcher fills in; at login they stay empty. "%%" is
    /// matched as one token, a literal %.
    /// </summary>
    static readonly Regex FieldCodes = new(@"%%|\s*%[fFuUdDnNickvm]", RegexOptions.CultureInvariant);

    /// <summary>OnlyShowIn / NotShowIn against the desktop names of this session.</summary>
    bool ShownHere(Dictionary<string, string> d)
    {
        var mine = _desktop.Split(':', StringSplitOptions.RemoveEmptyEntries);
        bool Listed(string key) => d.TryGetValue(key, out var v)
            && v.Split(';', StringSplitOptions.RemoveEmptyEntries).Intersect(mine).Any();
        return (!d.ContainsKey("OnlyShowIn") || Listed("OnlyShowIn")) && !Listed("NotShowIn");
    }

    /// <summary>
    /// Units enabled in a default.target.wants folder. The system folders come first, so a unit
    /// the distribution enables counts as sensitive even when the user enabled it too. Name is the
    /// unit's Description, Command its ExecStart, ShortcutPath the unit file name.
    /// </summary>
    void ReadSystemdUnits(List<StartupEntry> into)
    {
        var userUnits = Path.Combine(_configHome!, "systemd", "user");
        // The unit file is searched for the way systemd does: the user's folder before the system ones.
        string[] unitDirs = [userUnits, .. _systemdDirs];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in _systemdDirs.Append(userUnits))
        {
            try
            {
                var wants = Path.Combine(dir, "default.target.wants");
                if (!Directory.Exists(wants)) continue;
                foreach (var link in Directory.EnumerateFiles(wants).Order(StringComparer.Ordinal))
                {
                    var unit = Path.GetFileName(link);
                    if (!seen.Add(unit)) continue;
                    // The wants entry is normally a link to the unit file; a plain one falls back
                    // to the unit folders.
                    var keys = unitDirs.Select(d => Path.Combine(d, unit)).Prepend(link)
                        .Select(f => ReadKeys(f, null)).FirstOrDefault(k => k.Count > 0) ?? [];
                    var name = keys.GetValueOrDefault("Description") is { Length: > 0 } n ? n : unit;
                    var cmd = keys.GetValueOrDefault("ExecStart");
                    into.Add(new StartupEntry
                    {
                        Name = name,
                        Location = StartupLocation.SystemdUser,
                        Command = cmd,
                        ShortcutPath = unit,
                        Sensitive = dir != userUnits || IsSensitive(name) || IsSensitive(cmd ?? ""),
                    });
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// An autostart entry gets Hidden=true in the user's autostart folder: in place when the user
    /// has that file, else in a new copy of the system file, so the system folder stays untouched.
    /// The record keeps the user file's original bytes (base64 in Payload), or no Payload when the
    /// copy was added. A systemd unit loses its link in the user's default.target.wants, which is
    /// moved into the quarantine; a unit only the system enables is left alone.
    /// </summary>
    /// <returns>false if nothing changed, e.g. the entry is already hidden.</returns>
    bool DisableXdg(StartupEntry entry, QuarantineStore store)
    {
        if (string.IsNullOrEmpty(entry.ShortcutPath)) return false;
        try
        {
            if (entry.Location == StartupLocation.SystemdUser)
            {
                var link = Path.Combine(_configHome!, "systemd", "user", "default.target.wants", entry.ShortcutPath);
                if (!File.Exists(link)) return false;
                var moved = store.MoveFileToQuarantine(link, QuarantineKind.SystemdUserUnit);
                moved.Label = $"Startup: {entry.Name}";
                store.Append(moved);
                return true;
            }
            var target = Path.Combine(_configHome!, "autostart", Path.GetFileName(entry.ShortcutPath));
            var original = File.Exists(target) ? File.ReadAllBytes(target) : null;
            var text = File.ReadAllText(original is null ? entry.ShortcutPath : target);
            var hidden = SetDesktopKey(text, "Hidden", "true");
            if (hidden == text) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, hidden);
            store.Append(new QuarantineEntry
            {
                Kind = QuarantineKind.AutostartDesktop,
                Label = $"Startup: {entry.Name}",
                OriginalPath = target,
                Payload = original is null ? null : Convert.ToBase64String(original),
            });
            return true;
        }
        catch { return false; }
    }

    /// <summary>The keys of the [Desktop Entry] group; an unreadable file gives none.</summary>
    public static Dictionary<string, string> ReadDesktopEntry(string path) => ReadKeys(path, "Desktop Entry");

    /// <summary>Key=value lines of one group, or of every group when null; the first value of a key wins.</summary>
    static Dictionary<string, string> ReadKeys(string path, string? group)
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            string? current = null;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) { current = line[1..^1]; continue; }
                if (line.Length == 0 || line[0] is '#' or ';' || (group is not null && current != group)) continue;
                var eq = line.IndexOf('=');
                if (eq > 0) keys.TryAdd(line[..eq].Trim(), line[(eq + 1)..].Trim());
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return keys;
    }

    /// <summary>
    /// Sets <paramref name="key"/> in the [Desktop Entry] group: an existing line is rewritten,
    /// never doubled; a new one goes right under the header, which is added when the text has
    /// none. Lines are joined with \n.
    /// </summary>
    public static string SetDesktopKey(string text, string key, string value)
    {
        var lines = text.Split('\n').ToList();
        var header = lines.FindIndex(l => l.Trim() == "[Desktop Entry]");
        if (header < 0) lines.Insert(header = 0, "[Desktop Entry]");
        for (var i = header + 1; i < lines.Count && !lines[i].TrimStart().StartsWith('['); i++)
        {
            var eq = lines[i].IndexOf('=');
            if (eq > 0 && lines[i][..eq].Trim() == key)
            {
                lines[i] = $"{key}={value}";
                return string.Join('\n', lines);
            }
        }
        lines.Insert(header + 1, $"{key}={value}");
        return string.Join('\n', lines);
    }
}
