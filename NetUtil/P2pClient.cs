/*
 * Runs the two client ends of a P2P session. A P2pTargetAgent keeps a control connection open
 * through TunnelClient.KeepConnectedAsync, says hello, then reads offers and serves each one on
 * its own task: it connects to the destination, opens a UDP path as role 0, accepts the handshake
 * and pumps data. A P2pListenerAgent accepts local TCP connections, and for each one it opens a
 * separate server connection, says hello with P2pConnect and reads a session id and key. It then
 * opens the path as role 1, runs the client handshake, reports ready or declined to the server and
 * pumps. P2pRendezvous holds the hello and path-opening steps that both agents share.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetUtil;

/// <summary>A P2P target: keeps a connection to the server and serves each session it is offered.</summary>
internal sealed class P2pTargetAgent
{
    private readonly P2pTargetConfig _target;

    public P2pTargetAgent(P2pTargetConfig target)
    {
        _target = target;
    }

    /// <summary>
    /// The returned task runs sessions one after another, waiting ReconnectDelayMs after each end,
    /// until the token is cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
        => TunnelClient.KeepConnectedAsync(_target, RunSessionAsync, cancellationToken);

    private async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        var (client, stream) = await TunnelClient.ConnectAsync(_target, cancellationToken);
        using (client)
        await using (stream)
        {
            await P2pRendezvous.HelloAsync(stream, Protocol.P2pTargetHello, _target, cancellationToken);
            Console.WriteLine($"P2P target {_target.Name} connected to {_target.ServerHost}:{_target.ServerPort}");
            while (true)
            {
                // Each offer is a P2pOffer byte followed by two strings: the session id as 32 hex
                // digits ("N" format) and the session key in base64.
                if (await Protocol.ReadByteAsync(stream, cancellationToken) != Protocol.P2pOffer)
                {
                    throw new InvalidOperationException("Unexpected P2P message.");
                }

                // A malformed id or key throws out of this method; KeepConnectedAsync logs it and
                // connects again.
                var sessionId = Guid.ParseExact(await Protocol.ReadStringAsync(stream, cancellationToken), "N");
                var sessionKey = Convert.FromBase64String(await Protocol.ReadStringAsync(stream, cancellationToken));
                // The loop does not wait for the session, so it can read the next offer at once.
                // Sessions are not tracked and run on the outer token, so they can go on after
                // this control connection ends.
                _ = Task.Run(() => ServeAsync(sessionId, sessionKey, cancellationToken), CancellationToken.None);
            }
        }
    }

    private async Task ServeAsync(Guid sessionId, byte[] sessionKey, CancellationToken cancellationToken)
    {
        try
        {
            // The destination comes first: when it cannot be reached the listener's hello fails
            // and it closes the caller's connection.
            using var destination = new TcpClient { NoDelay = true };
            await destination.ConnectAsync(_target.DestinationHost, _target.DestinationPort, cancellationToken);
            // Each session uses a fresh UDP socket, so sessions never share a path.
            await using var peer = await UdpClientPeer.CreateAsync();
            // Role 0 marks the target. The handshake runs only when the path opened, and a failure
            // at either step ends the session here; the destination is closed by its using.
            if (!await P2pRendezvous.OpenPathAsync(peer, _target, sessionId, sessionKey, 0, cancellationToken)
                || !await UdpStreamTunnel.AcceptServerHandshakeAsync(peer, sessionId, sessionKey, P2pRendezvous.Timeout, cancellationToken))
            {
                Console.WriteLine($"P2P target {_target.Name}: session {sessionId:N} did not complete");
                return;
            }

            await UdpStreamTunnel.PumpAsync(destination.GetStream(), peer, sessionId, sessionKey, cancellationToken, _ => { }, _ => { });
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
        }
    }
}

/// <summary>A P2P listener: each connection it accepts is carried to the target over a P2P session.</summary>
internal sealed class P2pListenerAgent
{
    private readonly P2pListenerConfig _listener;

    public P2pListenerAgent(P2pListenerConfig listener)
    {
        _listener = listener;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // ListenHost has already passed IPAddress.TryParse in Validate. If Start fails, for
        // example because the port is in use, the exception ends this agent and, through
        // TunnelClient.RunAsync, the program.
        var socket = new TcpListener(IPAddress.Parse(_listener.ListenHost), _listener.ListenPort);
        socket.Start();
        Console.WriteLine($"P2P listener {_listener.Name} on {_listener.ListenHost}:{_listener.ListenPort}");
        try
        {
            while (true)
            {
                // When the token is cancelled the accept throws OperationCanceledException, which
                // ends the loop quietly; the finally then stops the socket.
                var inbound = await socket.AcceptTcpClientAsync(cancellationToken);
                inbound.NoDelay = true;
                // Each caller is handled on its own task with its own server connection, so one
                // slow rendezvous does not hold up the next accept.
                _ = Task.Run(() => HandleAsync(inbound, cancellationToken), CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            socket.Stop();
        }
    }

    private async Task HandleAsync(TcpClient inbound, CancellationToken cancellationToken)
    {
        // The caller's connection is closed on every path out, whether the session succeeded, was
        // declined or failed.
        using (inbound)
        {
            try
            {
                var (client, stream) = await TunnelClient.ConnectAsync(_listener, cancellationToken);
                using (client)
                await using (stream)
                {
                    await P2pRendezvous.HelloAsync(stream, Protocol.P2pConnect, _listener, cancellationToken);
                    var sessionId = Guid.ParseExact(await Protocol.ReadStringAsync(stream, cancellationToken), "N");
                    var sessionKey = Convert.FromBase64String(await Protocol.ReadStringAsync(stream, cancellationToken));
                    await using var peer = await UdpClientPeer.CreateAsync();
                    // Role 1 marks the listener. Because of &&, the handshake is tried only after
                    // the path opened.
                    var ready = await P2pRendezvous.OpenPathAsync(peer, _listener, sessionId, sessionKey, 1, cancellationToken)
                        && await UdpStreamTunnel.ConnectClientHandshakeAsync(peer, sessionId, sessionKey, P2pRendezvous.Timeout, cancellationToken);
                    // The verdict goes back to the server on the control stream before any data
                    // flows.
                    await Protocol.WriteByteAsync(stream, ready ? RouteListener.TunnelUdpReady : RouteListener.TunnelDeclined, cancellationToken);
                    if (ready)
                    {
                        await UdpStreamTunnel.PumpAsync(inbound.GetStream(), peer, sessionId, sessionKey, cancellationToken, _ => { }, _ => { });
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or InvalidOperationException or OperationCanceledException
                or System.Security.Authentication.AuthenticationException)
            {
                // Failures are logged with the listener's name; a refused hello arrives here as
                // InvalidOperationException carrying the server's reason.
                Console.WriteLine($"P2P listener {_listener.Name}: {ex.Message}");
            }
        }
    }
}

internal static class P2pRendezvous
{
    /// <summary>
    /// Bounds the whole discovery loop in OpenPathAsync and the UDP handshakes in both agents.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Introduces a P2P target or listener to the server; throws with the server's reason when refused.</summary>
    public static async Task HelloAsync(Stream stream, byte kind, ServerConnectionConfig config, CancellationToken cancellationToken)
    {
        await Protocol.WriteByteAsync(stream, kind, cancellationToken);
        await Protocol.WriteStringAsync(stream, config.ApiKey, cancellationToken);
        await Protocol.WriteStringAsync(stream, config.Name, cancellationToken);
        // Any reply other than HelloAccepted is followed by a reason string, which is read and put
        // into the exception.
        if (await Protocol.ReadByteAsync(stream, cancellationToken) != Protocol.HelloAccepted)
        {
            throw new InvalidOperationException("Server refused: " + await Protocol.ReadStringAsync(stream, cancellationToken));
        }
    }

    /// <summary>
    /// Learns the other side's UDP endpoint from the server's UDP port (role 0 the target, 1 the
    /// listener), sends it a first datagram to open the path, and connects the peer to it.
    /// </summary>
    public static async Task<bool> OpenPathAsync(UdpClientPeer peer, ServerConnectionConfig config, Guid sessionId, byte[] sessionKey, byte role, CancellationToken cancellationToken)
    {
        // Only IPv4 addresses are asked for, and the first one returned is used.
        var addresses = await Dns.GetHostAddressesAsync(config.ServerHost, AddressFamily.InterNetwork, cancellationToken);
        var server = new IPEndPoint(addresses[0], config.UdpServerPort);
        var discover = UdpStreamTunnel.Seal(sessionId, sessionKey, UdpStreamTunnel.Discover, role, default);
        // Discover is resent every 100 ms until a reply comes or the 5 s deadline passes, which is
        // about 50 attempts.
        var deadline = DateTime.UtcNow + Timeout;
        while (DateTime.UtcNow < deadline)
        {
            await peer.SendToAsync(discover, server, cancellationToken);
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptCts.CancelAfter(TimeSpan.FromMilliseconds(100));
            // When the 100 ms wait of one attempt runs out, the filter swallows the cancellation
            // and the next attempt begins; cancelling the outer token still propagates.
            try
            {
                while (true)
                {
                    var result = await peer.ReceiveResultAsync(attemptCts.Token);
                    // A datagram counts only if it comes from the server's endpoint, opens with
                    // this session's id and key as a DiscoverReply, and its second text line
                    // parses as an endpoint. Anything else is ignored while the attempt keeps
                    // waiting.
                    if (result.RemoteEndPoint.Equals(server)
                        && UdpStreamTunnel.Open(result.Buffer, sessionId, sessionKey) is (UdpStreamTunnel.DiscoverReply, _, var payload)
                        && IPEndPoint.TryParse(Encoding.UTF8.GetString(payload).Split('\n')[1], out var other))
                    {
                        // A datagram goes to the other side first to open the path; Connect then
                        // fixes the peer's remote endpoint to it.
                        await peer.SendToAsync(discover, other, cancellationToken);
                        peer.Connect(other);
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        // Reached only when no usable reply came before the deadline.
        return false;
    }
}
