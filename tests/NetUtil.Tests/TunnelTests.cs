/*
 * Runs the program end to end. A bad config file must make the server process exit with code 1 and
 * print its message on stderr. Route ports must bind according to BindMode. A client with legacy
 * config keys must connect, and reconnect after the server restarts from its saved file. Tcp and
 * TcpUdp routes must carry concurrent echoed payloads and write connection and byte counters to
 * that file. A TcpUdp route must fall back to TCP when its UDP hellos go unanswered. The client
 * program must reach the server through a TLS front and exit with 0 on SIGINT.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NetUtil.Tests;

public class TunnelTests
{
    /// <summary>
    /// All payloads go out at once. Task.WhenAll keeps input order, so echoed[n] belongs to
    /// payloads[n].
    /// </summary>
    private static async Task AssertRoundTripsAsync(int port, int connections, int size)
    {
        var payloads = Enumerable.Range(0, connections).Select(_ => RandomNumberGenerator.GetBytes(size)).ToArray();
        var echoed = await Task.WhenAll(payloads.Select(x => Harness.RoundTripAsync(port, x)));
        for (var n = 0; n < connections; n++)
        {
            Assert.Equal(payloads[n], echoed[n]);
        }
    }

    [Fact]
    public async Task ServerStartRefusesBadConfigsWithTheirMessage()
    {
        // The program is started directly rather than through the harness, because the test needs
        // the exit code and stderr of a failed start.
        var folder = Directory.CreateTempSubdirectory("netutil-").FullName;
        var path = Path.Combine(folder, "server.json");
        // The two names differ only in case, and the expected message shows they still count as
        // duplicates.
        await File.WriteAllTextAsync(path, """
            { "AdminUsername": "admin", "AdminPassword": "pw",
              "Routes": [ { "Name": "web", "ApiKey": "k1", "RemotePort": 8080 }, { "Name": "Web", "ApiKey": "k2", "RemotePort": 8081 } ] }
            """);
        // Stderr is read to the end before waiting for exit, so a full pipe cannot block the
        // child.
        var program = Process.Start(new ProcessStartInfo("dotnet", [typeof(TunnelServer).Assembly.Location, "server", path]) { RedirectStandardError = true })!;
        var error = await program.StandardError.ReadToEndAsync();
        await program.WaitForExitAsync();
        Assert.Equal(1, program.ExitCode);
        Assert.Equal("Duplicate route name: web", error.Trim());
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ServerListensOnControlUdpAndRoutePortsByBindMode()
    {
        await using var harness = new Harness();
        var loopback = Harness.Route("private", "key-private", TunnelTransportMode.Tcp);
        var open = Harness.Route("public", "key-public", TunnelTransportMode.Tcp, BindMode.Public);
        var server = await harness.StartServerAsync(harness.NewServerConfig(loopback, open));
        // The server reports the UDP port it was configured with.
        Assert.Equal(harness.UdpPort, server.UdpPort);
        Assert.True(Harness.CanConnect(loopback.RemotePort));
        var other = IPAddress.Parse("127.0.0.2");
        Assert.False(Harness.CanConnect(loopback.RemotePort, other));
        Assert.True(Harness.CanConnect(open.RemotePort, other));
    }

    [Fact]
    public async Task LegacyClientConnectsAndReconnectsAfterServerRestart()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "legacy-token", TunnelTransportMode.Tcp);
        await harness.StartServerAsync(harness.NewServerConfig(route));
        // This JSON uses Token and LocalPort where current configs use ApiKey and DestinationPort.
        await harness.StartClientAsync($$"""
            { "ServerHost": "127.0.0.1", "ServerPort": {{harness.ControlPort}}, "UdpServerPort": {{harness.UdpPort}},
              "Token": "legacy-token", "LocalPort": {{harness.EchoPort}}, "ReconnectDelayMs": 100 }
            """);
        await harness.WaitForClientAsync("legacy-token");
        await AssertRoundTripsAsync(route.RemotePort, 1, 1000);
        // Waiting until the file records the connection means the saved config reloaded below
        // already holds this counter.
        await Harness.WaitUntilAsync(() => harness.SavedServerConfig().Routes[0].TcpConnectionsStarted == 1);

        // The client keeps retrying every 100 ms and must register again with the new server on
        // the same control port.
        harness.Server!.Dispose();
        await harness.StartServerAsync(harness.SavedServerConfig());
        await harness.WaitForClientAsync("legacy-token");
        await AssertRoundTripsAsync(route.RemotePort, 1, 1000);
    }

    [Fact]
    public async Task TcpRouteCarriesConcurrentConnectionsAndSavesCounters()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "key-web", TunnelTransportMode.Tcp);
        await harness.StartServerAsync(harness.NewServerConfig(route));
        await harness.StartClientAsync(new ClientConfig { Tunnels = [harness.Tunnel("key-web")] });
        await harness.WaitForClientAsync("key-web");
        // Eight connections of 300,000 bytes make the 2,400,000 bytes each way expected below.
        await AssertRoundTripsAsync(route.RemotePort, 8, 300_000);

        // Polled because the server writes its file as connections end.
        await Harness.WaitUntilAsync(() => harness.SavedServerConfig().Routes[0] is { TcpConnectionsStarted: 8, UdpConnectionsStarted: 0, UploadBytes: 2_400_000, DownloadBytes: 2_400_000 });

        // A connection that ends late with counters it read earlier does not take the file back.
        harness.Server!.PersistRouteTraffic("web", 7, 0, 2_100_000, 2_100_000);
        // The file still shows 8 connections and 2,400,000 bytes each way, not the 7 and 2,100,000
        // just passed.
        Assert.True(harness.SavedServerConfig().Routes[0] is { TcpConnectionsStarted: 8, UploadBytes: 2_400_000, DownloadBytes: 2_400_000 });
    }

    [Fact]
    public async Task TcpUdpRouteCarriesConnectionsOverUdp()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "key-web", TunnelTransportMode.TcpUdp);
        await harness.StartServerAsync(harness.NewServerConfig(route));
        var tunnel = harness.Tunnel("key-web");
        // The client sends its UDP session to the port the server announces, not to this one.
        tunnel.UdpServerPort = Harness.FreePort(SocketType.Dgram);
        await harness.StartClientAsync(new ClientConfig { Tunnels = [tunnel] });
        await harness.WaitForClientAsync("key-web");
        // Four connections of 1,000,000 bytes make 4,000,000 each way, all counted as UDP
        // connections and none as TCP.
        await AssertRoundTripsAsync(route.RemotePort, 4, 1_000_000);

        await Harness.WaitUntilAsync(() => harness.SavedServerConfig().Routes[0] is { UdpConnectionsStarted: 4, TcpConnectionsStarted: 0, UploadBytes: 4_000_000, DownloadBytes: 4_000_000 });
    }

    [Fact]
    public async Task TcpUdpRouteFallsBackToTcpWhenTheHelloFails()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "key-web", TunnelTransportMode.TcpUdp);
        var config = harness.NewServerConfig(route);
        // The server takes UDP on 127.0.0.2 only; the client's hellos to 127.0.0.1 come here unanswered.
        config.UdpBind = "127.0.0.2";
        using var hellos = new UdpClient(new IPEndPoint(IPAddress.Loopback, harness.UdpPort));
        await harness.StartServerAsync(config);
        await harness.StartClientAsync(new ClientConfig { Tunnels = [harness.Tunnel("key-web")] });
        await harness.WaitForClientAsync("key-web");
        await AssertRoundTripsAsync(route.RemotePort, 1, 10_000);
        // Datagrams arriving here show that the first connection tried a hello before going over
        // TCP; the loop then drains them so the next check starts from zero.
        Assert.True(hellos.Available > 0);
        while (hellos.Available > 0) await hellos.ReceiveAsync();

        // UDP is no longer offered, so the next connection goes over TCP without a hello.
        await AssertRoundTripsAsync(route.RemotePort, 1, 10_000);
        // Nothing new arrived, so the second connection sent no hello.
        Assert.Equal(0, hellos.Available);
        // Both connections are counted as TCP and none as UDP.
        await Harness.WaitUntilAsync(() => harness.SavedServerConfig().Routes[0] is { TcpConnectionsStarted: 2, UdpConnectionsStarted: 0 });
    }

    [Fact]
    public async Task ClientProgramSpeaksTlsAndStopsOnCtrlC()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "key-web", TunnelTransportMode.Tcp);
        await harness.StartServerAsync(harness.NewServerConfig(route));
        var tunnel = harness.Tunnel("key-web");
        // The client connects to the TLS front, which relays in plain form to the control port;
        // TlsServerName must match the DNS name in the front's certificate.
        tunnel.ServerPort = harness.StartTlsFront("netutil.test");
        tunnel.UseTls = true;
        tunnel.TlsServerName = "netutil.test";
        // SSL_CERT_FILE is read by OpenSSL, so the child trusts the self-signed certificate
        // written by StartTlsFront.
        var client = await harness.StartClientProcessAsync(new ClientConfig { Tunnels = [tunnel] }, "SSL_CERT_FILE", harness.TrustedCertificatesPath);
        await harness.WaitForClientAsync("key-web");
        await AssertRoundTripsAsync(route.RemotePort, 2, 100_000);

        // kill -INT sends SIGINT, the same signal Ctrl+C sends; the program must then exit on its
        // own with code 0 within a minute.
        Process.Start("kill", ["-INT", client.Id.ToString()]).WaitForExit();
        await client.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
        Assert.Equal(0, client.ExitCode);
    }
}
