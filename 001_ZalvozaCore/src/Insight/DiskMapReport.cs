/*
 * Holds the result of a disk usage scan: a folder tree with each folder's biggest direct files,
 * ranked lists of top folders and largest files, and space findings grouped by bucket, plus the
 * options that tune the scan. DiskMapReport gathers these parts and works out per-bucket totals
 * and ordered views by filtering Findings each time they are read. Byte totals have setters, so
 * they can be filled in after an object is created.
 */
using System.Text.Json;

namespace Zalvoza.Core.Insight;

/// <summary>
/// Pairs an extension with how many files have it; a folder finding's ExtBreakdown holds a list of
/// these.
/// </summary>
public sealed record ExtShare(string Ext, long Count);

public sealed record NodeFile(string Name, long Bytes);

public sealed class FolderNode
{
    public required string Path { get; init; }           // "" for the root
    public required string Name { get; init; }
    public long Bytes { get; set; }
    public long FileCount { get; set; }
    public long OtherFilesBytes { get; set; }            // files too small for TopFiles
    public int OtherFilesCount { get; set; }
    /// <summary>
    /// Get-only lists start empty and are never null, so callers add to them instead of replacing
    /// them.
    /// </summary>
    public List<FolderNode> Children { get; } = new();
    public List<NodeFile> TopFiles { get; } = new();     // this folder's DIRECT biggest files (not recursive)
}

public sealed class FolderUsage
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long Bytes { get; set; }
}

public sealed class FileUsage
{
    public required string Path { get; init; }
    public long Bytes { get; init; }
    public DateTime LastWrite { get; init; }
    public FileCategory Category { get; init; } = FileCategory.Other;
}

public sealed class SpaceFinding
{
    public required SpaceBucket Bucket { get; init; }
    public required string Path { get; init; }           // a file, or a folder (root of the thing)
    public long Bytes { get; set; }
    public bool IsFolder { get; init; }
    public DateTime LastWrite { get; init; }
    public string NoteKey { get; init; } = "";
    public bool VerifyFirst { get; init; }
    public bool Unverified { get; init; }
    /// <summary>
    /// Starts empty, so a finding with no peers has zero entries rather than null.
    /// </summary>
    public List<string> Copies { get; } = new();         // dup peers or alternate paths
    public long FileCount { get; init; }                 // folder regenerables: how many files inside
    /// <summary>Dominant file extensions INSIDE a folder finding - what kind of thing the bytes are.</summary>
    public List<ExtShare> ExtBreakdown { get; } = new();
}

public sealed class DiskMapOptions
{
    /// <summary>Folders where another volume is mounted; the scan does not enter them. Null takes
    /// the mounts the system lists.</summary>
    public IReadOnlyCollection<string>? MountPoints { get; init; }
    public int TopFolders { get; init; } = 12;
    public int LargestFiles { get; init; } = 15;
    /// <summary>
    /// 50L &lt;&lt; 20 is 50 × 1,048,576 = 52,428,800 bytes (50 MiB); the other shifted defaults
    /// read the same way, e.g. 256L &lt;&lt; 20 is 256 MiB.
    /// </summary>
    public long TopFolderMinBytes { get; init; } = 50L << 20;
    public long BigFileThreshold { get; init; } = 256L << 20;
    public int BigOldDays { get; init; } = 365;
    public long DupCandidateThreshold { get; init; } = 50L << 20;
    public bool DetectDuplicates { get; init; } = true;
    public int NestFileCountThreshold { get; init; } = 25_000;
    public int NestTopExtensions { get; init; } = 4;
    public int BrowseTopFilesPerFolder { get; init; } = 8;
    public long HogVhdMinBytes { get; init; } = 500L << 20;
    public long HogInstallerMinBytes { get; init; } = 50L << 20;
    public long HogFolderMinBytes { get; init; } = 100L << 20;
    public bool OnDiskSize { get; init; } = true;      // false = logical bytes
}

public sealed class DiskMapReport
{
    public required string Root { get; init; }
    public string? Error { get; init; }
    public bool DriveReady { get; init; } = true;
    public long DriveTotal { get; init; }
    public long DriveFree { get; init; }
    public long ScannedBytes { get; set; }
    /// <summary>
    /// Null until a tree is set, so readers must check it before use.
    /// </summary>
    public FolderNode? Tree { get; set; }
    public List<FolderUsage> TopFolders { get; } = new();
    public List<FileUsage> LargestFiles { get; } = new();
    public List<SpaceFinding> Findings { get; } = new();

    /// <summary>
    /// Gives 0 when no finding is in bucket b.
    /// </summary>
    public long BucketBytes(SpaceBucket b) => Findings.Where(f => f.Bucket == b).Sum(f => f.Bytes);
    /// <summary>
    /// Largest findings come first.
    /// </summary>
    public IEnumerable<SpaceFinding> ByBucket(SpaceBucket b) => Findings.Where(f => f.Bucket == b).OrderByDescending(f => f.Bytes);
    /// <summary>
    /// Sure and Verify split Regenerable findings on VerifyFirst, so together they list each
    /// regenerable finding exactly once.
    /// </summary>
    public IEnumerable<SpaceFinding> RegenerableSure => Findings.Where(f => f.Bucket == SpaceBucket.Regenerable && !f.VerifyFirst).OrderByDescending(f => f.Bytes);
    public IEnumerable<SpaceFinding> RegenerableVerify => Findings.Where(f => f.Bucket == SpaceBucket.Regenerable && f.VerifyFirst).OrderByDescending(f => f.Bytes);
    /// <summary>
    /// Re-runs the filter and sum on every read, so it always matches the current Findings.
    /// </summary>
    public long RegenerableSureBytes => RegenerableSure.Sum(f => f.Bytes);
    public long RegenerableVerifyBytes => RegenerableVerify.Sum(f => f.Bytes);
}
