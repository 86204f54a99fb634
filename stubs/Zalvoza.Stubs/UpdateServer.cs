// Stand-in for the update server: serves the installers it holds in one folder.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvoza.Stubs;

/// <summary>
/// <c>GET /latest.json</c> names the newest <c>ZalvozaSetup-{version}.exe</c> in the folder with
/// the SHA-256 of its file; <c>GET /ZalvozaSetup-{version}.exe</c> serves that file.
/// </summary>
public sealed class UpdateServer(string folder, int port = 0) : StubServer(port)
{
    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var name = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
        var installers = Directory.GetFiles(folder, "ZalvozaSetup-*.exe")
            .Select(p => (Path: p, Version: Version.TryParse(
                Path.GetFileNameWithoutExtension(p)["ZalvozaSetup-".Length..], out var v) ? v : null))
            .Where(i => i.Version is not null)
            .ToList();

        if (name == "latest.json")
        {
            if (installers.Count == 0) { response.StatusCode = 404; return; }
            var newest = installers.MaxBy(i => i.Version)!;
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.Path))).ToLowerInvariant();
            var json = JsonSerializer.Serialize(new { version = newest.Version!.ToString(), sha256 = sha });
            Send(response, "application/json", Encoding.UTF8.GetBytes(json));
            return;
        }
        var file = installers.FirstOrDefault(i => Path.GetFileName(i.Path) == name).Path;
        if (file is null) { response.StatusCode = 404; return; }
        Send(response, "application/octet-stream", File.ReadAllBytes(file));
    }
}
