// Stand-ins for servers that can't be had here; each runs on this machine until Ctrl+C.
using Zalvoza.Stubs;

if (args.Length < 2 || args[0] != "update")
{
    Console.Error.WriteLine("usage: zalvoza-stubs update <installers folder> [port]");
    return 1;
}
int port = args.Length > 2 ? int.Parse(args[2]) : 0;
using StubServer server = new UpdateServer(args[1], port);
Console.WriteLine($"ZALVOZA_UPDATE_BASE={server.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
