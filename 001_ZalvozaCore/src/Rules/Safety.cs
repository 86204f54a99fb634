namespace Zalvoza.Core;

/// <summary>
/// The guard ("pojistka"): a path that contains any NeverTouch fragment is never touched, whatever
/// the rule says.
/// </summary>
public sealed class Safety
{
    private readonly string[] _fragments;

    public Safety(IEnumerable<string> neverTouch) => _fragments = neverTouch.Select(Norm).ToArray();

    /// <summary>
    /// False when the path holds a fragment. Both sides use <c>/</c> and lower case, so a fragment
    /// written as <c>\Documents\</c> also guards <c>/home/x/Documents/a</c>; the appended
    /// separator lets it guard the folder itself.
    /// </summary>
    public bool IsSafe(string path)
    {
        var p = Norm(path) + "/";
        return !_fragments.Any(f => p.Contains(f, StringComparison.Ordinal));
    }

    private static string Norm(string s) => s.Replace('\\', '/').ToLowerInvariant();
}
