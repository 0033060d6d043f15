/*
 * Runs one shared UDP socket for many tunnel sessions on the server side. After Start, a
 * background loop reads each datagram and routes it to the registered session whose id it carries.
 * Any other datagram goes to an optional external handler, and a non-null reply from that handler
 * is sent back to the sender. Each session queues its datagrams for a single reader and sends
 * through the shared socket to the endpoint its sealed datagrams last came from. Register must
 * precede traffic for an id, and Dispose stops the loop, closes the socket and disposes every
 * session.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace NetUtil;

internal sealed class UdpSessionManager : IDisposable
{
    private const int UdpBufferSize = 4 * 1024 * 1024;
    // Datagrams a session holds for its reader; more are dropped, as UDP may, and sent again.
    private const int SessionQueueSize = 4096;

    private readonly ConcurrentDictionary<Guid, UdpServerSession> _sessions = new();
    private readonly UdpClient _udp;
    /// <summary>
    /// Handles datagrams that match no registered session; it is awaited inside the receive loop,
    /// so a slow handler delays every session's traffic.
    /// </summary>
    private readonly Func<byte[], IPEndPoint, CancellationToken, ValueTask<byte[]?>>? _externalPacketHandler;
    /// <summary>
    /// Cancelled by Dispose; Start links it with the caller's token, so either one stops the
    /// receive loop.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private CancellationTokenSource? _linked;
    private Task? _receiveTask;

    public UdpSessionManager(
        IPAddress bindAddress,
        int port,
        Func<byte[], IPEndPoint, CancellationToken, ValueTask<byte[]?>>? externalPacketHandler = null)
    {
        _externalPacketHandler = externalPacketHandler;
        // Binding to port 0 lets the OS pick a port; Port reads the real one back from the bound
        // socket.
        _udp = new UdpClient(new IPEndPoint(bindAddress, port));
        _udp.Client.ReceiveBufferSize = UdpBufferSize;
        _udp.Client.SendBufferSize = UdpBufferSize;
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    }

    public int Port { get; }

    public void Start(CancellationToken cancellationToken)
    {
        _linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
        var token = _linked.Token;
        // CancellationToken.None keeps Task.Run from skipping the loop when the token is already
        // cancelled; in that case the loop's own check exits at once.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(token), CancellationToken.None);
    }

    public UdpServerSession Register(Guid sessionId, byte[] sessionKey)
    {
        var session = new UdpServerSession(this, sessionId, sessionKey);
        // TryAdd fails for an id already present, so a live session is never silently replaced.
        if (!_sessions.TryAdd(sessionId, session))
        {
            throw new InvalidOperationException($"Duplicate UDP session id: {sessionId:N}");
        }

        return session;
    }

    public void Dispose()
    {
        // Cancelling and then disposing the socket ends a pending ReceiveAsync, so the loop leaves
        // through its cancellation or disposal catch.
        _closed.Cancel();
        _udp.Dispose();
        foreach (var session in _sessions.Values)
        {
            // Each session's Dispose also removes it from _sessions, which ConcurrentDictionary
            // allows during this enumeration.
            session.Dispose();
        }

        _sessions.Clear();
        _linked?.Dispose();
        _closed.Dispose();
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await _udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // Datagrams without a readable id, or with an unregistered one, fall through to
                // the external handler, or are dropped when there is none.
                if (UdpStreamTunnel.TryReadSessionId(result.Buffer, out var sessionId)
                    && _sessions.TryGetValue(sessionId, out var session))
                {
                    session.Deliver(result.Buffer, result.RemoteEndPoint);
                    continue;
                }

                if (_externalPacketHandler is not null)
                {
                    var response = await _externalPacketHandler(result.Buffer, result.RemoteEndPoint, cancellationToken)
                        .ConfigureAwait(false);
                    if (response is not null)
                    {
                        await _udp.SendAsync(response, result.RemoteEndPoint, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (cancellationToken.IsCancellationRequested)
            {
                // A socket error that happens while the token is cancelled is treated as shutdown,
                // not as a fault.
                Console.WriteLine($"UDP listener stopped: {ex.Message}");
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by the external handler, is logged, and
                // the loop keeps receiving.
                Console.WriteLine($"UDP receive error: {ex.Message}");
            }
        }
    }

    private void Unregister(Guid sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
    }

    /// <summary>
    /// Sessions send through this one socket, so replies leave from the port that clients sent to.
    /// </summary>
    private async ValueTask SendAsync(byte[] packet, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        await _udp.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
    }

    internal sealed class UdpServerSession : IUdpPacketPeer
    {
        private readonly UdpSessionManager _manager;
        /// <summary>
        /// Once 4096 datagrams wait unread, newly delivered ones are discarded, so the shared
        /// receive loop never blocks on one slow session.
        /// </summary>
        private readonly System.Threading.Channels.Channel<byte[]> _receive = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(SessionQueueSize)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false
        });
        /// <summary>
        /// Null until the first sealed datagram arrives; after that it is the address that replies
        /// go to.
        /// </summary>
        private IPEndPoint? _remoteEndpoint;
        private int _disposed;

        public UdpServerSession(UdpSessionManager manager, Guid sessionId, byte[] sessionKey)
        {
            _manager = manager;
            SessionId = sessionId;
            SessionKey = sessionKey;
        }

        public Guid SessionId { get; }
        public byte[] SessionKey { get; }

        /// <summary>
        /// Fails before any datagram has been delivered, because there is no address to reply to
        /// yet.
        /// </summary>
        public ValueTask SendAsync(byte[] packet, CancellationToken cancellationToken)
        {
            var endpoint = Volatile.Read(ref _remoteEndpoint) ?? throw new InvalidOperationException("UDP session has no remote endpoint yet.");
            return _manager.SendAsync(packet, endpoint, cancellationToken);
        }

        public async ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken)
        {
            return await _receive.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }

        public void Dispose()
        {
            // The exchange makes the teardown run once, even if both the session's owner and the
            // manager dispose it.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _manager.Unregister(SessionId);
            // Completing the writer lets the reader drain queued datagrams, after which ReadAsync
            // throws ChannelClosedException.
            _receive.Writer.TryComplete();
        }

        internal void Deliver(byte[] packet, IPEndPoint endpoint)
        {
            // Only a datagram sealed with the session key may move the reply endpoint. From the
            // current endpoint the reader checks the seal, so it is not checked twice here.
            if (!endpoint.Equals(Volatile.Read(ref _remoteEndpoint))
                && UdpStreamTunnel.Open(packet, SessionId, SessionKey) is null)
            {
                return;
            }

            // Example: the first datagram arrives from A while the endpoint is null, so Equals
            // fails and the seal is checked; if it opens, replies now go to A. A later unsealed
            // datagram from B is dropped, while one from A is queued unchecked.
            Volatile.Write(ref _remoteEndpoint, endpoint);
            // The full datagram is queued as received; it is lost if the queue is full or the
            // session has been disposed.
            _receive.Writer.TryWrite(packet);
        }
    }
}
