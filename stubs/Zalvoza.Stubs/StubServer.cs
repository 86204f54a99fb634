// Stand-in: the small HTTP server under the update and feedback stand-ins, on this machine only.
using System.Net;
using System.Net.Sockets;

namespace Zalvoza.Stubs;

/// <summary>Answers requests on http://127.0.0.1:{port}/ until disposed.</summary>
public abstract class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The address to point the program at, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <param name="port">0 picks a free port.</param>
    protected StubServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx.Request, ctx.Response); }
            catch (Exception) { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

    protected static void Send(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();
}
