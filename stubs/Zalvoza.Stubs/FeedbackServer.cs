// Stand-in for the feedback endpoint: stores each posted form as a JSON file in one folder.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Zalvoza.Stubs;

/// <summary>
/// Takes the feedback window's form post (application/x-www-form-urlencoded), writes its fields
/// to <c>feedback-{time}-{n}.json</c> in the folder and answers <c>{"ok":true}</c>; anything
/// but a POST gets 405.
/// </summary>
public sealed class FeedbackServer(string folder, int port = 0) : StubServer(port)
{
    private int _count;

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod != "POST") { response.StatusCode = 405; return; }
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var form = reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(kv => Decode(kv[0]), kv => kv.Length > 1 ? Decode(kv[1]) : "");
        var name = $"feedback-{DateTime.UtcNow:yyyyMMddHHmmss}-{Interlocked.Increment(ref _count)}.json";
        File.WriteAllText(Path.Combine(folder, name), JsonSerializer.Serialize(form, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Send(response, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
    }

    private static string Decode(string s) => WebUtility.UrlDecode(s);
}
