/*
 * Runs the client side of tunnels. TunnelClient starts one agent per tunnel, P2P target and P2P
 * listener, and also provides the reconnect loop and the TCP or TLS connect that all agents use.
 * TunnelAgent holds a control session. After its hello it receives a session id, opens
 * ParkedWorkers worker connections and opens more on each WorkerRequest. Every worker is a
 * separate connection that waits for AssignTunnel, then connects the destination and carries data
 * over UDP or over the worker itself. The _idleWorkers counter is shared by all sessions of one
 * agent and limits idle workers to IdleWorkers.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace NetUtil;

/// <summary>The client program: runs every tunnel of the config until cancelled.</summary>
internal sealed class TunnelClient
{
    private readonly ClientConfig _config;

    public TunnelClient(ClientConfig config)
    {
        _config = config;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var agents = _config.GetTunnels().Select(x => new TunnelAgent(x).RunAsync(cancellationToken))
            .Concat(_config.GetP2pTargets().Select(x => new P2pTargetAgent(x).RunAsync(cancellationToken)))
            .Concat(_config.GetP2pListeners().Select(x => new P2pListenerAgent(x).RunAsync(cancellationToken)))
            .ToList();
        // Agents end only when cancelled, or when a P2P listener cannot listen: that ends the program.
        await await Task.WhenAny(agents);
        // Reached only when that first agent ended without error; it then waits for the rest to
        // end.
        await Task.WhenAll(agents);
    }

    /// <summary>Runs a connection to the server again ReconnectDelayMs after each time it ends, until cancelled.</summary>
    internal static async Task KeepConnectedAsync(ServerConnectionConfig server, Func<CancellationToken, Task> session, CancellationToken cancellationToken)
    {
        // The token is checked before each attempt, and any exception from a session is caught, so
        // one failure never ends the loop.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await session(cancellationToken);
            }
            catch (Exception ex)
            {
                // Once cancelled, whatever the session ends with is only the stop.
                if (!cancellationToken.IsCancellationRequested) Console.WriteLine($"{server.Name}: {ex.Message}");
            }

            try
            {
                // A cancelled delay is swallowed; the loop condition then ends the loop.
                await Task.Delay(server.ReconnectDelayMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>Opens a TCP connection to the server, wrapped in TLS when the config asks for it.</summary>
    internal static async Task<(TcpClient Client, Stream Stream)> ConnectAsync(ServerConnectionConfig server, CancellationToken cancellationToken)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(server.ServerHost, server.ServerPort, cancellationToken);
            Stream stream = client.GetStream();
            if (server.UseTls)
            {
                var tls = new SslStream(stream);
                // When TlsServerName is blank, the certificate is checked against ServerHost.
                var name = string.IsNullOrWhiteSpace(server.TlsServerName) ? server.ServerHost : server.TlsServerName;
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = name }, cancellationToken);
                stream = tls;
            }

            return (client, stream);
        }
        catch
        {
            // On any failure, TLS included, the socket is closed before rethrowing, so the caller
            // owns the client only on success.
            client.Dispose();
            throw;
        }
    }
}

/// <summary>
/// One tunnel: a control connection to the server plus idle worker connections. It keeps
/// ParkedWorkers idle workers, opens more when the server asks (up to IdleWorkers), and connects
/// again after ReconnectDelayMs when the server goes away.
/// </summary>
internal sealed class TunnelAgent
{
    /// <summary>
    /// How long a tunnel worker waits for the UDP handshake before it falls back to TCP.
    /// </summary>
    private static readonly TimeSpan UdpHelloTimeout = TimeSpan.FromMilliseconds(700);
    private readonly ClientTunnelConfig _tunnel;
    /// <summary>
    /// Counts workers that are connecting or waiting for an assignment; it is changed only with
    /// Interlocked because workers run on pool threads.
    /// </summary>
    private int _idleWorkers;

    public TunnelAgent(ClientTunnelConfig tunnel)
    {
        _tunnel = tunnel;
    }

    public Task RunAsync(CancellationToken cancellationToken)
        => TunnelClient.KeepConnectedAsync(_tunnel, RunSessionAsync, cancellationToken);

    private async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        var (client, stream) = await TunnelClient.ConnectAsync(_tunnel, cancellationToken);
        // Linked so that ending this session cancels its workers without cancelling the agent's
        // token.
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using (client)
        await using (stream)
        {
            try
            {
                await Protocol.WriteByteAsync(stream, Protocol.ControlHello, cancellationToken);
                await Protocol.WriteStringAsync(stream, _tunnel.ApiKey, cancellationToken);
                await Protocol.WriteStringAsync(stream, _tunnel.Name, cancellationToken);
                if (await Protocol.ReadByteAsync(stream, cancellationToken) != Protocol.HelloAccepted)
                {
                    throw new InvalidOperationException("Server refused: " + await Protocol.ReadStringAsync(stream, cancellationToken));
                }

                // This id is sent back in each worker's hello, which links the workers to this
                // control session.
                var sessionId = await Protocol.ReadStringAsync(stream, cancellationToken);
                Console.WriteLine($"Tunnel {_tunnel.Name} connected to {_tunnel.ServerHost}:{_tunnel.ServerPort}");
                // Starts with ParkedWorkers idle workers; later requests add to them.
                OpenWorkers(_tunnel.ParkedWorkers, sessionId, sessionCts.Token);
                while (true)
                {
                    if (await Protocol.ReadByteAsync(stream, cancellationToken) != Protocol.WorkerRequest)
                    {
                        throw new InvalidOperationException("Unexpected control message.");
                    }

                    // A WorkerRequest carries the count as decimal text and a second string, which
                    // is read and dropped. Text that is not a number throws and ends the session.
                    var count = int.Parse(await Protocol.ReadStringAsync(stream, cancellationToken));
                    await Protocol.ReadStringAsync(stream, cancellationToken);
                    OpenWorkers(count, sessionId, sessionCts.Token);
                }
            }
            finally
            {
                // Workers of a closed session are of no use to the server any more.
                await sessionCts.CancelAsync();
            }
        }
    }

    /// <summary>Opens up to count workers, so that no more than IdleWorkers are idle.</summary>
    private void OpenWorkers(int count, string sessionId, CancellationToken cancellationToken)
    {
        for (var n = 0; n < count; n++)
        {
            // The slot is reserved before the worker starts. For example, with IdleWorkers 16, 15
            // idle and count 3, the first increment reaches 16 and a worker starts; the second
            // reaches 17, is undone, and the loop stops.
            if (Interlocked.Increment(ref _idleWorkers) > _tunnel.IdleWorkers)
            {
                Interlocked.Decrement(ref _idleWorkers);
                return;
            }

            // CancellationToken.None makes sure the worker task starts, so its finally always
            // releases the reserved slot.
            _ = Task.Run(() => RunWorkerAsync(sessionId, cancellationToken), CancellationToken.None);
        }
    }

    private async Task RunWorkerAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Makes sure the slot is released exactly once: by the decrement on assignment, or by the
        // finally if the worker never gets one.
        var idle = true;
        try
        {
            var (client, stream) = await TunnelClient.ConnectAsync(_tunnel, cancellationToken);
            using (client)
            await using (stream)
            await using (cancellationToken.Register(client.Dispose))
            {
                await Protocol.WriteByteAsync(stream, Protocol.WorkerHello, cancellationToken);
                await Protocol.WriteStringAsync(stream, _tunnel.ApiKey, cancellationToken);
                await Protocol.WriteStringAsync(stream, sessionId, cancellationToken);
                // Any other reply closes the worker quietly; the finally gives its slot back.
                if (await Protocol.ReadByteAsync(stream, cancellationToken) != RouteListener.AssignTunnel)
                {
                    return;
                }

                idle = false;
                // Refills the pool after an assignment. For example, with ParkedWorkers 4 and 4
                // idle, one assignment leaves 3, which is less than 4, so one new worker opens.
                if (Interlocked.Decrement(ref _idleWorkers) < _tunnel.ParkedWorkers)
                {
                    OpenWorkers(1, sessionId, cancellationToken);
                }

                await ServeAssignmentAsync(stream, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
        }
        finally
        {
            if (idle)
            {
                Interlocked.Decrement(ref _idleWorkers);
            }
        }
    }

    /// <summary>Answers an AssignTunnel the way RouteListener reads it, then carries the connection.</summary>
    private async Task ServeAssignmentAsync(Stream worker, CancellationToken cancellationToken)
    {
        // AssignTunnel is followed by five strings: one that is ignored, the mode, the UDP port,
        // the UDP session id and the UDP session key. All of them must be read before answering.
        await Protocol.ReadStringAsync(worker, cancellationToken);
        var mode = await Protocol.ReadStringAsync(worker, cancellationToken);
        var udpPort = await Protocol.ReadStringAsync(worker, cancellationToken);
        var udpSessionId = await Protocol.ReadStringAsync(worker, cancellationToken);
        var udpSessionKey = await Protocol.ReadStringAsync(worker, cancellationToken);

        using var destination = new TcpClient { NoDelay = true };
        try
        {
            await destination.ConnectAsync(_tunnel.DestinationHost, _tunnel.DestinationPort, cancellationToken);
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"Tunnel {_tunnel.Name}: {_tunnel.DestinationHost}:{_tunnel.DestinationPort} unreachable: {ex.Message}");
            // The worker answers TunnelDeclined and ends without carrying data.
            await Protocol.WriteByteAsync(worker, RouteListener.TunnelDeclined, cancellationToken);
            return;
        }

        if (mode == "tcpUdp")
        {
            var sessionId = Guid.ParseExact(udpSessionId, "N");
            var sessionKey = Convert.FromBase64String(udpSessionKey);
            // The UDP peer targets the server host at the port given in the assignment, not at
            // UdpServerPort.
            await using var peer = await UdpClientPeer.ConnectAsync(_tunnel.ServerHost, int.Parse(udpPort));
            // If the handshake does not finish within 700 ms, the code falls through to plain TCP
            // below.
            if (await UdpStreamTunnel.ConnectClientHandshakeAsync(peer, sessionId, sessionKey, UdpHelloTimeout, cancellationToken))
            {
                await Protocol.WriteByteAsync(worker, RouteListener.TunnelUdpReady, cancellationToken);
                await UdpStreamTunnel.PumpAsync(destination.GetStream(), peer, sessionId, sessionKey, cancellationToken, _ => { }, _ => { });
                return;
            }
        }

        // Used for every mode other than tcpUdp, and as the fallback when UDP fails: the data then
        // flows over this worker connection.
        await Protocol.WriteByteAsync(worker, RouteListener.TunnelAccepted, cancellationToken);
        await TunnelPipe.PumpStreamsAsync(destination.GetStream(), worker, _ => { }, _ => { }, cancellationToken);
    }
}
