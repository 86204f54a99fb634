// Stand-ins for servers that can't be had here; each runs on this machine until Ctrl+C.
using Zalvoza.Stubs;

if (args.Length < 2 || args[0] is not ("update" or "feedback"))
{
    Console.Error.WriteLine("usage: zalvoza-stubs update <installers folder> [port]");
    Console.Error.WriteLine("       zalvoza-stubs feedback <folder for the posted forms> [port]");
    return 1;
}
int port = args.Length > 2 ? int.Parse(args[2]) : 0;
Directory.CreateDirectory(args[1]);
using StubServer server = args[0] == "update" ? new UpdateServer(args[1], port) : new FeedbackServer(args[1], port);
Console.WriteLine(args[0] == "update"
    ? $"ZALVOZA_UPDATE_BASE={server.BaseUrl}"
    : $"ZALVOZA_FEEDBACK_URL={server.BaseUrl}/zpetna-vazba.php");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
