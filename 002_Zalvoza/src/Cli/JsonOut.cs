/*
 * Wraps any command's data in one envelope with the schema number, app name, entry-assembly
 * version, command, timestamp, UI language and elevation flag, serialized as indented JSON. Write
 * prints the envelope and returns the given exit code, and Error sends an error object with exit
 * code 1.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoza.Cli;

/// <summary>
/// Jednotný strojově čitelný výstup: `zalvoza &lt;příkaz&gt; --json` a nástroje MCP vrací
/// stejnou obálku.
/// </summary>
internal static class JsonOut
{
    /// <summary>
    /// Verze této obálky, ne verze programu.
    /// </summary>
    public const int Schema = 1;

    /// <summary>
    /// CamelCase renames the data's properties and enum values, and null properties are left out
    /// rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static bool Requested(string[] args) =>
        args.Any(a => a.Equals("--json", StringComparison.OrdinalIgnoreCase));

    public static int Write(string command, object data, bool elevated = false, int exitCode = 0)
    {
        Console.WriteLine(Serialize(command, data, elevated));
        return exitCode;
    }

    /// <summary>
    /// The generated timestamp is taken on each call, so two serializations of the same data differ
    /// in that field.
    /// </summary>
    public static string Serialize(string command, object data, bool elevated = false) =>
        JsonSerializer.Serialize(new
        {
            schema = Schema,
            app = "zalvoza",
            version = AppVersion,
            command,
            generated = DateTimeOffset.Now.ToString("o"),
            language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            elevated,
            data,
        }, Opts);

    public static int Error(string command, string code, string message) =>
        Write(command, new { error = new { code, message } }, exitCode: 1);

    /// <summary>
    /// Falls back to "0.0.0" when there is no entry assembly or the assembly has no version.
    /// </summary>
    private static string AppVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}
