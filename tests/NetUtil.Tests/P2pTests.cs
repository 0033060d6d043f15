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
        config.P2pRoutes = [new P2pRouteConfig { Name = "agent", ApiKey = "agent-key" }];
        var server = await harness.StartServerAsync(config);

        P2pTargetConfig Target(string key) => new()
        {
            ServerHost = "127.0.0.1", ServerPort = harness.ControlPort, UdpServerPort = harness.UdpPort, ApiKey = key, DestinationPort = harness.EchoPort
        };
        P2pListenerConfig Listener(string key) => new()
        {
            ServerHost = "127.0.0.1", ServerPort = harness.ControlPort, UdpServerPort = harness.UdpPort, ApiKey = key, ListenPort = Harness.FreePort(SocketType.Stream)
        };
        await harness.StartClientAsync(new ClientConfig { P2pTargets = [Target("provider-key"), Target("agent-key")] });
        var listeners = new[] { Listener("web-client-key"), Listener("agent-key"), Listener("provider-key") };
        await harness.StartClientAsync(new ClientConfig { P2pListeners = [.. listeners] });
        await Harness.WaitUntilAsync(() => server.Status().P2pTargets.Count == 2 && listeners.All(x => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(y => y.Port == x.ListenPort)));

        foreach (var listener in listeners.Take(2))
        {
            var data = RandomNumberGenerator.GetBytes(200_000);
            Assert.Equal(data, await Harness.RoundTripAsync(listener.ListenPort, data));
        }

        using var refused = new TcpClient();
        await refused.ConnectAsync(IPAddress.Loopback, listeners[2].ListenPort);
        Assert.Equal(0, await refused.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        var status = server.Status();
        Assert.Equal(["agent", "web"], status.P2pTargets.Select(x => x.Route).Order());
        Assert.Equal(new P2pCountersSnapshot(3, 2, 1), status.P2pCounters);
    }
}
