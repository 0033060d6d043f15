/*
 * Entry point: checks for "server" or "client" with a config path, ties Ctrl+C to one cancellation
 * token and runs the server or the client until that token ends it. Exit code 2 means bad usage, 1
 * an expected error, 0 a normal end.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NetUtil;

if (args.Length != 2 || args[0] is not ("server" or "client"))
{
    Console.Error.WriteLine("Usage: NetUtil server <server.json> | NetUtil client <client.json>");
    return 2;
}

// Not disposed: a second Ctrl+C may come while the program is ending.
var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Stops the process from being killed, so running code sees the token and unwinds.
    e.Cancel = true;
    stop.Cancel();
};

try
{
    if (args[0] == "server")
    {
        using var server = new TunnelServer(ServerConfig.Load(args[1]), args[1]);
        await server.RunAsync(stop.Token);
    }
    else
    {
        await new TunnelClient(ClientConfig.Load(args[1])).RunAsync(stop.Token);
    }
}
catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException or SocketException or HttpListenerException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

return 0;
