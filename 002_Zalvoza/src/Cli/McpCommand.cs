/*
 * Runs a line-based JSON-RPC 2.0 server on standard input and output. Run reads one message per
 * line until input ends, Handle dispatches by method, and CallTool runs a tool through Payloads
 * and wraps its envelope as text content. Run must set the two static flags first, because Tools,
 * CallTool and Content read them for every message. Protocol errors go back as JSON-RPC error
 * objects, tool failures as normal results with isError set, and notifications get no reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zalvoza.Core.Cleaning;

namespace Zalvoza.Cli;

/// <summary>
/// `zalvoza mcp` – server Model Context Protocolu přes stdio (JSON-RPC 2.0,
/// jedna zpráva na řádek). Nástroje vrací tutéž obálku jako CLI --json
/// (Payloads).
///
/// Výchozí režim jen čte. `--allow-clean` přidá cleanup_execute,
/// quarantine_restore a startup_disable; pojistky v jádře běží dál pro
/// každou položku. Bez externího SDK – vlastní JSON-RPC 2.0.
/// </summary>
internal static class McpCommand
{
    private const string ServerName = "zalvoza-the-cleaner";
    /// <summary>
    /// Sent back from initialize when the client asks for a protocol version that is not in
    /// KnownProtocols.
    /// </summary>
    private const string DefaultProtocol = "2025-06-18";
    /// <summary>
    /// Passed to Payloads.QuarantineList as the item limit for quarantine_list.
    /// </summary>
    private const int McpItemCap = 50;   // maxItems karantény; souhrn zůstává celý

    /// <summary>Verze protokolu, které server zná.</summary>
    private static readonly string[] KnownProtocols = { "2024-11-05", "2025-03-26", "2025-06-18" };

    /// <summary>cleanup_execute, quarantine_restore a startup_disable jen s --allow-clean.</summary>
    private static bool _allowClean;
    /// <summary>
    /// Whether the process runs elevated; it is passed to the clean payloads and written as the
    /// elevated flag of every tool envelope.
    /// </summary>
    private static bool _isAdmin;

    // Shodý Windows/Linux tvar nabídky a hlášek bez tahání plné lokalizační sady
    // do MCP adaptéru (Strings se řeší v Core).
    private static string Os(string windows, string linux) => OperatingSystem.IsWindows() ? windows : linux;

    // Bez přejmenování vlastností: názvy v anonymních tvarech jsou přímo názvy z protokolu.
    private static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static int Run(string[] args, bool isAdmin)
    {
        // Both flags are set once here, before the loop, and stay fixed for the whole session.
        _allowClean = args.Any(a => a.Equals("--allow-clean", StringComparison.OrdinalIgnoreCase));
        _isAdmin = isAdmin;
        // The notice goes to standard error because standard output is reserved for JSON-RPC
        // lines.
        Console.Error.WriteLine("zalvoza mcp: pripraven (" + (_allowClean ? "cteni + uklid" : "jen cteni") + ")");

        string? line;
        // The loop ends, and the server exits with 0, when standard input is closed.
        while ((line = Console.In.ReadLine()) != null)
        {
            // BOM a mezery nulové šířky, které může poslat konzole, by parser
            // JSON odmítl – ořízni je před parsováním.
            line = line.Trim('\uFEFF', '\u200B', ' ', '\t');
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonNode? msg;
            try { msg = JsonNode.Parse(line); }
            catch (JsonException ex)
            {
                // Unparseable input has no readable id, so the error goes out with id null.
                Send(Error(null, -32700, "Parse error: " + ex.Message));
                continue;
            }
            // A line holding just the JSON literal null parses to no node and is dropped without a
            // reply.
            if (msg is null) continue;

            object? reply;
            // Any exception from Handle, such as a non-string method value failing
            // GetValue<string>, becomes a -32603 error instead of ending the loop.
            try { reply = Handle(msg); }
            // A batch array or a bare value has no id to read; it is answered with id null.
            catch (Exception ex) { reply = Error((msg as JsonObject)?["id"], -32603, "Internal error: " + ex.Message); }

            // A null reply marks a notification, so nothing is written.
            if (reply is not null) Send(reply);
        }
        return 0;
    }

    private static object? Handle(JsonNode msg)
    {
        // A missing method becomes an empty string, which reaches the default branch.
        string method = msg["method"]?.GetValue<string>() ?? "";
        JsonNode? id = msg["id"];
        // An id that is absent and an id that is JSON null both read as null here, so either
        // message counts as a notification.
        bool isNotification = id is null;

        switch (method)
        {
            case "initialize":
                // Verzi protokolu bereme od klienta, pokud ji známe, jinak
                // výchozí. Zalvoza nabízí jen tools.
                string? requested = msg["params"]?["protocolVersion"]?.GetValue<string>();
                // A supported requested version is echoed back; anything else, including a missing
                // version, gets DefaultProtocol.
                string version = requested is not null && KnownProtocols.Contains(requested)
                    ? requested
                    : DefaultProtocol;
                // The instructions text changes with _allowClean, so the client is told up front
                // whether the tools can delete.
                return Result(id, new
                {
                    protocolVersion = version,
                    capabilities = new { tools = new { listChanged = false } },
                    serverInfo = new { name = ServerName, version = AppVersion() },
                    // Úvod čte model jako obecnou orientaci; detail rozhraní
                    // je ve schématech jednotlivých tools.
                    instructions = _allowClean
                        ? "Zalvoza the Cleaner: bezpecny cistic " + Os("Windows", "Linuxu") + ". Nastroje vraci tvrda data o stroji (prohlidka zdravi, mapa mista, nahled uklidu, Dira). Uklid je povolen: maze jen podle pravidel, vratne veci jdou do Diry (7 dni na vraceni)."
                        : "Zalvoza the Cleaner: bezpecny cistic " + Os("Windows", "Linuxu") + ". Nastroje jsou POUZE CTECI - vraci tvrda data o stroji (prohlidka zdravi, mapa mista, nahled uklidu, Dira). Nic nemazou.",
                });

            case "notifications/initialized":
            case "notifications/cancelled":
                return null; // notifikaci se neodpovídá

            case "ping":
                return Result(id, new { });

            case "tools/list":
                return Result(id, new { tools = Tools() });

            case "tools/call":
                return CallTool(id, msg["params"]);

            default:
                // Unknown notifications are dropped silently; only unknown requests that carry an
                // id get -32601.
                if (isNotification) return null;
                return Error(id, -32601, "Method not found: " + method);
        }
    }

    // --- Nástroje ------------------------------------------------------------

    private static List<object> Tools()
    {
        // The five read-only tools are always listed; the three changing tools are appended only
        // when --allow-clean was given.
        var tools = new List<object>
        {
            Tool("health_report",
                "Prohlidka zdravi pocitace: skore 0-100 a konkretni nalezy (disk, pamet, stabilita, firmware, programy po startu) vcetne rady, co s tim. Jen cte.",
                Schema()),
            Tool("disk_map",
                "Mapa mista: kam se podelo misto na disku. Nejvetsi slozky a soubory + zarazeni nalezu (regenerovatelne = bezpecne uklidit, duplikaty, velka stara data, hnizda souboru, zname zrouty jako virtualni disky). Jen cte, nic nemaze.",
                Schema(("path", "string", Os(
                    "Disk nebo slozka ke skenovani, napr. 'C:\\' nebo 'D:\\Hry'. Bez zadani se vezme ",
                    "Disk nebo slozka ke skenovani, napr. '/' nebo '/home/pepa/Hry'. Bez zadani se vezme ") + "nejvytizenejsi pevny disk."))),
            Tool("cleanup_preview",
                "Nahled uklidu: kolik by slo bezpecne uvolnit, po pravidlech, a u kazdeho veta PROC je to bezpecne. Kos (pravidlo s optIn=true) se do souctu nepocita - uklid na nej sahne jen na vyslovne prani. NIC nemaze - jen pocita.",
                Schema()),
            Tool("quarantine_list",
                "Obsah Diry (karanteny): co v ni ceka, kolik to zabira a kolik dni zbyva do trvaleho smazani. Souhrn (count, heldBytes) je vzdy uplny; vypsanych polozek je nejvyse " + McpItemCap + " od nejnovejsi - pak je itemsTruncated=true. Jen cte.",
                Schema()),
            Tool("startup_list",
                Os(
                    "Programy spoustene s Windows: odkud se spousti, jestli jsou citlive (systemove) a ",
                    "Programy spoustene po prihlaseni (autostart ~/.config/autostart a /etc/xdg/autostart, sluzby systemd --user): odkud se spousti, jestli jsou citlive (soucast prostredi) a ") +
                    "jestli uz jsou vypnute. Jen cte.",
                Schema()),
        };

        if (_allowClean)
        {
            // The recycleBin argument is optional, because Schema marks no field as required.
            tools.Add(Tool("cleanup_execute",
                "PROVEDE uklid podle pravidel. Regenerovatelny balast (temp, cache) mize hned, veci s hodnotou (logy, dumpy) jdou do Diry a 7 dni je lze vratit. Hesla, relace a uzivatelska data chrani tvrda pojistka v jadre. Pouzij az po cleanup_preview a se souhlasem uzivatele.",
                Schema(("recycleBin", "boolean", "true = vysype i kos, NATRVALO (do Diry nejde). Jen kdyz o to uzivatel vyslovne pozadal; bez toho se kosa nedotkne."))));
            tools.Add(Tool("quarantine_restore",
                "Vrati polozku z Diry zpatky na puvodni misto. 'all' vrati vsechno.",
                SchemaRequired(new[] { "id" },
                    ("id", "string", "Id polozky z quarantine_list, nebo 'all' pro vsechny."))));
            tools.Add(Tool("startup_disable",
                Os(
                    "VYPNE jeden program spousteny s Windows. Nic nemaze: vypne ho stejne jako Spravce uloh (polozka zustane videt, jen nenaskoci; u aplikaci z Microsoft Storu State=1) a zaznam jde do Diry, takze quarantine_restore ho zase zapne. Projevi se az po restartu pocitace. JEDNA polozka na volani, presnym nazvem ze startup_list - zadne hromadne vypinani. Citlive polozky (antivir, zalohy, ovladace), polozky vyzadujici admina a aplikace, jejichz spousteni naridila politika, Zalvoza odmitne. Pouzij az po startup_list a se souhlasem uzivatele.",
                    "VYPNE jeden program spousteny po prihlaseni. Nic nemaze: u autostartu zapise Hidden=true do ~/.config/autostart (systemovy soubor v /etc zustane netknuty), u sluzby systemctl --user disable (bezici proces se nezastavi). Zaznam jde do Diry, takze quarantine_restore ho zase zapne. Projevi se pri pristim prihlaseni. JEDNA polozka na volani, presnym nazvem ze startup_list - zadne hromadne vypinani. Citlive polozky (soucasti prostredi, klicenka, zvuk, sluzby zapnute distribuci) Zalvoza odmitne. Pouzij az po startup_list a se souhlasem uzivatele."),
                SchemaRequired(new[] { "name" },
                    ("name", "string", "Presny nazev polozky ze startup_list."))));
        }

        return tools;
    }

    private static object Tool(string name, string description, object schema) =>
        new { name, description, inputSchema = schema };

    // --- Schémata vstupů -----------------------------------------------------

    private static object Schema(params (string name, string type, string desc)[] props) =>
        SchemaRequired(Array.Empty<string>(), props);

    /// <summary>
    /// Properties go into a dictionary keyed by name, so a repeated name keeps the last
    /// description. With no props, the schema is an object with empty properties and an empty
    /// required array.
    /// </summary>
    private static object SchemaRequired(string[] required, params (string name, string type, string desc)[] props)
    {
        var fields = new Dictionary<string, object>();
        foreach (var (name, type, desc) in props)
            fields[name] = new { type, description = desc };
        return new { type = "object", properties = fields, required };
    }

    // --- Volání nástroje -----------------------------------------------------

    private static object CallTool(JsonNode? id, JsonNode? prms)
    {
        // A missing params or name yields an empty name, which ends in the unknown-tool error.
        string name = prms?["name"]?.GetValue<string>() ?? "";
        JsonNode? args = prms?["arguments"];

        // Everything below runs inside one try, so a failing payload returns a tool error carrying
        // the exception message. The same happens for a wrongly typed argument, such as a number
        // passed as path.
        try
        {
            switch (name)
            {
                case "health_report":
                    // The string given to Content becomes the envelope's command field;
                    // cleanup_preview and cleanup_execute both report as "clean".
                    return Content(id, "health", Payloads.Health());

                case "cleanup_preview":
                    return Content(id, "clean", Payloads.CleanPreview(_isAdmin));

                case "quarantine_list":
                    return Content(id, "quarantine", Payloads.QuarantineList(new QuarantineStore(), McpItemCap));

                case "startup_list":
                    return Content(id, "startup", Payloads.StartupList());

                case "disk_map":
                {
                    string? path = args?["path"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        // Bez cesty → nejvytíženější pevný disk.
                        path = DiskMapCommand.PickBusiestFixedDrive();
                    }
                    // When DiskMap returns null, the error code picks the message:
                    // "no-fixed-drive" gets its own text, and any other code is reported as an
                    // unreachable path.
                    object? data = Payloads.DiskMap(path!, out string error);
                    return data is null
                        ? ToolError(id, error == "no-fixed-drive"
                            ? "Nenasel jsem zadny pevny disk ke skenovani."
                            : "Cesta '" + path + "' neexistuje nebo neni dostupna.")
                        : Content(id, "diskmap", data);
                }

                case "cleanup_execute":
                {
                    // These tools are not listed in read-only mode, but a client can still call
                    // them by name, so each changing case checks the flag again.
                    if (!_allowClean)
                        return ToolError(id, "Uklid neni povolen: server bezi jen pro cteni (spust 'zalvoza mcp --allow-clean').");
                    // Only a JSON boolean true enables the recycle bin; a missing argument, false,
                    // or any non-boolean value leaves it off.
                    bool recycleBin = (args?["recycleBin"] is JsonValue rb && rb.TryGetValue<bool>(out bool rv)) && rv;
                    return Content(id, "clean", Payloads.CleanExecute(_isAdmin, recycleBin));
                }

                case "quarantine_restore":
                {
                    if (!_allowClean)
                        return ToolError(id, "Vraceni z Diry neni povoleno: server bezi jen pro cteni (spust 'zalvoza mcp --allow-clean').");
                    string? sel = args?["id"]?.GetValue<string>();
                    // A whitespace-only id counts as missing.
                    if (string.IsNullOrWhiteSpace(sel))
                        return ToolError(id, "Chybi 'id' (nebo 'all').");
                    (object data, _) = Payloads.QuarantineRestore(new QuarantineStore(), sel);
                    // The second element that QuarantineRestore returns is not used here; the data
                    // is returned whatever that element reports.
                    return Content(id, "quarantine", data);
                }

                case "startup_disable":
                {
                    if (!_allowClean)
                        return ToolError(id, "Vypinani programu po startu neni povoleno: server bezi jen pro cteni (spust 'zalvoza mcp --allow-clean').");
                    string? itemName = args?["name"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(itemName))
                        return ToolError(id, "Chybi 'name' - presny nazev polozky ze startup_list.");
                    object data;
                    string? error;
                    (data, error) = Payloads.StartupDisable(itemName, _isAdmin);
                    // A null error means success. Each known code maps to its own message, and any
                    // other code falls back to a generic failure text.
                    return error is null ? Content(id, "startup", data)
                        : error == "not-found"
                            ? ToolError(id, "Polozku '" + itemName + "' v seznamu po startu nevidim. Nazev musi presne sedet s tim ze startup_list.")
                            : error == "sensitive"
                                ? ToolError(id, "'" + itemName + "' je citliva polozka (bezpecnost, zalohy, ovladace). Zalvoza ji nevypina - clovek to musi zvazit sam.")
                                : error == "policy"
                                    ? ToolError(id, "Spousteni '" + itemName + "' naridila politika (obvykle spravce v praci). Nevypne ho Zalvoza ani Nastaveni Windows.")
                                    : error == "needs-admin"
                                        ? ToolError(id, "'" + itemName + "' sedi v systemove casti registru (HKLM) a Zalvoza nebezi jako spravce.")
                                        : ToolError(id, "Vypnuti '" + itemName + "' se nepovedlo.");
                }

                default:
                    return ToolError(id, "Neznamy nastroj: " + name);
            }
        }
        catch (Exception ex)
        {
            // Chybu výkonu hlásíme modelu jako textový výsledek, ne protokolovou
            // chybu – ať to zkusí znovu nebo jinou cestou.
            return ToolError(id, ex.Message);
        }
    }

    /// <summary>Výsledek nástroje: obálka JSON jako textový obsah.</summary>
    private static object Content(JsonNode? id, string command, object data) =>
        Result(id, new
        {
            content = new[]
            {
                new { type = "text", text = JsonOut.Serialize(command, data, _isAdmin) },
            },
            isError = false,
        });

    /// <summary>
    /// Tool errors are ordinary JSON-RPC results with isError true, so the client sees a failed
    /// tool call rather than a protocol error.
    /// </summary>
    private static object ToolError(JsonNode? id, string message) =>
        Result(id, new
        {
            content = new[] { new { type = "text", text = message } },
            isError = true,
        });

    // --- JSON-RPC plumbing ---------------------------------------------------

    private static object Result(JsonNode? id, object result) =>
        new { jsonrpc = "2.0", id = IdValue(id), result };

    /// <summary>
    /// A dictionary, so that a null id is still written ("id": null): the options leave out null
    /// properties, not dictionary values.
    /// </summary>
    private static object Error(JsonNode? id, int code, string message) =>
        new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["id"] = IdValue(id), ["error"] = new { code, message } };

    /// <summary>
    /// A string id is echoed as a string and any other id (a number, or a boolean or object that a
    /// client wrongly sends) as the same JSON, so the client gets back the same JSON type it sent.
    /// </summary>
    private static object? IdValue(JsonNode? id) =>
        id is null ? null
        : id.GetValueKind() == JsonValueKind.String ? id.GetValue<string>()
        : id;

    private static void Send(object message)
    {
        // Flushing after each line lets the client read every reply as soon as it is written.
        Console.Out.WriteLine(JsonSerializer.Serialize(message, Opts));
        Console.Out.Flush();
    }

    /// <summary>
    /// Gives the same version string as JsonOut, with the same "0.0.0" fallback.
    /// </summary>
    private static string AppVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}
