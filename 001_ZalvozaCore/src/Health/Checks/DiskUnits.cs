using System.Management;
using System.Runtime.Versioning;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Maps physical disks to drive letters so the disk checks can name the real drive
/// ("disk 1 (D: · 931.0 GB)") instead of an obscure "disk 1"/"disk 0" only Windows understands. Shared by
/// the reliability and self-test checks, so the disk is identified the same way everywhere.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DiskUnits
{
    // Partition→volume pairs live in the storage provider, see Health.Drives — the plain CIM model has no
    // drive letter on MSFT_Partition, so asking it about one matches nothing and the letters silently vanish.
    const string StorageScope = @"root\Microsoft\Windows\Storage";

    /// <summary>" (C: · 931.0 GB)" style suffix for a disk number; empty when the disk is unknown.</summary>
    public static string Suffix(Dictionary<int, Info> map, int diskNumber) =>
        map.TryGetValue(diskNumber, out var u) ? Describe(u.Letters, u.SizeBytes) : "";

    /// <summary>Same suffix built from its parts — shared so the live reads and the test format identically.</summary>
    public static string Describe(IReadOnlyCollection<string> letters, long sizeBytes)
    {
        var l = string.Join(", ", letters);
        var size = sizeBytes > 0 ? Human(sizeBytes) : "";
        // Empty parts drop out: letters alone give " (D:)", both give " (C:, D: · 931.0 GB)".
        if (l.Length == 0 && size.Length == 0) return "";
        if (l.Length == 0) return $" ({size})";
        if (size.Length == 0) return $" ({l})";
        return $" ({l} · {size})";
    }

    public static string Human(long bytes)
    {
        string[] unit = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int u = 0;
        while (v >= 1024 && u < unit.Length - 1) { v /= 1024; u++; }
        return $"{v:0.0} {unit[u]}";
    }

    /// <summary>Disk number → drive letters + size. Best-effort: a missing entry just omits the label.</summary>
    public static Dictionary<int, Info> Load()
    {
        var map = new Dictionary<int, Info>();
        try
        {
            foreach (var row in Wmi.Query("SELECT Index, Size FROM Win32_DiskDrive", @"root\cimv2"))
                map[(int)Wmi.Get<uint>(row, "Index")] = new Info(new List<string>(), (long)Wmi.Get<ulong>(row, "Size"));
        }
        catch { /* no disk inventory → no letters, never a crash */ }
        // Separate try, so a failing storage provider keeps the sizes from the first query.
        try
        {
            foreach (var row in Wmi.Query("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", StorageScope))
            {
                var letter = Wmi.Get<ushort>(row, "DriveLetter");
                if (letter == 0) continue; // unnamed partition (recovery, EFI) has no drive letter
                var disk = (int)Wmi.Get<uint>(row, "DiskNumber");
                // A disk absent from the inventory still gets its letters, with size 0, so only
                // the letters are shown.
                if (!map.TryGetValue(disk, out var info)) map[disk] = info = new Info(new List<string>(), 0);
                info.Letters.Add(((char)letter) + ":");
            }
            // Sorted, so the suffix lists "C:, D:" in the same order every run.
            foreach (var info in map.Values) info.Letters.Sort(StringComparer.OrdinalIgnoreCase);
        }
        catch { /* letters simply stay out */ }
        return map;
    }

    public sealed record Info(List<string> Letters, long SizeBytes);
}
