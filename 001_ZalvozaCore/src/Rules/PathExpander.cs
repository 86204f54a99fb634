namespace Zalvoza.Core;

/// <summary>
/// Turns a rule path into the files and folders that exist: <c>%ENV%</c> (Windows),
/// <c>{Users}</c> (every user home), <c>{Xdg:NAME}</c> (that XDG folder in every home) and
/// <c>*</c>/<c>?</c> in any segment.
/// </summary>
public static class PathExpander
{
    // What xdg-user-dirs writes when it has no translation.
    private static readonly Dictionary<string, string> XdgDefaults = new()
    {
        ["DESKTOP"] = "Desktop", ["DOWNLOAD"] = "Downloads", ["TEMPLATES"] = "Templates",
        ["PUBLICSHARE"] = "Public", ["DOCUMENTS"] = "Documents", ["MUSIC"] = "Music",
        ["PICTURES"] = "Pictures", ["VIDEOS"] = "Videos",
    };

    public static IEnumerable<string> Expand(string pattern)
    {
        if (OperatingSystem.IsWindows()) pattern = Environment.ExpandEnvironmentVariables(pattern);

        List<string> current;
        string rest;
        if (pattern.StartsWith("{Users}", StringComparison.Ordinal))
        {
            current = UserHomes();
            rest = pattern["{Users}".Length..];
        }
        else if (pattern.StartsWith("{Xdg:", StringComparison.Ordinal) && pattern.IndexOf('}') is var end and > 0)
        {
            var name = pattern[5..end];
            current = UserHomes().Select(h => XdgUserDir(h, name)).OfType<string>().ToList();
            rest = pattern[(end + 1)..];
        }
        else
        {
            var root = Path.GetPathRoot(pattern) ?? "";
            current = [root];
            rest = pattern[root.Length..];
        }

        foreach (var segment in rest.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            var next = new List<string>();
            foreach (var dir in current)
            {
                if (segment.IndexOfAny(['*', '?']) < 0)
                {
                    next.Add(Path.Combine(dir, segment));
                    continue;
                }
                // A folder that is missing or unreadable matches nothing.
                try { next.AddRange(Directory.EnumerateFileSystemEntries(dir, segment)); }
                catch { }
            }
            current = next;
        }
        return current.Where(p => File.Exists(p) || Directory.Exists(p));
    }

    /// <summary>
    /// An XDG user folder of <paramref name="home"/> from <c>.config/user-dirs.dirs</c>
    /// (<c>XDG_DOWNLOAD_DIR="$HOME/Stažené"</c>), else its English default; null when it is set to
    /// the bare home (switched off — a rule must never get the whole home) or the name is unknown.
    /// </summary>
    public static string? XdgUserDir(string home, string name)
    {
        var file = Path.Combine(home, ".config", "user-dirs.dirs");
        var key = "XDG_" + name + "_DIR=";
        if (File.Exists(file))
            foreach (var line in File.ReadLines(file))
            {
                if (!line.TrimStart().StartsWith(key, StringComparison.Ordinal)) continue;
                var dir = Path.TrimEndingDirectorySeparator(
                    line.TrimStart()[key.Length..].Trim().Trim('"').Replace("$HOME", home));
                return dir == Path.TrimEndingDirectorySeparator(home) ? null : dir;
            }
        return XdgDefaults.TryGetValue(name, out var folder) ? Path.Combine(home, folder) : null;
    }

    /// <summary>
    /// The own home plus every folder beside it in C:\Users on Windows, or in /home elsewhere.
    /// Homes the user cannot read expand to nothing further on.
    /// </summary>
    private static List<string> UserHomes()
    {
        var own = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var homes = new List<string> { own };
        var all = OperatingSystem.IsWindows() ? Path.GetDirectoryName(own) : "/home";
        try
        {
            // Junctions such as "Default User" point at a profile that is already listed.
            homes.AddRange(new DirectoryInfo(all!).EnumerateDirectories()
                .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0).Select(d => d.FullName));
        }
        catch { }
        return homes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
