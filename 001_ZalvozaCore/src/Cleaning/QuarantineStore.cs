using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Zalvoza.Core.Cleaning;

/// <summary>
/// Holds removed files for a week so a restore is possible — "Vrátit změny".
/// </summary>
/// <remarks>
/// <para>
/// Every entry records where it came from, in one manifest a human can read without us.
/// </para>
/// <para>
/// A manifest that cannot be read is treated as empty for the moment and replaced on the next
/// write, because losing the ability to restore one old file is recoverable and losing the
/// ability to restore <i>anything</i> is not.
/// </para>
/// </remarks>
public sealed class QuarantineStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Where restoring is still offered. A week — enough to notice the computer is slower.</summary>
    public static readonly TimeSpan UndoWindow = TimeSpan.FromDays(7);

    private readonly string _filesDir;
    private readonly string _manifestPath;

    public string Root { get; }

    public QuarantineStore(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Zalvoza", "Quarantine");
        _filesDir = Path.Combine(Root, "files");
        _manifestPath = Path.Combine(Root, "manifest.json");
        Directory.CreateDirectory(_filesDir);
    }

    public QuarantineManifest Load()
    {
        if (!File.Exists(_manifestPath)) return new QuarantineManifest();
        try
        {
            return JsonSerializer.Deserialize<QuarantineManifest>(File.ReadAllText(_manifestPath), JsonOpts)
                   ?? new QuarantineManifest();
        }
        catch { return new QuarantineManifest(); }
    }

    /// <summary>
    /// Save rewrites the whole manifest each time, so every mutating call must start from a fresh
    /// Load and change that copy, or it drops entries another call has added.
    /// </summary>
    private void Save(QuarantineManifest m) => File.WriteAllText(_manifestPath,
        JsonSerializer.Serialize(m, JsonOpts));

    /// <summary>Move a file into quarantine and return the entry for the manifest.</summary>
    public QuarantineEntry MoveFileToQuarantine(string path, QuarantineKind kind = QuarantineKind.File)
    {
        var fi = new FileInfo(path);
        // The size is read before the move, because afterwards the original path no longer exists;
        // a missing file records 0 bytes and the Move below then throws.
        var size = fi.Exists ? fi.Length : 0;
        // A "N" Guid is 32 hex digits with no dashes, so stored names never collide and keep only
        // the original extension, for example "3f2a…9c.log".
        var id = Guid.NewGuid().ToString("N");
        var stored = Path.Combine(_filesDir, id + Path.GetExtension(path));
        // The entry is returned, not appended; the caller appends it only once the removal is
        // confirmed, so a failed batch leaves no orphan rows in the manifest.
        File.Move(path, stored);
        return new QuarantineEntry
        {
            Id = id, Kind = kind,
            OriginalPath = Path.GetFullPath(path), StoredPath = stored,
            SizeBytes = size, Label = Path.GetFileName(path),
        };
    }

    /// <summary>Add confirmed entries.</summary>
    public void Append(IEnumerable<QuarantineEntry> entries)
    {
        // An array or list is used as is; any other sequence is materialized once so it is not
        // enumerated twice.
        var list = entries as IReadOnlyCollection<QuarantineEntry> ?? entries.ToList();
        // An empty batch skips the load and save, so the manifest file is not created or rewritten
        // for nothing.
        if (list.Count == 0) return;
        var m = Load();
        m.Entries.AddRange(list);
        Save(m);
    }

    /// <summary>Add a single confirmed entry.</summary>
    public void Append(QuarantineEntry entry) => Append([entry]);

    /// <summary>Put one entry back and drop it from the manifest.</summary>
    /// <remarks>
    /// If the original location is occupied now, say so rather than overwrite — something
    /// else has written there since, and clobbering it is not a restore, it is a second removal.
    /// </remarks>
    public RestoreOutcome Restore(string entryId)
    {
        var m = Load();
        var e = m.Entries.FirstOrDefault(x => x.Id == entryId);
        if (e is null) return new RestoreOutcome(false, RestoreFailure.NotFound);

        // Any kind not listed, File included, falls through to a file restore. A systemd unit's
        // link was moved into the store like a file, so it goes back the same way.
        var outcome = e.Kind switch
        {
            QuarantineKind.RegistryValue => RestoreRegistry(e),
            QuarantineKind.StartupApproved => RestoreStartupApproved(e),
            QuarantineKind.PackagedStartup => RestorePackagedStartup(e),
            QuarantineKind.AutostartDesktop => RestoreAutostart(e),
            _ => RestoreFile(e),
        };

        // A failed restore keeps its entry, so the user can retry once the cause, such as an
        // occupied target or denied access, is gone.
        if (outcome.Ok)
        {
            m.Entries.Remove(e);
            Save(m);
        }
        return outcome;
    }

    /// <summary>
    /// What Win32 actually said. Denial in particular must not read as a generic error: it is
    /// reported as access denied, whatever exception carried it.
    /// </summary>
    private static RestoreOutcome Klasifikuj(Exception ex) => ex switch
    {
        UnauthorizedAccessException or SecurityException => new(false, RestoreFailure.AccessDenied),
        IOException io when (io.HResult & 0xFFFF) == 5 => new(false, RestoreFailure.AccessDenied),
        _ => new(false, RestoreFailure.Other, ex.Message),
    };

    private static RestoreOutcome RestoreFile(QuarantineEntry e)
    {
        if (string.IsNullOrEmpty(e.StoredPath) || string.IsNullOrEmpty(e.OriginalPath))
            return new RestoreOutcome(false, RestoreFailure.Incomplete);
        if (!File.Exists(e.StoredPath)) return new RestoreOutcome(false, RestoreFailure.MissingInStore);
        // This check is repeated by overwrite: false below, which still throws if something
        // appears at the target between the check and the move.
        if (File.Exists(e.OriginalPath)) return new RestoreOutcome(false, RestoreFailure.TargetExists);

        try
        {
            var dir = Path.GetDirectoryName(e.OriginalPath);
            // The original folder may have been removed since; recreating it lets the file go back
            // to its exact path.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.Move(e.StoredPath, e.OriginalPath, overwrite: false);
            return RestoreOutcome.Success;
        }
        catch (Exception ex) { return Klasifikuj(ex); }
    }

    /// <summary>
    /// An autostart file Zalvoza rewrote gets its original bytes back; a copy Zalvoza added (no
    /// Payload) is removed, so the system file it hid is in effect again.
    /// </summary>
    private static RestoreOutcome RestoreAutostart(QuarantineEntry e)
    {
        if (string.IsNullOrEmpty(e.OriginalPath)) return new RestoreOutcome(false, RestoreFailure.Incomplete);
        try
        {
            if (e.Payload is null) File.Delete(e.OriginalPath);
            else File.WriteAllBytes(e.OriginalPath, Convert.FromBase64String(e.Payload));
            return RestoreOutcome.Success;
        }
        catch (FormatException) { return new RestoreOutcome(false, RestoreFailure.Incomplete); }
        catch (Exception ex) { return Klasifikuj(ex); }
    }

    /// <summary>
    /// Drop file entries older than a week; return how many went. Registry and startup entries
    /// carry their whole restore and do not expire here.
    /// </summary>
    public int PurgeOlderThan(TimeSpan? age = null)
    {
        var cutoff = DateTimeOffset.Now - (age ?? UndoWindow);
        var m = Load();
        // Only File entries expire; registry and startup entries hold their whole restore in the
        // manifest and stay until restored or emptied.
        var old = m.Entries.Where(e => e.Kind == QuarantineKind.File && e.QuarantinedAt < cutoff).ToList();
        foreach (var e in old) DeleteStored(e);
        // Removal is by reference to the same loaded objects, so entries with equal fields but a
        // different identity are not removed by mistake.
        m.Entries.RemoveAll(e => old.Contains(e));
        // The manifest is saved even when nothing expired, which also replaces an unreadable
        // manifest with a readable empty one.
        Save(m);
        return old.Count;
    }

    public int EmptyAll()
    {
        var m = Load();
        // Startup entries survive an empty; everything else, registry values included, is dropped,
        // and DeleteStored skips the entries with no stored file.
        var old = m.Entries.Where(e => !e.IsStartup).ToList();
        foreach (var e in old) DeleteStored(e);
        m.Entries.RemoveAll(e => !e.IsStartup);
        Save(m);
        return old.Count;
    }
    private static void DeleteStored(QuarantineEntry e)
    {
        // A delete that fails still drops the entry; the stranded file stays on disk but is no
        // longer listed.
        try { if (!string.IsNullOrEmpty(e.StoredPath) && File.Exists(e.StoredPath)) File.Delete(e.StoredPath); }
        catch { /* best effort; a stranded file costs only its own size */ }
    }

    public IReadOnlyList<QuarantineEntry> List() => Load().Entries;

    /// <summary>Bytes currently held — what the week of second thoughts is costing, for an honest sidebar figure.</summary>
    public long HeldBytes() => Load().Entries.Where(e => e.Kind != QuarantineKind.RegistryValue).Sum(e => e.SizeBytes);

    // Registry restore reads pre-change state from the entry itself, never from the machine at
    // restore time — otherwise an accepted-then-restored item would restore as whatever value was
    // standing then.

    private static RestoreOutcome RestoreRegistry(QuarantineEntry e)
    {
        try
        {
            using var hive = OpenHive(e.RegHive);
            if (hive is null || string.IsNullOrEmpty(e.RegSubKey) || string.IsNullOrEmpty(e.RegName))
                return new RestoreOutcome(false, RestoreFailure.Incomplete);

            using var key = hive.CreateSubKey(e.RegSubKey, writable: true);
            if (key is null) return new RestoreOutcome(false, RestoreFailure.AccessDenied);

            // An unknown or empty kind name is written as a string value rather than failing the
            // restore.
            var kind = Enum.TryParse<RegistryValueKind>(e.RegValueKind, out var k) ? k : RegistryValueKind.String;
            // A null value is written as an empty string, not deleted, unlike in
            // RestoreStartupApproved.
            key.SetValue(e.RegName, e.RegValueData ?? "", kind);
            return RestoreOutcome.Success;
        }
        catch (Exception ex) { return Klasifikuj(ex); }
    }

    /// <summary>
    /// Put the entry's <c>StartupApproved</c> value back as it was before the change — its bytes,
    /// or no value at all when there was none.
    /// </summary>
    private static RestoreOutcome RestoreStartupApproved(QuarantineEntry e)
    {
        try
        {
            using var hive = OpenHive(e.RegHive);
            if (hive is null || string.IsNullOrEmpty(e.RegSubKey) || string.IsNullOrEmpty(e.RegName))
                return new RestoreOutcome(false, RestoreFailure.Incomplete);

            using var key = hive.CreateSubKey(e.RegSubKey, writable: true);
            if (key is null) return new RestoreOutcome(false, RestoreFailure.AccessDenied);

            // A null value means there was no value before the change, so the restore deletes it;
            // a missing value is not an error.
            if (e.RegValueData is null) key.DeleteValue(e.RegName, throwOnMissingValue: false);
            else key.SetValue(e.RegName, Convert.FromBase64String(e.RegValueData), RegistryValueKind.Binary);
            return RestoreOutcome.Success;
        }
        catch (Exception ex) { return Klasifikuj(ex); }
    }

    /// <summary>
    /// Disabled entries of one packaged app are one state record there — restoring writes each task's
    /// <c>State</c> back, skipping any task whose branch has since been removed.
    /// </summary>
    private static RestoreOutcome RestorePackagedStartup(QuarantineEntry e)
    {
        try
        {
            using var hive = OpenHive(e.RegHive);
            if (hive is null || string.IsNullOrEmpty(e.RegSubKey) || string.IsNullOrEmpty(e.RegValueData))
                return new RestoreOutcome(false, RestoreFailure.Incomplete);

            // The JSON maps each task id to its State DWORD before the change, for example
            // {"TaskA": 2}.
            var before = JsonSerializer.Deserialize<Dictionary<string, int>>(e.RegValueData);
            if (before is null) return new RestoreOutcome(false, RestoreFailure.Incomplete);

            using var tasks = hive.OpenSubKey(e.RegSubKey);
            // A removed tasks key counts as restored: there is nothing left to re-enable, and
            // failing would keep the entry forever.
            if (tasks is null) return RestoreOutcome.Success;
            foreach (var (taskId, state) in before)
                using (var t = tasks.OpenSubKey(taskId, writable: true))
                    t?.SetValue("State", state, RegistryValueKind.DWord);
            return RestoreOutcome.Success;
        }
        catch (JsonException) { return new RestoreOutcome(false, RestoreFailure.Incomplete); }
        catch (Exception ex) { return Klasifikuj(ex); }
    }

    /// <summary>
    /// Only the two hives named in the manifest are accepted; any other name yields null and the
    /// restore reports Incomplete.
    /// </summary>
    private static RegistryKey? OpenHive(string hive) => hive switch
    {
        "HKCU" => Registry.CurrentUser,
        "HKLM" => Registry.LocalMachine,
        _ => null,
    };
}
