using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SysFile = System.IO.File;

namespace Zalvoza.Core.Cleaning;

/// <summary>One item in the Recycle Bin.</summary>
/// <param name="Shown">The original location, decoded from the metadata where possible.</param>
/// <param name="Payload">The actual payload on disk (<c>$R</c> / <c>files</c> entry).</param>
/// <param name="Info">The metadata record (<c>$I</c> / <c>.trashinfo</c>), or null.</param>
public sealed record BinItem(string Shown, long Bytes, string Payload, string? Info);

/// <summary>
/// The user's Recycle Bin, read and (item-by-item) emptied directly.
///
/// <para>
/// <b>Format.</b> On Windows, an item is two siblings in the drive's
/// <c>$Recycle.Bin\&lt;SID&gt;\</c>: <c>$R<i>ABC.exe</i></c> is the payload, <c>$I<i>ABC.exe</i></c> is
/// metadata — version int64 (1 = Vista/7, 2 = Win10+), original size, deletion FILETIME, and for v2 a
/// UTF-16 path length plus the full original path. In a trash directory, <c>files</c> holds the
/// payloads and <c>info/*.trashinfo</c> holds <c>[Trash Info] Path=</c>.
/// </para>
///
/// <para>
/// <b>Per-drive SID folders.</b> Walking every drive's <c>$Recycle.Bin</c> and keeping exactly our own
/// SID's folder finds the bin on every volume.
/// </para>
///
/// <para>
/// <b>Emptying item by item, never <c>SHEmptyRecycleBin</c>.</b> That call deletes the whole bin,
/// including rows the user left unchecked. Deleting one item at a time removes exactly what was chosen.
/// </para>
///
/// <para>
/// <b>After an empty.</b> Explorer is told the bin changed, and when nothing is left in it the HKCU
/// icon key is polled briefly: <c>Empty</c> holds Explorer's bin-empty icon path, and the bin shows
/// empty when that value is absent or the default value equals it.
/// </para>
/// </summary>
public static class RecycleBin
{
    private const string IconKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\DefaultIcon";

    /// <summary>Asks Explorer to repaint the bin icon.</summary>
    [DllImport("shell32.dll")]
    private static extern void SHUpdateRecycleBinIcon();

    // ---------- Roots ----------

    /// <summary>The directories that hold items: the running user's own SID under each drive's
    /// <c>$Recycle.Bin</c>, or the shared folder on FAT volumes; elsewhere the user's trash.</summary>
    /// <param name="overrides">Test roots — matching item tests run against a temp dir on any OS.</param>
    public static IEnumerable<string> Roots(IReadOnlyList<string>? overrides)
    {
        // An empty override list counts as none, so it falls back to the real bins rather than
        // listing nothing.
        if (overrides is { Count: > 0 }) return overrides;
        return DefaultRoots();
    }

    private static IEnumerable<string> DefaultRoots()
    {
        // Off Windows the bin is the XDG trash, $XDG_DATA_HOME/Trash or ~/.local/share/Trash: that is
        // the folder .NET gives for LocalApplicationData there.
        if (!OperatingSystem.IsWindows())
            return [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Trash")];

        // The running user's SID. A machine with no resolvable user has no session bin to find.
        string? sid;
        // GetCurrent is Windows-only and throws elsewhere.
        try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
        catch { sid = null; }
        if (string.IsNullOrEmpty(sid)) return [];

        var roots = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Network, optical and RAM drives are skipped, as are drives that are not ready,
                // so an empty card reader cannot stall or throw.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var shared = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                var own = Path.Combine(shared, sid);
                // NTFS: one bin per user, named by SID. FAT/exFAT: one per volume, shared across every
                // user, so the whole folder is treated as the session's own.
                if (Directory.Exists(own)) roots.Add(own);
                else if (IsFat(drive.DriveFormat) && Directory.Exists(shared)) roots.Add(shared);
            }
            catch { /* one unreadable drive must not stop the others */ }
        }
        return roots;
    }

    /// <summary>
    /// Tell Explorer the bin changed — only on the real bin, never when roots were overridden.
    /// A test or preview pass that empties a seeded directory must not repaint the user's actual
    /// shell bin as empty while it still holds their files.
    /// </summary>
    public static void Refresh(IReadOnlyList<string>? overrides)
    {
        // Overridden roots are test or preview directories; touching the shell there would repaint
        // the user's real bin.
        if (overrides is { Count: > 0 }) return;
        AfterEmpty();
    }

    // ---------- After an empty ----------

    /// <summary>
    /// Tell Explorer the bin changed; when nothing is left in it, give the icon up to three seconds
    /// to show empty.
    /// </summary>
    /// <remarks>
    /// Only ever called on the real bin — <see cref="Refresh"/> already returns early under
    /// overridden roots.
    /// </remarks>
    private static void AfterEmpty()
    {
        try
        {
            SHUpdateRecycleBinIcon();
            // Items() here reads the real roots, so a bin that still holds anything needs no wait
            // for the empty icon.
            if (Items().Count > 0) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The loop polls at most 30 times at 100 ms and stops early once the icon reads empty;
            // it returns silently if the icon never does.
            while (sw.ElapsedMilliseconds < 3000 && !IconShowsEmpty())
                Thread.Sleep(100);
        }
        catch { /* a repaint that fails leaves the bin as it is */ }
    }

    // ---------- Read ----------

    /// <summary>Every bin item, across all roots.</summary>
    public static List<BinItem> Items(IReadOnlyList<string>? roots = null)
    {
        var items = new List<BinItem>();
        foreach (var root in Roots(roots))
        {
            try
            {
                // A root that is a reparse point is skipped, so listing or deleting never follows
                // a redirected bin into another folder.
                if (!Directory.Exists(root) || IsLink(new DirectoryInfo(root))) continue;
                // On other systems the root is read as a trash directory with files and info
                // subfolders.
                if (OperatingSystem.IsWindows()) AddWindowsItems(root, items);
                else AddTrashSpecItems(root, items);
            }
            catch { /* one unreadable bin must not hide another */ }
        }
        return items;
    }

    private static void AddWindowsItems(string root, List<BinItem> list)
    {
        // Index metadata by the name after the prefix so each $R pairs in O(1).
        var metaByExt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var meta in Directory.EnumerateFiles(root, "$I*"))
            metaByExt[Path.GetFileName(meta)[2..]] = meta;

        // Payloads are listed as both files and folders, because a deleted folder is stored whole
        // as a $R directory.
        foreach (var payload in Directory.EnumerateFileSystemEntries(root, "$R*"))
        {
            metaByExt.TryGetValue(Path.GetFileName(payload)[2..], out var meta);
            var shown = meta is not null ? ParseWindowsInfo(ReadBytes(meta))?.Path : null;
            // With no readable metadata, the payload path itself is shown, so an item is never
            // dropped from the list.
            shown ??= payload;
            list.Add(new BinItem(shown, SizeOf(payload), payload, meta));
        }
    }

    /// <summary>
    /// Decode an <c>$I</c> metadata file: version int64 (1 or 2) at offset 0, original size int64 at 8,
    /// deletion FILETIME at 16; v1 carries the 520-byte fixed path at 24, v2 a UTF-16 character count at
    /// 24 and the path after it. Null when too short or malformed, so the caller falls back to the payload.
    /// </summary>
    public static (string Path, long Deleted)? ParseWindowsInfo(byte[] b)
    {
        // 24 bytes is the fixed header: version, size and FILETIME, 8 bytes each.
        if (b.Length < 24) return null;
        var version = BinaryPrimitives.ReadInt64LittleEndian(b);
        var deleted = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(16));
        int start, chars;
        if (version == 1) { start = 24; chars = 260; }                // UTF-16 MAX_PATH, NUL-padded
        else if (version == 2 && b.Length >= 28)
        { start = 28; chars = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24)); }
        else return null;
        if (chars <= 0) return null;

        // The byte count is capped at what the file holds, so a count that is too large or
        // truncated data decodes only what exists; & ~1 rounds an odd length down.
        var have = (int)Math.Min(chars * 2L, b.Length - start) & ~1;  // even bytes for Unicode
        if (have <= 0) return null;
        var text = Encoding.Unicode.GetString(b, start, have);
        var nul = text.IndexOf('\0');                                  // v1 pads to 260
        if (nul >= 0) text = text[..nul];
        return text.Length == 0 ? null : (text, deleted);
    }

    private static void AddTrashSpecItems(string root, List<BinItem> list)
    {
        var files = Path.Combine(root, "files");
        var info = Path.Combine(root, "info");
        if (!Directory.Exists(files)) return;
        // A files or info folder that is a link aborts this root, so nothing outside the trash is
        // listed or later deleted.
        if (IsLink(new DirectoryInfo(files)) || (Directory.Exists(info) && IsLink(new DirectoryInfo(info)))) return;

        foreach (var payload in Directory.EnumerateFileSystemEntries(files))
        {
            // The metadata name is the payload name plus ".trashinfo", for example files/a.txt
            // pairs with info/a.txt.trashinfo.
            var meta = Path.Combine(info, Path.GetFileName(payload) + ".trashinfo");
            var metaFile = SysFile.Exists(meta) ? meta : null;
            var shown = metaFile is null ? null : ParseTrashInfo(ReadText(metaFile), root);
            shown ??= payload;
            list.Add(new BinItem(shown, SizeOf(payload), payload, metaFile));
        }
    }

    /// <summary>
    /// Decode a <c>.trashinfo</c>: its <c>Path=</c> line, URL-unescaped. A path without the leading
    /// slash is relative to the parent of <paramref name="trashRoot"/>.
    /// </summary>
    public static string? ParseTrashInfo(string text, string? trashRoot = null)
    {
        foreach (var raw in text.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            // Only the first Path= line is used; any later one is ignored.
            if (!l.StartsWith("Path=", StringComparison.Ordinal)) continue;
            string path;
            // A malformed escape must fall back to the payload, never abort this item.
            try { path = Uri.UnescapeDataString(l[5..]); }
            catch { return null; }
            if (path.Length == 0) return null;
            if (!path.StartsWith('/') && trashRoot is not null)
            {
                // Remove the last path segment of the trash root and keep its parent.
                var parent = trashRoot.TrimEnd('/');
                var idx = parent.LastIndexOf('/');
                // With trashRoot "/home/u/.Trash-1000/", Path=docs/a.txt becomes
                // "/home/u/docs/a.txt".
                if (idx >= 0) path = parent[..idx] + "/" + path;
            }
            return path;
        }
        return null;
    }

    // ---------- Empty ----------

    /// <summary>Remove one item and its metadata. False when it could not be removed.</summary>
    public static bool Delete(BinItem item)
    {
        try
        {
            DeleteTree(item.Payload);
            // The payload goes first; if it cannot be removed, the metadata stays, so the item
            // still lists with its original path.
            if (item.Info is not null && SysFile.Exists(item.Info)) SysFile.Delete(item.Info);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void DeleteTree(string path)
    {
        var dir = new DirectoryInfo(path);
        // A link to a directory is not descended; it falls through and only the link itself is
        // removed.
        if (dir.Exists && !IsLink(dir))
        {
            foreach (var entry in dir.EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo d && !IsLink(d)) DeleteTree(d.FullName);
                else RemoveEntry(entry);
            }
            // A read-only directory makes Delete fail on Windows, so the flag is cleared after its
            // contents are gone.
            if (OperatingSystem.IsWindows() && (dir.Attributes & FileAttributes.ReadOnly) != 0)
                dir.Attributes &= ~FileAttributes.ReadOnly;
            // Non-recursive on purpose: the children were removed one by one above, so nothing is
            // followed through a link.
            dir.Delete(false);
            return;
        }
        // A file, or a link to one: the link itself is removed, never what it points at.
        RemoveEntry(new FileInfo(path));
    }

    private static void RemoveEntry(FileSystemInfo e)
    {
        if (OperatingSystem.IsWindows())
        {
            // Directory.Delete removes an EMPTY directory and a link (file or directory) without
            // following it.
            if ((e.Attributes & FileAttributes.Directory) != 0) { Directory.Delete(e.FullName); return; }
            // A read-only file is made writable first so it does not survive the empty;
            // links keep their attributes.
            if (!IsLink(e) && (e.Attributes & FileAttributes.ReadOnly) != 0)
                e.Attributes &= ~FileAttributes.ReadOnly;
        }
        SysFile.Delete(e.FullName);
    }

    private static bool IsLink(FileSystemInfo i)
    {
        try { return (i.Attributes & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }   // unreadable → never descend
    }

    private static long SizeOf(string path)
    {
        try
        {
            var dir = new DirectoryInfo(path);
            // A link counts as 0 bytes and is never followed, so a junction cannot inflate the
            // total or loop.
            if (IsLink(dir)) return 0;                                 // a link counts as 0 bytes
            if (!dir.Exists)
            {
                var f = new FileInfo(path);
                return f.Exists ? f.Length : 0;
            }
            long total = 0;
            // An explicit stack instead of recursion keeps deep trees from exhausting the call
            // stack.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(dir);
            while (pending.Count > 0)
            {
                var d = pending.Pop();
                try
                {
                    foreach (var e in d.EnumerateFileSystemInfos())
                    {
                        if (IsLink(e)) continue;                       // never follow links
                        if (e is DirectoryInfo sub) pending.Push(sub);
                        else if (e is FileInfo f2) total += f2.Length;
                    }
                }
                catch { /* one unreadable subtree must not sink the whole size */ }
            }
            return total;
        }
        catch { return 0; }
    }

    private static byte[] ReadBytes(string path)
    {
        // An unreadable file reads as empty, and ParseWindowsInfo then returns null for it.
        try { return SysFile.ReadAllBytes(path); }
        catch { return []; }
    }

    private static string ReadText(string path)
    {
        try { return SysFile.ReadAllText(path); }
        catch { return ""; }
    }

    private static bool IsFat(string format) =>
        format.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) ||
        format.Equals("exFAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether Explorer's <c>DefaultIcon</c> for the bin shows empty: there is no <c>Empty</c> value to
    /// compare with, or the default value equals it.
    /// </summary>
    private static bool IconShowsEmpty()
    {
        using var k = Registry.CurrentUser.OpenSubKey(IconKey);
        var emptyIcon = k?.GetValue("Empty") as string;                   // absent ⇒ shows empty
        return emptyIcon is null || string.Equals(k!.GetValue(null) as string, emptyIcon,
            StringComparison.OrdinalIgnoreCase);                          // equal ⇒ Explorer chose empty
    }
}
