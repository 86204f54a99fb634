using System.Management;
using System.Runtime.Versioning;

namespace Zalvoza.Core.Health;

/// <summary>
/// Makes every volume a named, classified thing before anything measures or purges it. Windows files a
/// memory card and a network share under DriveType.Fixed, so that enum alone nominates them as purge
/// targets — one DISM on a share is a network round trip that can hang a live box, and emptying a
/// camera card's Recycle Bin is deleting the photos. Removable is labelled once, here, and every
/// caller that walks volumes asks here first. On Linux the mount point and the filesystem type
/// decide instead (<see cref="Classify"/>).
/// </summary>
public static class Drives
{
    // Partition→volume pairs live in the storage provider: the plain CIM model names a partition's disk
    // but not its letter, so matching "which letter is on disk N" against it found nothing and every
    // internal disk was labelled a virtual disk. NameSpace is passed explicitly — MSFT_Partition is not
    // in the default root\CIMV2 namespace and the one-arg constructor would scope the query there.
    // Fails to empty where the provider is absent (Windows Server): nothing gets relabelled Virtual then.
    const string StorageScope = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// Only letters that sit on a partition known to the storage provider; a Fixed letter outside
    /// this set is what All and KindOfRoot call Virtual.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static HashSet<char> LettersWithPhysicalDisk()
    {
        var set = new HashSet<char>();
        try
        {
            foreach (var row in Wmi.Query("SELECT DriveLetter FROM MSFT_Partition", StorageScope))
            {
                var d = Wmi.Get<ushort>(row, "DriveLetter");
                // DriveLetter 0 is a partition with no letter. Letters are uppercased to match the
                // DriveInfo side.
                if (d != 0) set.Add(char.ToUpperInvariant((char)d));
            }
        }
        catch { /* no provider → no virtual classification; the pre-existing behaviour, not a new failure */ }
        return set;
    }

    /// <summary>Every drive, classified once. Unreadable drives are skipped.</summary>
    public static IReadOnlyList<DriveClass> All()
    {
        var physical = OperatingSystem.IsWindows() ? LettersWithPhysicalDisk() : [];
        // An empty set means the provider gave nothing. No drive is then called Virtual, instead
        // of every one.
        var providerReadable = physical.Count > 0;
        // The system volume is the root of the Windows folder, such as "C:\", and "/" on Linux;
        // IsSystem compares against it.
        var root = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\"
            : "/";
        var list = new List<DriveClass>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                var letter = char.ToUpperInvariant(d.Name.Length > 0 ? d.Name[0] : ' ');
                // Order matters: Removable and every non-Fixed type are settled first, so only a
                // Fixed drive can become Virtual.
                var kind = !OperatingSystem.IsWindows() ? Classify(d.Name, d.DriveFormat)
                         : d.DriveType == DriveType.Removable ? Kind.Removable
                         : d.DriveType != DriveType.Fixed ? Kind.Other
                         : providerReadable && !physical.Contains(letter) ? Kind.Virtual
                         : Kind.Fixed;
                var isSystem = string.Equals(d.RootDirectory.FullName, root, StringComparison.OrdinalIgnoreCase);
                list.Add(new DriveClass(d, kind, isSystem));
            }
            catch { /* a drive we cannot even classify is not a target we can reason about — skip it */ }
        }
        return list;
    }

    /// <summary>The class of the volume a path lives on — the single place a target gets checked before it
    /// is measured or purged, so a path inside a mount inherits its class instead of slipping through by
    /// being on no DriveInfo root.</summary>
    public static Kind KindOfRoot(string root)
    {
        try
        {
            var letter = char.ToUpperInvariant(root.Length > 0 ? root[0] : ' ');
            // Only the first character counts, so "D:\Photos\a.jpg" is classified as D:.
            var d = new DriveInfo(letter + ":\\");
            // A per-target caller pays the one query here. Empty on Windows Server — no provider → Fixed.
            var physical = LettersWithPhysicalDisk();
            return d.DriveType == DriveType.Removable ? Kind.Removable
                 : d.DriveType != DriveType.Fixed ? Kind.Other
                 : physical.Count > 0 && !physical.Contains(letter) ? Kind.Virtual
                 : Kind.Fixed;
        }
        catch { return Kind.Other; }
    }

    /// <summary>
    /// Filesystems that hold a local disk's space. Anything else — proc, tmpfs, squashfs snap
    /// images, overlay, WSL's 9p bridge to Windows drives, network shares — is Other.
    /// </summary>
    static readonly HashSet<string> DiskFilesystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "ext2", "ext3", "ext4", "btrfs", "xfs", "zfs", "f2fs", "bcachefs", "jfs", "reiserfs",
        "vfat", "exfat", "ntfs", "ntfs3", "fuseblk", "hfsplus",
    };

    /// <summary>The class of one Linux mount, from its mount point and filesystem type.</summary>
    public static Kind Classify(string mountPoint, string fsType)
    {
        // A FUSE mount such as rclone shows a remote's space, not a disk's (fuseblk, the FUSE NTFS
        // and exFAT drivers, is a real disk and has no dot).
        if (fsType.StartsWith("fuse.", StringComparison.OrdinalIgnoreCase)) return Kind.Virtual;
        if (!DiskFilesystems.Contains(fsType)) return Kind.Other;
        // The boot and EFI partitions belong to the boot loader.
        if (mountPoint == "/boot" || mountPoint.StartsWith("/boot/")) return Kind.Other;
        // udisks mounts plugged-in media under /media/<user> or /run/media/<user>.
        if (mountPoint.StartsWith("/media/") || mountPoint.StartsWith("/run/media/")) return Kind.Removable;
        return Kind.Fixed;
    }

    public enum Kind { Fixed, Removable, Virtual, Other }
    public sealed record DriveClass(DriveInfo Info, Kind Kind, bool IsSystem);
}
