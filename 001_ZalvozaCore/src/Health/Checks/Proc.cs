using System.Diagnostics;

namespace Zalvoza.Core.Health.Checks;

/// <summary>
/// Runs a system tool directly — no shell, so no argument is ever parsed as shell syntax — and
/// hands back what it printed. The checks read tools as data sources; one that is missing, fails
/// or hangs is a source that could not be read, never an exception.
/// </summary>
internal static class Proc
{
    /// <summary>Longest a tool may run; du over a large journal takes seconds, not minutes.</summary>
    private const int TimeoutMs = 60_000;

    /// <summary>Ok is true only for exit code 0; Out is standard output ("" when nothing ran).</summary>
    public sealed record Result(bool Ok, string Out);

    /// <summary>Whether <paramref name="exe"/> is found in a PATH folder (with ".exe" on
    /// Windows).</summary>
    public static bool OnPath(string exe)
    {
        var name = OperatingSystem.IsWindows() && !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe + ".exe" : exe;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try { if (File.Exists(Path.Combine(dir, name))) return true; }
            catch { /* a malformed PATH entry is skipped */ }
        }
        return false;
    }

    /// <summary>Runs <paramref name="file"/> with <paramref name="args"/> and waits for it; never
    /// throws.</summary>
    public static Result Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                // Error output is taken too, so a tool's complaint never lands on Zalvoza's console.
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return new Result(false, "");
            // Both pipes are drained while waiting, so a tool that fills one cannot stall.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(TimeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return new Result(false, "");
            }
            return new Result(p.ExitCode == 0, output.Result);
        }
        catch { return new Result(false, ""); }
    }
}
