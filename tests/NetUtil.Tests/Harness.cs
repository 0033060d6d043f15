/*
 * Gives each test its own loopback setup. It picks ports for the control, UDP and dashboard
 * listeners, runs a TCP echo service that tunnels forward to, starts the server from a saved
 * config file, and starts clients either in-process or as a child program. It also offers polling,
 * round-trip and TLS-front helpers. Every background task is kept in _running and stopped through
 * the single _stop token. DisposeAsync cancels that token, kills child processes, disposes the
 * server, waits at most five seconds and then removes the temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NetUtil.Tests;

/// <summary>Runs a server, clients and a TCP echo service on loopback for one test.</summary>
internal sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// One token ends the echo service, the TLS front and every in-process server and client loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Collected so DisposeAsync can wait for all background work to finish.
    /// </summary>
    private readonly List<Task> _running = new();
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Holds the server and client config files and the trusted certificate; it is deleted on
    /// dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("netutil-").FullName;

    public Harness()
    {
        // Port 0 lets the OS choose a port, and the listener keeps holding it for the whole test.
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        EchoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        _running.Add(EchoAsync(echo));
        // FreePort closes its socket before returning, so these ports stay reserved only until the
        // server binds them.
        ControlPort = FreePort(SocketType.Stream);
        UdpPort = FreePort(SocketType.Dgram);
    }

    public int EchoPort { get; }
    public int ControlPort { get; }
    public int UdpPort { get; }
    public string ServerConfigPath => Path.Combine(_folder, "server.json");
    public TunnelServer? Server { get; private set; }

    public static int FreePort(SocketType type)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    public ServerConfig NewServerConfig(params RouteConfig[] routes) => new()
    {
        ControlBind = "127.0.0.1",
        ControlPort = ControlPort,
        UdpBind = "127.0.0.1",
        UdpPort = UdpPort,
        DashboardPort = FreePort(SocketType.Stream),
        AdminUsername = "admin",
        AdminPassword = "secret",
        Routes = routes.ToList()
    };

    /// <summary>
    /// Each route gets a fresh TCP port for RemotePort, and BindMode defaults to Loopback unless a
    /// test asks for another mode.
    /// </summary>
    public static RouteConfig Route(string name, string apiKey, TunnelTransportMode mode, BindMode bind = BindMode.Loopback) => new()
    {
        Name = name,
        ApiKey = apiKey,
        TransportMode = mode,
        RemotePort = FreePort(SocketType.Stream),
        BindMode = bind
    };

    /// <summary>
    /// Points a tunnel at this harness's control and UDP ports and forwards it to the echo service.
    /// The 100 ms reconnect delay lets a client find a restarted server quickly.
    /// </summary>
    public ClientTunnelConfig Tunnel(string apiKey) => new()
    {
        ServerHost = "127.0.0.1",
        ServerPort = ControlPort,
        UdpServerPort = UdpPort,
        ApiKey = apiKey,
        DestinationPort = EchoPort,
        ReconnectDelayMs = 100
    };

    /// <summary>Writes the config as the program's file, loads it as the program does, and starts the server.</summary>
    public async Task<TunnelServer> StartServerAsync(ServerConfig config)
    {
        // Saving and then loading puts the config through the same file round trip the program
        // uses. The server also gets the path, and SavedServerConfig reads the counters the server
        // writes back to that file.
        config.Save(ServerConfigPath);
        Server = new TunnelServer(ServerConfig.Load(ServerConfigPath), ServerConfigPath);
        _running.Add(Server.RunAsync(_stop.Token));
        // RunAsync is not awaited; the server counts as ready once its control port accepts a TCP
        // connection.
        await WaitUntilAsync(() => CanConnect(ControlPort));
        return Server;
    }

    public async Task StartClientAsync(string json)
    {
        // A unique name per call keeps several clients in one test from overwriting each other's
        // files.
        var path = Path.Combine(_folder, $"client-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(path, json);
        // Loading from the file makes raw JSON, such as the legacy keys in TunnelTests, go through
        // the same parsing the program does.
        _running.Add(new TunnelClient(ClientConfig.Load(path)).RunAsync(_stop.Token));
    }

    /// <summary>Runs the program itself: NetUtil client client.json, with the given environment.</summary>
    public async Task<Process> StartClientProcessAsync(ClientConfig config, string variable, string value)
    {
        // The name is fixed, so a second call in the same harness would overwrite the first call's
        // file.
        var path = Path.Combine(_folder, "client.json");
        await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(config, Json.Options));
        // Runs the assembly that holds TunnelServer through dotnet with the arguments client and
        // path. The given variable is added to the environment inherited from the test process.
        var start = new ProcessStartInfo("dotnet", [typeof(TunnelServer).Assembly.Location, "client", path]) { Environment = { [variable] = value } };
        // Recorded so DisposeAsync can kill the process.
        _processes.Add(Process.Start(start)!);
        return _processes[^1];
    }

    public Task StartClientAsync(ClientConfig config) => StartClientAsync(System.Text.Json.JsonSerializer.Serialize(config, Json.Options));

    /// <summary>
    /// A client counts as connected once the server has a session for its key with at least one
    /// idle worker. A null session fails the pattern, so polling just continues.
    /// </summary>
    public Task WaitForClientAsync(string apiKey) => WaitUntilAsync(() => Server!.GetSession(apiKey) is { IdleWorkers: > 0 });

    public ServerConfig SavedServerConfig() => ServerConfig.Load(ServerConfigPath);

    /// <summary>
    /// Sends data through the port and ends sending, then returns all that comes back until the
    /// echo, having met the end of the data, closes.
    /// </summary>
    public static async Task<byte[]> RoundTripAsync(int port, byte[] data)
    {
        // Writing runs on its own task while this one reads, so large payloads cannot stall with
        // both directions' socket buffers full.
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var writing = Task.Run(async () =>
        {
            await stream.WriteAsync(data);
            // Half-closing the send side ends the echo's copy loop, the echo then closes, and that
            // ends the CopyToAsync below.
            client.Client.Shutdown(SocketShutdown.Send);
        });
        var received = new MemoryStream();
        // The copy is cancelled if the echo has not closed within 20 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await stream.CopyToAsync(received, timeout.Token);
        // Awaited after reading so any error from the writer still fails the call.
        await writing;
        return received.ToArray();
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 15)
    {
        // Polls every 50 ms and fails the test through Assert.True once the deadline passes, 15
        // seconds by default.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for a condition.");
            await Task.Delay(50);
        }
    }

    // The server rewrites its config file after each connection: a read may meet it half written.
    private static bool Holds(Func<bool> condition)
    {
        // Only JsonException counts as not yet; any other exception from the condition propagates
        // and fails the wait.
        try
        {
            return condition();
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    public static bool CanConnect(int port, IPAddress? address = null)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(address ?? IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// PEM file holding the TLS front's certificate; ClientProgramSpeaksTlsAndStopsOnCtrlC points
    /// the client process at it through SSL_CERT_FILE.
    /// </summary>
    public string TrustedCertificatesPath => Path.Combine(_folder, "trusted.pem");

    /// <summary>
    /// Ends TLS in front of the server's control port, as a TLS proxy would, with a self-signed
    /// certificate for host (written to TrustedCertificatesPath); returns the port it listens on.
    /// </summary>
    public int StartTlsFront(string host)
    {
        // The certificate is valid from a day before now to a day after. The host is also added as
        // a DNS subject alternative name, which TLS clients match against the requested server
        // name.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Only the public certificate is exported, while the private key stays in the in-memory
        // certificate used below.
        File.WriteAllText(TrustedCertificatesPath, certificate.ExportCertificatePem());
        var front = new TcpListener(IPAddress.Loopback, 0);
        front.Start();
        _running.Add(Task.Run(async () =>
        {
            // Stopping the listener on cancellation makes the pending accept throw, which ends the
            // loop. The ContinueWith on the outer task turns that exception into a normal
            // completion.
            using var stopFront = _stop.Token.Register(front.Stop);
            while (!_stop.IsCancellationRequested)
            {
                var inbound = await front.AcceptTcpClientAsync();
                // Each connection runs on its own task so the accept loop continues. TLS is ended
                // here and the plain bytes are relayed to the control port.
                _ = Task.Run(async () =>
                {
                    using var tls = new SslStream(inbound.GetStream());
                    using var server = new TcpClient();
                    await tls.AuthenticateAsServerAsync(certificate);
                    await server.ConnectAsync(IPAddress.Loopback, ControlPort);
                    // The byte-count callbacks do nothing, because the front only relays.
                    await TunnelPipe.PumpStreamsAsync(tls, server.GetStream(), _ => { }, _ => { }, _stop.Token);
                    inbound.Dispose();
                });
            }
        }).ContinueWith(_ => { }));
        return ((IPEndPoint)front.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets every loop begin ending. Faults are swallowed by the ContinueWith,
        // and Task.Delay caps the wait at five seconds.
        await _stop.CancelAsync();
        _processes.ForEach(x => x.Kill());
        Server?.Dispose();
        await Task.WhenAny(Task.WhenAll(_running).ContinueWith(_ => { }), Task.Delay(5000));
        try
        {
            Directory.Delete(_folder, true);
        }
        catch (IOException)
        {
            // A connection that closed late may still be saving its counters there.
        }
    }

    private async Task EchoAsync(TcpListener echo)
    {
        // Stopping the listener on cancellation makes the pending accept throw SocketException or
        // ObjectDisposedException, and the catch below treats that as the normal end.
        using var stopEcho = _stop.Token.Register(echo.Stop);
        try
        {
            while (true)
            {
                var client = await echo.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            // Copying the stream into itself echoes every byte until the peer
                            // half-closes. Leaving the using block then closes the connection,
                            // which is the end RoundTripAsync waits for.
                            await client.GetStream().CopyToAsync(client.GetStream());
                        }
                        catch (IOException)
                        {
                        }
                    }
                });
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }
}
