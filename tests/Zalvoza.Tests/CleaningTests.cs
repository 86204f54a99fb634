/*
 * Builds a fake home under a temp folder with files for several cleanup rules. It checks that
 * Scanner measures them, that the guard blocks protected paths and that the admin rule is skipped,
 * then that Cleaner deletes, quarantines or empties the trash to match the scan. A second test
 * points HOME at a temp home and checks how PathExpander resolves XDG folder tokens and {Users}
 * patterns. HOME and XDG_DATA_HOME are process-wide, so Dispose puts them back before it removes
 * the folder.
 */
using Zalvoza.Core;
using Zalvoza.Core.Cleaning;

namespace Zalvoza.Tests;

/// <summary>Rules, the guard, the dry-run scan and the clean, on a home filled under a temp folder (Linux).</summary>
public sealed class CleaningTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalvoza-clean-").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Writes a zero-filled file of the given size under the root, creating its folders. When
    /// daysOld is positive it backdates the write time, so age rules can tell old files from new
    /// ones.
    /// </summary>
    private string Put(string rel, int size, int daysOld = 0)
    {
        var p = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[size]);
        if (daysOld > 0) File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysOld));
        return p;
    }

    [Fact]
    public void ScanMeasuresWhatCleanThenTakesAndTheGuardKeepsTheRest()
    {
        Put("u/.cache/thumbnails/large/a.png", 4000);
        Put("u/.cache/thumbnails/normal/b.png", 1000);
        var oldLog = Put("u/logs/old.log", 1500, daysOld: 10);
        Put("u/logs/new.log", 700);
        // Old enough, but not *.log, so the logs rule must leave it.
        Put("u/logs/keep.txt", 300, daysOld: 10);
        Put("u/admin/x.bin", 50);
        Put("u/.ssh/id_ed25519", 400);
        Put("u/Documents/notes.txt", 300);
        Put("u/.local/share/Trash/files/a.txt", 2500);
        // Put creates this file empty; it is then overwritten with a trash info record whose Path
        // is what the scan reports as the trashed file's name.
        File.WriteAllText(Put("u/.local/share/Trash/info/a.txt.trashinfo", 0), "[Trash Info]\nPath=/home/u/a.txt\n");
        // The bin rule has no paths, as shipped: RecycleBin finds the XDG trash itself.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "u/.local/share"));
        string U(string rel) => Path.Combine(_root, "u", rel);

        var rules = new RuleSet
        {
            Rules =
            {
                new CleanupRule { Id = "thumbs", Category = CleanupCategory.Cache, Paths = { U(".cache/thumbnails") } },
                new CleanupRule { Id = "logs", Category = CleanupCategory.Logs, Reversible = true, MinAgeDays = 7,
                    FileMask = "*.log", Paths = { U("logs") } },
                new CleanupRule { Id = "admin", RequiresAdmin = true, Paths = { U("admin") } },
                new CleanupRule { Id = "careless", Paths = { U("Documents"), U(".ssh/id_ed25519") } },
                new CleanupRule { Id = "linux-trash", Category = CleanupCategory.RecycleBin, EnabledByDefault = false },
            },
        };
        // The never-touch list of the loaded default rules is what blocks the careless rule's
        // Documents folder and SSH key.
        rules.NeverTouch.AddRange(RuleProvider.Load(null).NeverTouch);

        var scan = new Scanner(rules, isAdmin: false).Scan();
        var byId = scan.Results.ToDictionary(r => r.Rule.Id);
        // The admin rule is missing because the scan runs without admin; it shows up in
        // SkippedNeedsAdmin instead.
        Assert.Equal(["thumbs", "logs", "careless", "linux-trash"], scan.Results.Select(r => r.Rule.Id));
        Assert.Equal([(U(".cache/thumbnails/large/a.png"), 4000L), (U(".cache/thumbnails/normal/b.png"), 1000L)],
            byId["thumbs"].TopFiles.Select(f => (f.Path, f.Bytes)));
        // Only old.log passes both the *.log mask and the seven-day age: new.log is too young and
        // keep.txt has the wrong extension.
        Assert.Equal((1500L, 1), (byId["logs"].Bytes, byId["logs"].FileCount));
        Assert.Equal((0L, 2), (byId["careless"].Bytes, byId["careless"].BlockedBySafety.Count));
        Assert.Equal("/home/u/a.txt", Assert.Single(byId["linux-trash"].TopFiles).Path);
        Assert.Equal("admin", Assert.Single(scan.SkippedNeedsAdmin).Id);
        // 6500 = 5000 of thumbnails + 1500 of logs; the trash's 2500 bytes, from the rule with
        // EnabledByDefault false, stay out of the total.
        Assert.Equal(6500, scan.TotalBytes);

        var store = new QuarantineStore(Path.Combine(_root, "quarantine"));
        var ids = rules.Rules.Select(r => r.Id).ToHashSet();
        var report = new Cleaner(rules, false, store).Clean(ids);

        // Freed 7500 = 5000 thumbnails + 2500 trash; the reversible logs rule's 1500 bytes go to
        // the quarantine and are counted there, not as freed.
        Assert.Equal((7500L, 1500L), (report.BytesFreed, report.BytesQuarantined));
        Assert.Equal(oldLog, Assert.Single(store.List()).OriginalPath);
        // What survives is the guarded files, the admin-only file and the two logs files the rule
        // does not match; the thumbnails and the whole trash, info file included, are gone.
        Assert.Equal([".ssh/id_ed25519", "admin/x.bin", "Documents/notes.txt", "logs/keep.txt", "logs/new.log"],
            Directory.EnumerateFiles(U(""), "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(U(""), f)).Order(StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public void XdgFoldersAndPatternsExpandInEveryHome()
    {
        var home = Path.Combine(_root, "home-cs");
        // A user-dirs.dirs entry renames the download folder, so {Xdg:DOWNLOAD} must resolve
        // through $HOME to Stažené.
        File.WriteAllLines(Put("home-cs/.config/user-dirs.dirs", 0), ["XDG_DOWNLOAD_DIR=\"$HOME/Stažené\""]);

        var part = Put("home-cs/Stažené/film.part", 10);
        Put("home-cs/Stažené/film.mkv", 10);
        Put("home-cs/.cache/thumbnails/a.png", 10);
        Environment.SetEnvironmentVariable("HOME", home);
        Assert.Equal([part], PathExpander.Expand("{Xdg:DOWNLOAD}/*.part"));
        Assert.Contains(Path.Combine(home, ".cache/thumbnails"), PathExpander.Expand("{Users}/.cache/thumbnails"));
        // A pattern whose folder exists in no home expands to nothing.
        Assert.Empty(PathExpander.Expand("{Users}/.cache/nothing-here"));
    }
}
