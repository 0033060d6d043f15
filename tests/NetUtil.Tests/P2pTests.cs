/*
 * Runs a server with one tunnel route that allows P2P plus two P2P-only routes. One in-process
 * client holds three targets and another holds four listeners. The listeners using the route's P2P
 * client key and a P2P route key must carry 200,000 random bytes to the echo and back. The
 * listener using the provider's own key, and the one whose target's destination is closed, must
 * have their connections ended. Finally the server must list all three targets and reach the
 * expected P2P counters.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NetUtil.Tests;

public class P2pTests
{
    [Fact]
    public async Task ListenerReachesTargetThroughTheRendezvousAndWrongKeysAreRefused()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "provider-key", TunnelTransportMode.Tcp);
        route.AllowP2p = true;
        route.P2pClientApiKey = "web-client-key";
        var config = harness.NewServerConfig(route);
        // Two P2P-only routes sit alongside the tunnel route, so three targets can register in
        // all.
        config.P2pRoutes = [new P2pRouteConfig { Name = "agent", ApiKey = "agent-key" }, new P2pRouteConfig { Name = "down", ApiKey = "down-key" }];
        var server = await harness.StartServerAsync(config);

        P2pTargetConfig Target(string key, int port) => new()
        {
            ServerHost = "127.0.0.1", ServerPort = harness.ControlPort, UdpServerPort = harness.UdpPort, ApiKey = key, DestinationPort = port
        };
        P2pListenerConfig Listener(string key) => new()
        {
            ServerHost = "127.0.0.1", ServerPort = harness.ControlPort, UdpServerPort = harness.UdpPort, ApiKey = key, ListenPort = Harness.FreePort(SocketType.Stream)
        };
        // The "down" target's destination does not listen.
        await harness.StartClientAsync(new ClientConfig { P2pTargets = [Target("provider-key", harness.EchoPort), Target("agent-key", harness.EchoPort), Target("down-key", Harness.FreePort(SocketType.Stream))] });
        // The order matters: Take(2) below picks the two that must work, and Skip(2) picks the two
        // that must be refused.
        var listeners = new[] { Listener("web-client-key"), Listener("agent-key"), Listener("provider-key"), Listener("down-key") };
        await harness.StartClientAsync(new ClientConfig { P2pListeners = [.. listeners] });
        // Waits until three targets have registered and every listen port shows up in the OS's TCP
        // listener table, so no connection is made before its listener exists.
        await Harness.WaitUntilAsync(() => server.Status().P2pTargets.Count == 3 && listeners.All(x => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(y => y.Port == x.ListenPort)));

        foreach (var listener in listeners.Take(2))
        {
            var data = RandomNumberGenerator.GetBytes(200_000);
            Assert.Equal(data, await Harness.RoundTripAsync(listener.ListenPort, data));
        }

        // A wrong key, and a target that cannot reach its destination, end the caller's connection.
        foreach (var listener in listeners.Skip(2))
        {
            using var refused = new TcpClient();
            await refused.ConnectAsync(IPAddress.Loopback, listener.ListenPort);
            // A read returning 0 means the far side closed the connection; the 60-second bound
            // keeps a hung read from stalling the test.
            Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(60)));
        }

        var status = server.Status();
        // The names are sorted, so the order in which targets registered does not matter; the
        // entry named web comes from the tunnel route with AllowP2p.
        Assert.Equal(["agent", "down", "web"], status.P2pTargets.Select(x => x.Route).Order());
        // The counters are compared by record equality and polled, because the last connections
        // may still be ending when Status is read.
        await Harness.WaitUntilAsync(() => server.Status().P2pCounters == new P2pCountersSnapshot(4, 2, 2));
    }
}
