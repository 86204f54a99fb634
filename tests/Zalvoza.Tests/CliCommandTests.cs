/*
 * Runs the CLI's commands through Program.Main via CliRun inside a TempHome and checks exit codes,
 * printed text and the data object of --json output. Most tests first call TempHome.Rules, so only
 * the rules they add can reach files; the first test relies on the default rules instead. The
 * preview test calls Payloads directly and the MCP test calls McpCommand.Run, and each of these
 * feeds or captures the console itself.
 */
using System.Text.Json;
using Zalvoza.Cli;
using Zalvoza.Core.Cleaning;
using Zalvoza.Core.Resources;

namespace Zalvoza.Tests;

/// <summary>The commands a user types, run through `zalvoza`'s own start on a home of their own.</summary>
public sealed class CliCommandTests : IDisposable
{
    private readonly TempHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// Every --json answer is read through its top-level data property.
    /// </summary>
    private static JsonElement Data(string json) => JsonDocument.Parse(json).RootElement.GetProperty("data");

    [Fact]
    public void NoArgsReportsWhatCanBeCleanedAndDeletesNothing()
    {
        // No overlay is written, so the default linux-thumbnails rule finds this file in the temp
        // home.
        var thumb = _home.Put(".cache/thumbnails/large/a.png", 4000);

        var (code, output) = CliRun.Run();
        Assert.Equal(0, code);
        Assert.Contains(Strings.RuleName("linux-thumbnails", "?"), output);
        Assert.Contains(Strings.CliDryRunNote, output);
        // Running with no arguments only previews: the thumbnail must still exist afterwards.
        Assert.True(File.Exists(thumb));

        var data = Data(CliRun.Run("--json").Out);
        // With 4000 bytes waiting to be cleaned, the JSON reports ok as false.
        Assert.False(data.GetProperty("ok").GetBoolean());
        Assert.Equal(4000, data.GetProperty("totalBytes").GetInt64());
    }

    [Fact]
    public void CleanPreviewsThenCleansAndTheQuarantineUndoesIt()
    {
        string dir = Path.Combine(_home.Root, "junk");
        // The overlay empties the default rules, except the bin rule, and adds a plain cache rule
        // and a reversible logs rule over folders in this home.
        _home.Rules(
            $"{{\"Id\":\"t-cache\",\"Category\":\"Cache\",\"Paths\":[\"{dir}/cache\"]}}",
            $"{{\"Id\":\"t-logs\",\"Category\":\"Logs\",\"Reversible\":true,\"Paths\":[\"{dir}/logs\"]}}");
        var cache = _home.Put("junk/cache/c.bin", 3000);
        var log = _home.Put("junk/logs/l.log", 1000);
        var trashed = _home.Put(".local/share/Trash/files/t.bin", 500);

        // Without --yes, clean only previews and prints the hint to confirm.
        Assert.Contains(Strings.CliCleanConfirmHint, CliRun.Run("clean").Out);
        Assert.True(File.Exists(cache) && File.Exists(log));

        var (code, output) = CliRun.Run("clean", "--yes");
        Assert.Equal(0, code);
        // Only the reversible rule's 1000-byte log is quarantined; the 3000-byte cache file is
        // deleted outright.
        Assert.Contains(Strings.CliCleanQuarantined(Ui.Human(1000)), output);
        Assert.False(File.Exists(cache) || File.Exists(log));
        // The trash is left alone unless --recycle-bin is given.
        Assert.True(File.Exists(trashed));

        var held = Data(CliRun.Run("quarantine", "--json").Out).GetProperty("entries");
        // Restoring the first quarantine entry by its id from the JSON listing brings the log
        // back.
        Assert.Equal(0, CliRun.Run("quarantine", "--restore", held[0].GetProperty("id").GetString()!).Code);
        Assert.True(File.Exists(log));

        CliRun.Run("clean", "--yes", "--recycle-bin");
        Assert.False(File.Exists(trashed));
        // The second clean quarantined the restored log again, so emptying the quarantine reports
        // one entry.
        Assert.Contains(Strings.CliQuarEmptied(1), CliRun.Run("quarantine", "--empty").Out);
    }

    [Fact]
    public void PreviewCountsOnlyTheAdminRulesAsNeedingAdmin()
    {
        string dir = Path.Combine(_home.Root, "junk");
        _home.Rules(
            $"{{\"Id\":\"t-cache\",\"Category\":\"Cache\",\"Paths\":[\"{dir}/cache\"]}}",
            $"{{\"Id\":\"t-admin\",\"Category\":\"Logs\",\"RequiresAdmin\":true,\"Paths\":[\"{dir}/admin\"]}}");
        _home.Put("junk/cache/c.bin", 3000);
        _home.Put("junk/admin/a.bin", 200);

        // The preview is wrapped as {data: ...} so Data can read it like CLI JSON. With isAdmin
        // true, the admin rule's 200 bytes join the 3000 in the total and are also reported on
        // their own.
        var data = Data(JsonSerializer.Serialize(new { data = Payloads.CleanPreview(isAdmin: true) }));
        Assert.Equal(3200, data.GetProperty("totalBytes").GetInt64());
        Assert.Equal(200, data.GetProperty("requiresAdminBytes").GetInt64());
    }

    [Fact]
    public void HealthScoresTheChecksAndTagsWhatZalvozaCanTune()
    {
        // Eleven autostart entries are enough here for the startup-bloat finding to appear and be
        // tagged as tunable.
        for (var i = 0; i < 11; i++)
            File.WriteAllText(_home.Put($".config/autostart/app{i}.desktop", 0), $"[Desktop Entry]\nName=App {i}\nExec=app{i}\n");
        var (code, output) = CliRun.Run("health");
        Assert.Equal(0, code);
        Assert.Contains(Strings.CliHealthScoreLabel, output);
        Assert.Contains(Strings.StartupBloatTitle, output);
        Assert.Contains(Strings.CliHealthTagTune, output);
    }

    [Fact]
    public void StartupDisableHidesTheNamedEntryAndRefusesAnUnknownName()
    {
        var entry = _home.Put(".config/autostart/myapp.desktop", 0);
        File.WriteAllText(entry, "[Desktop Entry]\nName=My App\nExec=myapp\n");
        // An unknown name fails with exit code 1. The lowercase "my app" still matches "My App",
        // and disabling it writes Hidden=true into the entry.
        Assert.Equal(1, CliRun.Run("startup", "--disable", "No Such App").Code);
        var (code, output) = CliRun.Run("startup", "--disable", "my app");
        Assert.Equal(0, code);
        Assert.Contains(Strings.CliStartupDisabled("My App"), output);
        Assert.Equal("true", StartupManager.ReadDesktopEntry(entry)["Hidden"]);
    }

    [Fact]
    public void DiskMapOfAFolderShowsWhatRegeneratesAndAMissingOneFails()
    {
        _home.Put("proj/web/node_modules/lib/x.js", 5000);
        var (code, output) = CliRun.Run("diskmap", Path.Combine(_home.Root, "proj"));
        Assert.Equal(0, code);
        Assert.Contains(Path.Combine("web", "node_modules"), output);
        // A folder that does not exist makes diskmap exit with 1.
        Assert.Equal(1, CliRun.Run("diskmap", Path.Combine(_home.Root, "nope")).Code);
    }

    [Fact]
    public void CoverageListsOnlyBigFoldersThatNoRuleCovers()
    {
        string app = Path.Combine(_home.Root, ".local/share/app");
        _home.Rules($"{{\"Id\":\"t-covered\",\"Paths\":[\"{app}/cache\"]}}");
        _home.Put(".local/share/app/cache/c.bin", 5000);
        _home.Put(".local/share/app/data/d.bin", 5000);

        // The folder holding a covered one is opened, and only its uncovered part is listed.
        var paths = Data(CliRun.Run("coverage", "--min", "0", "--top", "10000", "--json").Out)
            .GetProperty("uncovered").EnumerateArray().Select(h => h.GetProperty("path").GetString()).ToList();
        // --min 0 and --top 10000 keep size and count limits from hiding anything, so only rule
        // coverage decides which folders are listed.
        Assert.Contains(Path.Combine(app, "data"), paths);
        Assert.DoesNotContain(app, paths);
        Assert.DoesNotContain(Path.Combine(app, "cache"), paths);
    }

    [Fact]
    public void McpAnswersAReadOnlySessionAndAParseErrorWithANullId()
    {
        // Straight to the command: the start sets the input encoding, which replaces Console.In.
        var oldIn = Console.In;
        var oldOut = Console.Out;
        var output = new StringWriter();
        // Five input lines give five replies in order: a parse error, initialize, the refused
        // cleanup call, the batch and the ping with a boolean id.
        Console.SetIn(new StringReader(string.Join("\n",
            "not json",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"cleanup_execute","arguments":{}}}""",
            // A batch and an id of the wrong type are answered, and the server goes on.
            "[1,2]",
            """{"jsonrpc":"2.0","id":true,"method":"ping"}""")));
        try
        {
            Console.SetOut(output);
            McpCommand.Run(["mcp"], isAdmin: false);
            // Output is put back before the replies are parsed; finally restores it again if Run
            // throws.
            Console.SetOut(oldOut);
            // Each reply is one JSON line, so splitting on newlines gives one document per reply.
            var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonDocument.Parse(l).RootElement).ToList();
            // The unparseable line gets JSON-RPC's parse error -32700 with a null id, since no id
            // could be read from it.
            Assert.Equal(JsonValueKind.Null, replies[0].GetProperty("id").ValueKind);
            Assert.Equal(-32700, replies[0].GetProperty("error").GetProperty("code").GetInt32());
            // In a read-only session, cleanup_execute is answered with a result flagged isError
            // rather than a protocol error.
            Assert.True(replies[2].GetProperty("result").GetProperty("isError").GetBoolean());
            // The batch is answered with a null id, and the boolean id is echoed back as it was
            // given.
            Assert.Equal(JsonValueKind.Null, replies[3].GetProperty("id").ValueKind);
            Assert.True(replies[4].GetProperty("id").GetBoolean());
        }
        finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
    }
}
