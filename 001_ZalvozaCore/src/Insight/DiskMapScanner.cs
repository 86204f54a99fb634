using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Zalvoza.Core.Insight;

/// <summary>
/// Where the space went: walks one drive or folder once and sorts what it finds into the disk map's
/// buckets. READ-ONLY — files are opened only to compare duplicate candidates. Symlinks and
/// junctions are never followed, other volumes mounted inside are not entered, and an unreadable
/// folder is skipped, so the walk cannot loop and never stops on one locked folder.
/// Scan overwrites the per-scan fields, so one instance runs one scan at a time.
/// </summary>
public sealed class DiskMapScanner
{
    /// <summary>A folder a rule recognises: the last path segments, and optionally a file that must
    /// sit beside it.</summary>
    private sealed record Rule(string[] Tail, string? Marker, bool VerifyFirst, string NoteKey)
    {
        public readonly string Suffix = Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar, Tail);
    }

    private sealed record Candidate(string Path, long Bytes, DateTime LastWrite);

    /// <summary>Files of a subtree, less those in regenerable folders.</summary>
    private sealed class Nest
    {
        public long Count, Bytes;
        public readonly Dictionary<string, long> Exts = new(StringComparer.OrdinalIgnoreCase);
    }

    // Folders that the tools that made them recreate. VerifyFirst marks the ones where something
    // the user put there by hand may sit among the generated files.
    // Python's __pycache__ is left out on purpose: one per package makes thousands of tiny rows.
    private static readonly Rule[] Regenerables =
    {
        new(["node_modules"], null, false, "DiskMap_Regen_NodeModules"),
        new(["obj"], "*.csproj", false, "DiskMap_Regen_DotnetBuild"),
        new(["bin"], "*.csproj", true, "DiskMap_Regen_DotnetBuild"),
        new(["target"], "Cargo.toml", false, "DiskMap_Regen_CargoTarget"),
        new([".gradle", "caches"], null, false, "DiskMap_Regen_GradleCache"),
        new([".nuget", "packages"], null, false, "DiskMap_Regen_NuGetCache"),
        new([".venv"], null, true, "DiskMap_Regen_Venv"),
        new(["venv"], null, true, "DiskMap_Regen_Venv"),
        new([".cache"], null, true, "DiskMap_Regen_Cache"),
    };

    // Folders known to grow big; reported from HogFolderMinBytes, never as regenerable.
    private static readonly Rule[] HogFolders =
    {
        new(["Windows", "Installer"], null, false, "DiskMap_Hog_WinInstaller"),
        new(["Windows.old"], null, false, "DiskMap_Hog_WindowsOld"),
        new(["AppData", "Local", "Docker"], null, false, "DiskMap_Hog_Docker"),
        new(["var", "lib", "docker"], null, false, "DiskMap_Hog_Docker"),
        new(["steamapps"], null, false, "DiskMap_Hog_Steam"),
        new(["MobileSync", "Backup"], null, false, "DiskMap_Hog_PhoneBackup"),
        new(["var", "log", "journal"], null, false, "DiskMap_Hog_Journal"),
    };

    private static readonly HashSet<string> VirtualDisks = new(StringComparer.OrdinalIgnoreCase)
        { ".vhd", ".vhdx", ".vmdk", ".vdi", ".qcow2" };

    // Hidden and system files are part of where the space went, so nothing is skipped by attribute.
    private static readonly EnumerationOptions Listing = new() { IgnoreInaccessible = true, AttributesToSkip = 0 };

    private static readonly StringComparison PathCase =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    // The duplicate pre-check reads this much at each end of a candidate.
    private const int SampleBytes = 64 * 1024;

    private static bool _noAllocatedSize;

    private readonly DiskMapOptions _o;
    private readonly byte[] _statx = new byte[256];
    private DiskMapReport _report = null!;
    private HashSet<string> _mounts = null!;
    private PriorityQueue<FileUsage, long> _largest = null!;
    private Dictionary<long, List<Candidate>> _dupCandidates = null!;
    private IProgress<string>? _progress;
    private CancellationToken _cancel;
    private long _nextReport;
    private long _cluster;
    private DateTime _oldBefore;

    public DiskMapScanner(DiskMapOptions? options = null) => _o = options ?? new DiskMapOptions();

    /// <param name="cancel">Stops the scan between two folders or two files with an
    /// OperationCanceledException.</param>
    /// <param name="skipVerify">Once set, the duplicate groups not yet read whole are reported as
    /// checked by sample only.</param>
    /// <param name="dupProgress">(0, 0) when the sample check starts, then the bytes read whole out
    /// of the total.</param>
    public DiskMapReport Scan(string root, IProgress<string>? progress = null, CancellationToken cancel = default,
        CancellationToken skipVerify = default, IProgress<DupCheckProgress>? dupProgress = null)
    {
        if (!Directory.Exists(root)) return new DiskMapReport { Root = root, Error = "not-found" };
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); } catch { drives = []; }
        // The volume is the deepest mount holding the root: on Linux "/home" wins over "/".
        var drive = drives.Where(d => Under(full, d.Name)).MaxBy(d => d.Name.Length);
        bool ready = true;
        long total = 0, free = 0;
        try
        {
            ready = drive?.IsReady ?? true;
            if (drive is not null && ready) { total = drive.TotalSize; free = drive.AvailableFreeSpace; }
        }
        catch { /* a drive that cannot say its size still gets its folders mapped */ }

        _report = new DiskMapReport { Root = full, DriveReady = ready, DriveTotal = total, DriveFree = free };
        _mounts = new HashSet<string>(
            (_o.MountPoints ?? drives.Select(d => d.Name)).Select(Path.TrimEndingDirectorySeparator)
                .Where(m => Under(m, full) && !string.Equals(m, full, PathCase)),
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        _largest = new PriorityQueue<FileUsage, long>();
        _dupCandidates = new Dictionary<long, List<Candidate>>();
        _progress = progress;
        _cancel = cancel;
        _nextReport = 0;
        _oldBefore = DateTime.Now.AddDays(-_o.BigOldDays);
        _cluster = OperatingSystem.IsWindows() && GetDiskFreeSpaceW(Path.GetPathRoot(full) ?? full, out var spc, out var bps, out _, out _)
            ? (long)spc * bps : 0;

        var rootDir = new DirectoryInfo(full);
        var tree = Walk(rootDir, "", rootDir.Name, false, false, out _);
        _report.Tree = tree;
        _report.ScannedBytes = tree.Bytes;
        // Top folders are the root's own subfolders, the first split of where the bytes went.
        _report.TopFolders.AddRange(tree.Children.Where(c => c.Bytes >= _o.TopFolderMinBytes).Take(_o.TopFolders)
            .Select(c => new FolderUsage { Path = Path.Join(full, c.Name), Name = c.Name, Bytes = c.Bytes }));
        var largest = new List<FileUsage>();
        while (_largest.TryDequeue(out var f, out _)) largest.Add(f);
        largest.Reverse();
        _report.LargestFiles.AddRange(largest);
        if (_o.DetectDuplicates) FindDuplicates(skipVerify, dupProgress);
        return _report;
    }

    private FolderNode Walk(DirectoryInfo dir, string rel, string name, bool inRegen, bool inHog, out Nest nest)
    {
        Report(dir.FullName);
        _cancel.ThrowIfCancellationRequested();
        var node = new FolderNode { Path = rel, Name = name };
        nest = new Nest();
        List<FileSystemInfo> entries;
        try { entries = dir.EnumerateFileSystemInfos("*", Listing).ToList(); }
        catch { return node; }   // unreadable: mapped as empty

        var direct = new List<NodeFile>();
        var nestBelow = false;
        foreach (var e in entries)
        {
            // A symlink or junction is never followed, and a linked file is not counted: its bytes
            // are counted where they live, and a link back up the tree would loop.
            if ((e.Attributes & FileAttributes.ReparsePoint) != 0 && e.LinkTarget is not null) continue;
            if (e is DirectoryInfo d)
            {
                if (_mounts.Contains(d.FullName)) continue;
                var regen = inRegen ? null : Match(Regenerables, d);
                var hog = inHog ? null : Match(HogFolders, d);
                var child = Walk(d, rel.Length == 0 ? d.Name : Path.Combine(rel, d.Name), d.Name,
                    inRegen || regen is not null, inHog || hog is not null, out var sub);
                node.Children.Add(child);
                node.Bytes += child.Bytes;
                node.FileCount += child.FileCount;
                if (regen is not null)
                    AddFolder(SpaceBucket.Regenerable, d, child, regen);
                else
                {
                    // A regenerable folder is explained already, so its files make no nest.
                    nestBelow |= sub.Count >= _o.NestFileCountThreshold;
                    nest.Count += sub.Count;
                    nest.Bytes += sub.Bytes;
                    foreach (var (ext, n) in sub.Exts) nest.Exts[ext] = nest.Exts.GetValueOrDefault(ext) + n;
                }
                if (hog is not null && child.Bytes >= _o.HogFolderMinBytes)
                    AddFolder(SpaceBucket.KnownHog, d, child, hog);
            }
            else if (e is FileInfo f)
            {
                var size = CountFile(f, inHog);
                direct.Add(new NodeFile(f.Name, size));
                node.Bytes += size;
                node.FileCount++;
                nest.Count++;
                nest.Bytes += size;
                var ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
                nest.Exts[ext] = nest.Exts.GetValueOrDefault(ext) + 1;
            }
        }

        // Biggest first; equal sizes by name, so two scans of one tree list it the same way.
        node.Children.Sort((a, b) => b.Bytes != a.Bytes ? b.Bytes.CompareTo(a.Bytes) : string.CompareOrdinal(a.Name, b.Name));
        direct.Sort((a, b) => b.Bytes != a.Bytes ? b.Bytes.CompareTo(a.Bytes) : string.CompareOrdinal(a.Name, b.Name));
        node.TopFiles.AddRange(direct.Take(_o.BrowseTopFilesPerFolder));
        node.OtherFilesCount = Math.Max(0, direct.Count - _o.BrowseTopFilesPerFolder);
        node.OtherFilesBytes = direct.Skip(_o.BrowseTopFilesPerFolder).Sum(x => x.Bytes);

        // The nest is the deepest folder with enough files: none of its subfolders has as many on
        // its own. So nests never overlap, and a drive root is not a nest because of one below it.
        if (!inRegen && !nestBelow && nest.Count >= _o.NestFileCountThreshold)
        {
            var finding = new SpaceFinding
            {
                Bucket = SpaceBucket.FileNest, Path = dir.FullName, Bytes = nest.Bytes, IsFolder = true,
                LastWrite = dir.LastWriteTime, FileCount = nest.Count, NoteKey = "DiskMap_NestNote",
            };
            finding.ExtBreakdown.AddRange(nest.Exts.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)
                .Take(_o.NestTopExtensions).Select(x => new ExtShare(x.Key, x.Value)));
            _report.Findings.Add(finding);
        }
        return node;
    }

    /// <summary>Counts one file into the largest files, big old files, duplicate candidates and
    /// file hogs; returns its size as the map counts it.</summary>
    private long CountFile(FileInfo f, bool inHog)
    {
        var logical = f.Length;
        var size = _o.OnDiskSize ? Allocated(f.FullName, logical) : logical;
        var lastWrite = f.LastWriteTime;
        var category = FileTypes.Of(f.Name);

        if (_o.LargestFiles > 0 && (_largest.Count < _o.LargestFiles || (_largest.TryPeek(out _, out var min) && size > min)))
        {
            var usage = new FileUsage { Path = f.FullName, Bytes = size, LastWrite = lastWrite, Category = category };
            if (_largest.Count < _o.LargestFiles) _largest.Enqueue(usage, size);
            else _largest.EnqueueDequeue(usage, size);
        }
        if (size >= _o.BigFileThreshold && lastWrite < _oldBefore)
            _report.Findings.Add(new SpaceFinding { Bucket = SpaceBucket.BigOld, Path = f.FullName, Bytes = size, LastWrite = lastWrite });
        // Candidates are grouped by their logical length: only files of one length can hold the
        // same bytes.
        if (_o.DetectDuplicates && logical >= _o.DupCandidateThreshold)
        {
            if (!_dupCandidates.TryGetValue(logical, out var same)) _dupCandidates[logical] = same = new List<Candidate>();
            same.Add(new Candidate(f.FullName, size, lastWrite));
        }
        // Inside a known hog folder the folder is the finding, not each file in it.
        var note = inHog ? null
            : VirtualDisks.Contains(f.Extension) && size >= _o.HogVhdMinBytes ? "DiskMap_Hog_VirtualDisk"
            : category == FileCategory.Installer && size >= _o.HogInstallerMinBytes ? "DiskMap_Hog_Installer"
            : null;
        if (note is not null)
            _report.Findings.Add(new SpaceFinding { Bucket = SpaceBucket.KnownHog, Path = f.FullName, Bytes = size, LastWrite = lastWrite, NoteKey = note });
        return size;
    }

    private void AddFolder(SpaceBucket bucket, DirectoryInfo d, FolderNode node, Rule rule) =>
        _report.Findings.Add(new SpaceFinding
        {
            Bucket = bucket, Path = d.FullName, Bytes = node.Bytes, IsFolder = true, LastWrite = d.LastWriteTime,
            FileCount = node.FileCount, NoteKey = rule.NoteKey, VerifyFirst = rule.VerifyFirst,
        });

    private static Rule? Match(Rule[] rules, DirectoryInfo d)
    {
        foreach (var r in rules)
        {
            if (!d.Name.Equals(r.Tail[^1], StringComparison.OrdinalIgnoreCase)) continue;
            if (!d.FullName.EndsWith(r.Suffix, StringComparison.OrdinalIgnoreCase)) continue;
            if (r.Marker is null) return r;
            try { if (d.Parent is { } p && p.EnumerateFiles(r.Marker).Any()) return r; }
            catch { /* an unreadable parent proves nothing */ }
        }
        return null;
    }

    /// <summary>
    /// Candidates of one length are first split by a hash of both ends, then every survivor is read
    /// whole. A group whose whole read failed for any copy is reported as only sample-checked.
    /// </summary>
    private void FindDuplicates(CancellationToken skipVerify, IProgress<DupCheckProgress>? dupProgress)
    {
        dupProgress?.Report(default);
        // The sample check runs first over all lengths, so the whole reads have a known total.
        var groups = new List<(long Length, List<Candidate> Copies)>();
        foreach (var (length, same) in _dupCandidates.Where(l => l.Value.Count > 1))
            foreach (var sample in same.Select(c => { _cancel.ThrowIfCancellationRequested(); return (c, h: Hash(c.Path, true)); })
                         .Where(x => x.h is not null).GroupBy(x => x.h!))
            {
                var copies = sample.Select(x => x.c).ToList();
                if (copies.Count >= 2) groups.Add((length, copies));
            }
        long total = groups.Sum(g => g.Length * g.Copies.Count), done = 0;
        foreach (var (length, copies) in groups)
        {
            if (skipVerify.IsCancellationRequested) { Duplicate(copies, true); continue; }
            dupProgress?.Report(new DupCheckProgress(done, total));
            var whole = copies.Select(c =>
            {
                _cancel.ThrowIfCancellationRequested();
                _progress?.Report(c.Path);
                var h = skipVerify.IsCancellationRequested ? null : Hash(c.Path, false);
                done += length;
                return (c, h);
            }).ToList();
            if (whole.Any(x => x.h is null)) Duplicate(copies, true);
            else foreach (var g in whole.GroupBy(x => x.h!).Where(g => g.Count() > 1)) Duplicate(g.Select(x => x.c).ToList(), false);
        }
        dupProgress?.Report(new DupCheckProgress(done, total));
    }

    /// <summary>One group; Bytes is what deleting all copies but one would free.</summary>
    private void Duplicate(List<Candidate> group, bool unverified)
    {
        group.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        var finding = new SpaceFinding
        {
            Bucket = SpaceBucket.Duplicate, Path = group[0].Path, Bytes = group[0].Bytes * (group.Count - 1),
            LastWrite = group[0].LastWrite, Unverified = unverified,
        };
        finding.Copies.AddRange(group.Select(c => c.Path));
        _report.Findings.Add(finding);
    }

    /// <summary>SHA-256 of the whole file, or of its first and last <see cref="SampleBytes"/>; null
    /// when it cannot be read.</summary>
    private static string? Hash(string path, bool sample)
    {
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
            if (!sample) return Convert.ToHexString(SHA256.HashData(s));
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[SampleBytes];
            sha.AppendData(buf, 0, s.ReadAtLeast(buf, SampleBytes, false));
            if (s.Length > SampleBytes)
            {
                s.Seek(Math.Max(SampleBytes, s.Length - SampleBytes), SeekOrigin.Begin);
                sha.AppendData(buf, 0, s.ReadAtLeast(buf, SampleBytes, false));
            }
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch { return null; }
    }

    /// <summary>The bytes the file takes on the volume: blocks on Linux, the stored size rounded
    /// to whole clusters on Windows. Falls back to the length where the system cannot tell.</summary>
    private long Allocated(string path, long length)
    {
        if (_noAllocatedSize) return length;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var low = GetCompressedFileSizeW(path, out var high);
                if (low == uint.MaxValue && Marshal.GetLastPInvokeError() != 0) return length;
                var stored = ((long)high << 32) | low;
                return _cluster > 0 ? (stored + _cluster - 1) / _cluster * _cluster : stored;
            }
            // statx has one layout on every architecture: stx_mask at 0, stx_blocks (512-byte
            // units) at 48.
            if (statx(AtFdCwd, path, AtSymlinkNoFollow, StatxBlocks, _statx) == 0
                && (BitConverter.ToUInt32(_statx, 0) & StatxBlocks) != 0)
                return (long)BitConverter.ToUInt64(_statx, 48) * 512;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { _noAllocatedSize = true; }
        return length;
    }

    /// <summary>At most one folder name every 100 ms: a drive has far more folders than a screen
    /// can show.</summary>
    private void Report(string path)
    {
        if (_progress is null || Environment.TickCount64 < _nextReport) return;
        _nextReport = Environment.TickCount64 + 100;
        _progress.Report(path);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="dir"/> or lies inside it.</summary>
    private static bool Under(string path, string dir)
    {
        var d = Path.TrimEndingDirectorySeparator(dir);
        if (d.Length > 0 && Path.EndsInDirectorySeparator(d)) return path.StartsWith(d, PathCase);   // "/" or "C:\"
        return path.Equals(d, PathCase) || path.StartsWith(d + Path.DirectorySeparatorChar, PathCase);
    }

    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    private const uint StatxBlocks = 0x400;

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int dirfd, string pathname, int flags, uint mask, [Out] byte[] statxbuf);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceW(string lpRootPathName, out uint sectorsPerCluster, out uint bytesPerSector,
        out uint numberOfFreeClusters, out uint totalNumberOfClusters);
}
