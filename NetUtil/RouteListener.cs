/*
 * Accepts TCP connections on a route's listen port and pairs each one with a worker connection
 * from the client session that holds the route's API key, then relays bytes between them over TCP
 * or, when negotiated, a UDP session. Start opens the listener and runs the accept loop in the
 * background, and each accepted client gets its own task that waits up to ten seconds for a
 * worker, sends it an assignment message and reads its ack byte. Connection and traffic counters
 * are shared by those tasks through Interlocked and Volatile, start from the route config, and are
 * persisted through the server after each connection ends. Dispose stops accepting and cancels the
 * token that in-flight handlers share.
 */
using System.Net.Sockets;

namespace NetUtil;

internal sealed class RouteListener : IDisposable
{
    /// <summary>
    /// Message bytes on the worker stream: the server writes AssignTunnel, and the other three are
    /// acks it reads back from the worker.
    /// </summary>
    internal const byte AssignTunnel = 20;
    internal const byte TunnelAccepted = 21;
    internal const byte TunnelDeclined = 22;
    internal const byte TunnelUdpReady = 23;

    private readonly TunnelServer _server;
    /// <summary>
    /// Cancelled by Dispose; the accept loop links it with the server token, so either one stops
    /// accepting and cancels every handler started by that loop.
    /// </summary>
    private readonly CancellationTokenSource _acceptCts = new();
    private readonly CancellationToken _serverToken;
    private TcpListener? _listener;
    private Task? _acceptTask;
    /// <summary>
    /// Counts handlers currently inside HandleInboundAsync, including ones still waiting for a
    /// worker.
    /// </summary>
    private int _activeConnections;
    private int _tcpConnectionsStarted;
    private int _udpConnectionsStarted;
    private int _disposed;
    /// <summary>
    /// UTC tick count before which UDP is not offered; it starts at zero, so a TcpUdp route offers
    /// UDP right away.
    /// </summary>
    private long _udpDisabledUntilUtcTicks;
    private long _uploadBytes;
    private long _downloadBytes;

    public RouteListener(TunnelServer server, RouteConfig route, CancellationToken serverToken)
    {
        _server = server;
        _serverToken = serverToken;
        Route = route;
        // Counters are seeded from the stored totals, so the values later passed to
        // PersistRouteTraffic are cumulative rather than per run.
        _tcpConnectionsStarted = route.TcpConnectionsStarted;
        _udpConnectionsStarted = route.UdpConnectionsStarted;
        _uploadBytes = route.UploadBytes;
        _downloadBytes = route.DownloadBytes;
    }

    public RouteConfig Route { get; }
    public int ActiveConnections => Volatile.Read(ref _activeConnections);
    /// <summary>
    /// False before Start has run and after the accept loop has exited.
    /// </summary>
    public bool IsRunning => _acceptTask is { IsCompleted: false };

    public void Start()
    {
        _listener = new TcpListener(Route.ListenAddress, Route.RemotePort);
        _listener.Server.NoDelay = true;
        _listener.Start(1024);
        Console.WriteLine($"Route {Route.Name} listening on {Route.ListenAddress}:{Route.RemotePort} for API key {SecretText.Prefix(Route.ApiKey)}");
        // Task.Run keeps the accept loop off the caller's thread, so Start returns as soon as the
        // socket is listening.
        _acceptTask = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Each counter is read on its own, so a snapshot can mix values taken at slightly different
    /// moments.
    /// </summary>
    public RouteSnapshot Snapshot() => new(
        Route.Name,
        Route.ApiKey,
        SecretText.Prefix(Route.ApiKey),
        Route.AllowP2p,
        Route.P2pClientApiKey,
        SecretText.Prefix(Route.P2pClientApiKey),
        Route.RemotePort,
        Route.BindMode,
        Route.TransportMode,
        Route.ListenAddress.ToString(),
        Route.Description,
        IsRunning,
        ActiveConnections,
        Volatile.Read(ref _tcpConnectionsStarted),
        Volatile.Read(ref _udpConnectionsStarted),
        Interlocked.Read(ref _uploadBytes),
        Interlocked.Read(ref _downloadBytes),
        Route.WorkerPoolSize);

    public void Dispose()
    {
        // The exchange lets only the first of any number of concurrent or repeated calls do the
        // teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _acceptCts.Cancel();
            // Stopping the listener makes a pending AcceptTcpClientAsync fail, and the loop's
            // catch blocks then break out.
            _listener?.Stop();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }

        _acceptCts.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        using var acceptLoopCts = CancellationTokenSource.CreateLinkedTokenSource(_serverToken, _acceptCts.Token);
        var token = acceptLoopCts.Token;
        while (!token.IsCancellationRequested)
        {
            TcpClient? inbound = null;
            try
            {
                inbound = await _listener!.AcceptTcpClientAsync(token);
                inbound.NoDelay = true;
                // Each client is handled on its own task, started with CancellationToken.None so
                // it always runs and always disposes the client, even if the token is already
                // cancelled.
                _ = Task.Run(() => HandleInboundAsync(inbound, token), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                inbound?.Close();
                break;
            }
            catch (ObjectDisposedException)
            {
                inbound?.Close();
                break;
            }
            catch (SocketException ex) when (token.IsCancellationRequested)
            {
                inbound?.Close();
                Console.WriteLine($"Route {Route.Name} listener stopped: {ex.Message}");
                break;
            }
            catch (Exception ex)
            {
                inbound?.Close();
                Console.WriteLine($"Route {Route.Name} accept error: {ex.Message}");
                // Backs off 250 ms after an unexpected accept error; ContinueWith swallows the
                // cancellation so a shutdown during the delay ends through the loop condition
                // instead of throwing.
                await Task.Delay(TimeSpan.FromMilliseconds(250), token).ContinueWith(_ => { }, CancellationToken.None);
            }
        }
    }

    private async Task HandleInboundAsync(TcpClient inbound, CancellationToken cancellationToken)
    {
        using (inbound)
        {
            Interlocked.Increment(ref _activeConnections);
            AssignedWorker? assignedWorker = null;
            ClientSession? session = null;
            var sessionConnectionStarted = false;
            try
            {
                // With no connected session for the API key, the client is closed straight away by
                // the using block.
                session = _server.GetSession(Route.ApiKey);
                if (session is null)
                {
                    return;
                }

                assignedWorker = await TakeAssignedWorkerAsync(session, cancellationToken);
                if (assignedWorker is null)
                {
                    return;
                }

                // Set only once a worker is in hand, because TakeAssignedWorkerAsync has already
                // called ConnectionStarted for it, and the finally block must balance exactly that
                // call.
                sessionConnectionStarted = true;

                if (assignedWorker.UseUdp)
                {
                    Interlocked.Increment(ref _udpConnectionsStarted);
                    // A UDP assignment must carry its session; the bytes relayed in both
                    // directions are counted through the same callbacks as TCP.
                    var udpSession = assignedWorker.UdpSession
                        ?? throw new InvalidOperationException("UDP assignment is missing its session.");

                    await UdpStreamTunnel.PumpAsync(
                        inbound.GetStream(),
                        udpSession,
                        udpSession.SessionId,
                        udpSession.SessionKey,
                        cancellationToken,
                        AddUploadBytes,
                        AddDownloadBytes);
                    return;
                }

                Interlocked.Increment(ref _tcpConnectionsStarted);
                await TunnelPipe.PumpTcpPairAsync(
                    inbound,
                    assignedWorker.Worker.Client,
                    AddUploadBytes,
                    AddDownloadBytes,
                    cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException)
            {
            }
            finally
            {
                // Releases the worker and any UDP session whether the relay ended normally, by
                // cancellation or by an I/O error.
                assignedWorker?.Dispose();
                if (sessionConnectionStarted)
                {
                    session?.ConnectionStopped();
                }
                Interlocked.Decrement(ref _activeConnections);
                // Totals are persisted after every handled connection, including those that never
                // got a worker.
                _server.PersistRouteTraffic(
                    Route.Name,
                    Volatile.Read(ref _tcpConnectionsStarted),
                    Volatile.Read(ref _udpConnectionsStarted),
                    Interlocked.Read(ref _uploadBytes),
                    Interlocked.Read(ref _downloadBytes));
            }
        }
    }

    /// <summary>
    /// Loops until a ten-second deadline or cancellation: it polls the session for an idle worker,
    /// asks the client for more workers when none is idle, sends each worker found an assignment
    /// under a timeout of at most three seconds, and returns it on a positive ack. A declined or
    /// failed worker is disposed and the loop tries again.
    /// </summary>
    private async Task<AssignedWorker?> TakeAssignedWorkerAsync(
        ClientSession session,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
        var nextWorkerRequestAtUtc = DateTimeOffset.MinValue;
        var firstAttempt = true;
        while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }

            // The first poll waits only 1 ms, so an idle worker is taken at once, and if there is
            // none a request for more goes out without a 100 ms delay.
            var attemptTimeout = TimeSpan.FromMilliseconds(firstAttempt ? 1 : 100);
            firstAttempt = false;
            var worker = await session.TakeWorkerAsync(attemptTimeout, cancellationToken);

            if (worker is null)
            {
                var nowUtc = DateTimeOffset.UtcNow;
                if (nowUtc >= nextWorkerRequestAtUtc)
                {
                    var untilDeadline = deadline - nowUtc;
                    // The request lifetime is capped at two seconds and at the time left; with 1.5
                    // s to the deadline it is 1.5 s, and with 8 s left it is 2 s.
                    var requestTtl = untilDeadline < TimeSpan.FromSeconds(2)
                        ? untilDeadline
                        : TimeSpan.FromSeconds(2);
                    if (requestTtl > TimeSpan.Zero &&
                        await session.RequestWorkerAsync(Route.WorkerPoolSize, requestTtl, cancellationToken))
                    {
                        // After a successful request no new one is sent until its lifetime has
                        // passed; after a failed one the next is allowed 250 ms later.
                        nextWorkerRequestAtUtc = nowUtc + requestTtl;
                    }
                    else
                    {
                        nextWorkerRequestAtUtc = nowUtc.AddMilliseconds(250);
                    }
                }
                continue;
            }

            var workerRemaining = deadline - DateTimeOffset.UtcNow;
            if (workerRemaining <= TimeSpan.Zero)
            {
                worker.Dispose();
                return null;
            }

            UdpSessionManager.UdpServerSession? udpSession = null;
            using var assignmentCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The assignment exchange is limited to three seconds or the time left, whichever is
            // smaller; with 1.2 s left it gets 1.2 s.
            assignmentCts.CancelAfter(workerRemaining < TimeSpan.FromSeconds(3) ? workerRemaining : TimeSpan.FromSeconds(3));
            var assignmentToken = assignmentCts.Token;
            var sessionConnectionStarted = false;
            // When true, the finally block leaves the worker, the UDP session and the
            // ConnectionStarted count to the caller through AssignedWorker.
            var handoffToInbound = false;

            try
            {
                session.ConnectionStarted();
                sessionConnectionStarted = true;

                var sessionId = Guid.Empty;
                var sessionKey = Array.Empty<byte>();
                var useUdp = ShouldOfferUdp();
                if (!useUdp)
                {
                    // A TCP-only assignment still sends three empty fields, so it keeps the same
                    // six-field layout as the UDP offer.
                    await Protocol.WriteByteAsync(worker.Stream, AssignTunnel, assignmentToken);
                    await Protocol.WriteStringAsync(worker.Stream, Route.Name, assignmentToken);
                    await Protocol.WriteStringAsync(worker.Stream, "tcp", assignmentToken);
                    await Protocol.WriteStringAsync(worker.Stream, "", assignmentToken);
                    await Protocol.WriteStringAsync(worker.Stream, "", assignmentToken);
                    await Protocol.WriteStringAsync(worker.Stream, "", assignmentToken);

                    var tcpAck = await Protocol.ReadByteAsync(worker.Stream, assignmentToken);
                    if (tcpAck == TunnelAccepted)
                    {
                        handoffToInbound = true;
                        return new AssignedWorker(worker, null, useUdp: false);
                    }

                    if (tcpAck == TunnelDeclined)
                    {
                        // A decline clears the request throttle so the next empty poll asks for
                        // workers at once; continue still runs finally, which disposes this
                        // worker.
                        nextWorkerRequestAtUtc = DateTimeOffset.MinValue;
                        continue;
                    }

                    // This exception type is outside the catch filter, so it leaves the method
                    // after finally has disposed the worker.
                    throw new InvalidOperationException($"Unexpected worker ack: {tcpAck}");
                }

                sessionId = Guid.NewGuid();
                sessionKey = UdpStreamTunnel.GenerateSessionKey();
                // Registration can return null, in which case the offer falls back to "tcp" with
                // an empty session id and key.
                udpSession = _server.RegisterUdpSession(sessionId, sessionKey);
                useUdp = udpSession is not null;

                await Protocol.WriteByteAsync(worker.Stream, AssignTunnel, assignmentToken);
                await Protocol.WriteStringAsync(worker.Stream, Route.Name, assignmentToken);
                await Protocol.WriteStringAsync(worker.Stream, useUdp ? "tcpUdp" : "tcp", assignmentToken);
                await Protocol.WriteStringAsync(worker.Stream, _server.UdpPort.ToString(), assignmentToken);
                await Protocol.WriteStringAsync(worker.Stream, useUdp ? sessionId.ToString("N") : "", assignmentToken);
                await Protocol.WriteStringAsync(worker.Stream, useUdp ? Convert.ToBase64String(sessionKey) : "", assignmentToken);

                var udpReady = false;
                byte ack;
                if (useUdp && udpSession is not null)
                {
                    Console.WriteLine($"Route {Route.Name} offered UDP session {sessionId:N} on port {_server.UdpPort}");
                    using var udpHandshakeCts = CancellationTokenSource.CreateLinkedTokenSource(assignmentToken);
                    var udpHandshakeTask = UdpStreamTunnel.AcceptServerHandshakeAsync(
                        udpSession,
                        sessionId,
                        sessionKey,
                        TimeSpan.FromMilliseconds(900),
                        udpHandshakeCts.Token);
                    // Races the server side of the UDP hello, limited to 900 ms, against the
                    // worker's ack byte.
                    var ackTask = Protocol.ReadByteAsync(worker.Stream, assignmentToken).AsTask();
                    var completed = await Task.WhenAny(udpHandshakeTask, ackTask);
                    if (completed == ackTask)
                    {
                        // If the ack arrives first, the handshake is cancelled and udpReady stays
                        // false, so the UDP path cannot be chosen even if the ack is
                        // TunnelUdpReady.
                        ack = await ackTask;
                        await udpHandshakeCts.CancelAsync();
                        await IgnoreHandshakeShutdownAsync(udpHandshakeTask);
                    }
                    else
                    {
                        // If the handshake finishes first, its result is kept and the ack is still
                        // awaited before deciding.
                        udpReady = await udpHandshakeTask;
                        if (!udpReady)
                        {
                            Console.WriteLine($"Route {Route.Name} UDP session {sessionId:N} did not complete hello; falling back to TCP");
                        }
                        ack = await ackTask;
                    }

                    if (!udpReady)
                    {
                        await udpHandshakeCts.CancelAsync();
                    }
                }
                else
                {
                    ack = await Protocol.ReadByteAsync(worker.Stream, assignmentToken);
                }

                // UDP is used only when the worker reports TunnelUdpReady and the server-side
                // handshake also succeeded.
                if (ack == TunnelUdpReady && udpReady && udpSession is not null)
                {
                    Console.WriteLine($"Route {Route.Name} using UDP session {sessionId:N}");
                    handoffToInbound = true;
                    return new AssignedWorker(worker, udpSession, useUdp: true);
                }

                udpSession?.Dispose();
                udpSession = null;
                if (ack == TunnelAccepted)
                {
                    // A TCP fallback on a TcpUdp route stops UDP offers for 60 seconds for every
                    // connection on this route.
                    if (Route.TransportMode == TunnelTransportMode.TcpUdp)
                    {
                        SuppressUdpTemporarily();
                    }
                    Console.WriteLine($"Route {Route.Name} using TCP worker fallback");
                    handoffToInbound = true;
                    return new AssignedWorker(worker, null, useUdp: false);
                }

                // Any other ack, such as TunnelUdpReady without a completed handshake, discards
                // this worker and tries another.
                continue;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException)
            {
                // The assignment's own timeout also lands here as OperationCanceledException; the
                // loop retries with another worker, and a cancelled outer token ends it at the
                // loop condition.
                nextWorkerRequestAtUtc = DateTimeOffset.MinValue;
                continue;
            }
            finally
            {
                if (!handoffToInbound)
                {
                    udpSession?.Dispose();
                    if (sessionConnectionStarted)
                    {
                        session.ConnectionStopped();
                    }
                    worker.Dispose();
                }
            }
        }

        // Reached when the deadline passes or the token is cancelled.
        return null;
    }

    /// <summary>
    /// Awaits the cancelled handshake so its shutdown exceptions are observed and dropped; other
    /// exception types still propagate.
    /// </summary>
    private static async Task IgnoreHandshakeShutdownAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or SocketException)
        {
        }
    }

    private bool ShouldOfferUdp()
    {
        if (Route.TransportMode != TunnelTransportMode.TcpUdp)
        {
            return false;
        }

        var disabledUntil = Interlocked.Read(ref _udpDisabledUntilUtcTicks);
        // UDP is offered only in TcpUdp mode and once any suppression period has passed.
        return disabledUntil <= DateTime.UtcNow.Ticks;
    }

    private void SuppressUdpTemporarily()
    {
        Interlocked.Exchange(ref _udpDisabledUntilUtcTicks, DateTime.UtcNow.AddSeconds(60).Ticks);
    }

    /// <summary>
    /// Called by the relays for each chunk moved; many connections update the total at once, hence
    /// Interlocked.
    /// </summary>
    private void AddUploadBytes(int bytes)
    {
        Interlocked.Add(ref _uploadBytes, bytes);
    }

    private void AddDownloadBytes(int bytes)
    {
        Interlocked.Add(ref _downloadBytes, bytes);
    }
}

/// <summary>
/// Holds a worker handed off from assignment along with its optional UDP session; disposing it
/// releases both.
/// </summary>
internal sealed class AssignedWorker : IDisposable
{
    public AssignedWorker(
        WorkerConnection worker,
        UdpSessionManager.UdpServerSession? udpSession,
        bool useUdp)
    {
        Worker = worker;
        UdpSession = udpSession;
        UseUdp = useUdp;
    }

    public WorkerConnection Worker { get; }
    public UdpSessionManager.UdpServerSession? UdpSession { get; }
    public bool UseUdp { get; }

    public void Dispose()
    {
        UdpSession?.Dispose();
        Worker.Dispose();
    }
}
