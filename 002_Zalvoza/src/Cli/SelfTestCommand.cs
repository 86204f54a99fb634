using System.IO.Compression;
using System.Text.Json;
using Zalvoza.Core;
using Zalvoza.Core.Brain;
using Zalvoza.Core.Catalog;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Donation;
using Zalvoza.Core.Health;
using Zalvoza.Core.Health.Checks;
using Zalvoza.Core.Insight;
using Zalvoza.Core.Quote;
using Zalvoza.Core.Update;
using static Zalvoza.Cli.Ui;

namespace Zalvoza.Cli;

internal static class SelfTestCommand
{
    private const string PkgTestRoot = @"Software\ZalvozaSelfTest";
    private const string PkgTestBase = @"Software\ZalvozaSelfTest\SystemAppData";

    private static string QrFingerprint(string text)
    {
        var m = QrEncoder.Encode(text);
        // Rows become 0/1 strings joined by ';', so the hash depends on both layout and module
        // values; the prefix adds the matrix size for a readable mismatch.
        var sb = string.Join(";", m.Select(row => string.Concat(row.Select(b => b ? '1' : '0'))));
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(sb));
        return $"{m.Length}:{Convert.ToHexString(hash).ToLowerInvariant()}";
    }

    private static bool XlsxValid(string path, int expectedSheets)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var zip = ZipFile.OpenRead(path);
            if (zip.GetEntry("[Content_Types].xml") is null) return false;
            if (zip.GetEntry("xl/workbook.xml") is null) return false;
            // Counts every xl/worksheets/sheet*.xml entry, so an extra or missing sheet fails the
            // check. A missing or unreadable file returns false instead of throwing.
            int sheets = zip.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"));
            return sheets == expectedSheets;
        }
        catch { return false; }
    }

    internal static HealthResult MakeResult(
        HealthSeverity sev, bool mimoSkore = false, bool neznamy = false, string id = "t")
    {
        if (neznamy)
            return HealthResult.Unknown(id, HealthArea.System, "t", "t");
        return new HealthResult
        {
            Id = id, Area = HealthArea.System, Severity = sev,
            Action = HealthAction.None, Title = "t", Finding = "t",
            ExcludeFromScore = mimoSkore
        };
    }

    internal static int ScoreOf(params HealthResult[] n)
    {
        var r = new HealthReport();
        foreach (var x in n) r.Results.Add(x);
        return r.Score;
    }

    internal static string BoardName(string bv, string bm, string sv, string sm)
        => new BoardInfo(bv, bm, sv, sm).Name;

    internal static byte[] MakeBlob(int seed)
    {
        var b = new byte[1 * 1024 * 1024];
        // i % 251 keeps the pattern from lining up with 256-byte boundaries; the byte cast wraps,
        // so seed 10 at i=250 gives 260, stored as 4. Different seeds give different 1 MiB blobs.
        for (int i = 0; i < b.Length; i++) b[i] = (byte)(seed + (i % 251));
        return b;
    }

    internal static int? ReadPkgState(string fam, string task)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\ZalvozaSelfTest\SystemAppData\" + fam + @"\" + task);
        // Only a DWord State comes back; a missing key, missing value or other kind gives null.
        return key?.GetValue("State") as int?;
    }

    internal static bool HasRecentDisableTime(string fam, string task)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\ZalvozaSelfTest\SystemAppData\" + fam + @"\" + task);
        // The value must be a QWord holding Unix seconds within 600 seconds of now, either
        // direction; a DWord or a stale time counts as absent.
        return key?.GetValue("LastDisabledTime") is long t
            && key.GetValueKind("LastDisabledTime") == Microsoft.Win32.RegistryValueKind.QWord
            && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) < 600;
    }

    private static bool XlsxSheetContains(string path, int sheetIndex, string needle)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry($"xl/worksheets/sheet{sheetIndex}.xml");
            if (entry is null) return false;
            using var reader = new StreamReader(entry.Open());
            string sheet = reader.ReadToEnd();
            // Raw XML text search, so a needle can also match markup or shared-string indexes.
            return sheet.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Calls the callback on the reporting thread at once, unlike Progress&lt;T&gt;, which posts to
    /// a captured context.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _onReport;
        public SyncProgress(Action<T> onReport) => _onReport = onReport;
        public void Report(T value) => _onReport(value);
    }
}
