// Stand-in for the product maker's OBLAVIO AI / ticket gateway, which can't be had here.
// Usage: dotnet run --project stubs/OblavioGateway [--port N] [--downloads DIR]
//        (default port 5095; files of DIR, default ./downloads, are served under /downloads/)
using OblavioGateway;

int port = GatewayServer.DefaultPort;
string downloads = "downloads";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--downloads" && i + 1 < args.Length)
    {
        downloads = args[++i];
        continue;
    }

    var value = args[i] == "--port" && i + 1 < args.Length ? args[++i] : args[i];
    if (!int.TryParse(value, out port) || port is < 1 or > 65535)
    {
        Console.Error.WriteLine("Usage: OblavioGateway [--port N] [--downloads DIR]");
        return 2;
    }
}

using var server = new GatewayServer(port, downloads);
server.Start();
Console.WriteLine($"OBLAVIO gateway stand-in listening on {server.BaseUrl} (Ctrl+C stops it).");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
server.Stop();
return 0;
