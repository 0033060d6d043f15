using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetUtil;

/// <summary>
/// The P2P rendezvous: a P2P target connects with a provider key and waits for offers; a P2P
/// listener asks with a client key for a session to that target. Both get the session id and key
/// over TCP, learn their own and each other's UDP endpoint from the server's UDP port, and then
/// talk directly.
/// </summary>
internal sealed partial class TunnelServer
{
    private static readonly TimeSpan P2pSessionLifetime = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<string, P2pTarget> _p2pTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, P2pSession> _p2pSessions = new();
    private long _p2pRequested;
    private long _p2pEstablished;
    private long _p2pFailed;

    private sealed class P2pTarget
    {
        public P2pTarget(string route, TcpClient client)
        {
            Route = route;
            Client = client;
            Snapshot = new(route, client.Client.RemoteEndPoint?.ToString() ?? "", DateTimeOffset.UtcNow);
        }

        public string Route { get; }
        public TcpClient Client { get; }
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
        public P2pTargetSnapshot Snapshot { get; }
    }

    /// <summary>A session's key and the UDP endpoints seen for its two roles: 0 the target, 1 the listener.</summary>
    private sealed class P2pSession
    {
        public P2pSession(byte[] key)
        {
            Key = key;
        }

        public byte[] Key { get; }
        public IPEndPoint?[] Endpoints { get; } = new IPEndPoint?[2];
    }

    private IReadOnlyList<P2pTargetSnapshot> P2pTargetSnapshots() => _p2pTargets.Values.Select(x => x.Snapshot).ToList();

    private P2pCountersSnapshot P2pCounters() => new(Interlocked.Read(ref _p2pRequested), Interlocked.Read(ref _p2pEstablished), Interlocked.Read(ref _p2pFailed));

    private string? P2pRouteOfProviderKey(string apiKey)
        => _config.FindP2pProviderRoute(apiKey)?.Name ?? _config.FindP2pRouteByProviderApiKey(apiKey)?.Name;

    private string? P2pRouteOfClientKey(string apiKey)
        => _config.FindP2pClientRoute(apiKey)?.Name ?? _config.FindP2pRouteByClientApiKey(apiKey)?.Name;

    private async Task<bool> HandleP2pConnectionAsync(byte kind, TcpClient client, NetworkStream stream, string apiKey, string name, CancellationToken cancellationToken)
    {
        if (kind == Protocol.P2pTargetHello)
        {
            await RunP2pTargetAsync(client, stream, apiKey, name, cancellationToken);
            return true;
        }

        if (kind == Protocol.P2pConnect)
        {
            await RunP2pRequestAsync(client, stream, apiKey, name, cancellationToken);
            return true;
        }

        return false;
    }

    private async Task RunP2pTargetAsync(TcpClient client, NetworkStream stream, string apiKey, string name, CancellationToken cancellationToken)
    {
        using (client)
        {
            var route = P2pRouteOfProviderKey(apiKey);
            if (route is null)
            {
                await RefuseAsync(stream, "Unknown P2P provider API key.", cancellationToken);
                return;
            }

            var target = new P2pTarget(route, client);
            _p2pTargets[route] = target;
            Console.WriteLine($"P2P target {target.Snapshot.RemoteEndPoint} ({name}) offers route {route}");
            try
            {
                await Protocol.WriteByteAsync(stream, Protocol.HelloAccepted, cancellationToken);
                while (await stream.ReadAsync(new byte[1], cancellationToken) > 0)
                {
                }
            }
            finally
            {
                _p2pTargets.TryRemove(new KeyValuePair<string, P2pTarget>(route, target));
                Console.WriteLine($"P2P target {target.Snapshot.RemoteEndPoint} left route {route}");
            }
        }
    }

    private async Task RunP2pRequestAsync(TcpClient client, NetworkStream stream, string apiKey, string name, CancellationToken cancellationToken)
    {
        using (client)
        {
            Interlocked.Increment(ref _p2pRequested);
            var route = P2pRouteOfClientKey(apiKey);
            if (route is null || !_p2pTargets.TryGetValue(route, out var target))
            {
                Interlocked.Increment(ref _p2pFailed);
                await RefuseAsync(stream, route is null ? "Unknown P2P client API key." : $"No P2P target is connected for {route}.", cancellationToken);
                return;
            }

            var sessionId = Guid.NewGuid();
            var session = new P2pSession(UdpStreamTunnel.GenerateSessionKey());
            var key = Convert.ToBase64String(session.Key);
            _p2pSessions[sessionId] = session;
            var established = false;
            try
            {
                await target.WriteLock.WaitAsync(cancellationToken);
                try
                {
                    var targetStream = target.Client.GetStream();
                    await Protocol.WriteByteAsync(targetStream, Protocol.P2pOffer, cancellationToken);
                    await Protocol.WriteStringAsync(targetStream, sessionId.ToString("N"), cancellationToken);
                    await Protocol.WriteStringAsync(targetStream, key, cancellationToken);
                }
                finally
                {
                    target.WriteLock.Release();
                }

                await Protocol.WriteByteAsync(stream, Protocol.HelloAccepted, cancellationToken);
                await Protocol.WriteStringAsync(stream, sessionId.ToString("N"), cancellationToken);
                await Protocol.WriteStringAsync(stream, key, cancellationToken);
                Console.WriteLine($"P2P session {sessionId:N} for {name} to route {route}");

                // The listener reports whether the hello with the target succeeded.
                using var resultCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                resultCts.CancelAfter(P2pSessionLifetime);
                established = await Protocol.ReadByteAsync(stream, resultCts.Token) == RouteListener.TunnelUdpReady;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException)
            {
            }
            finally
            {
                _p2pSessions.TryRemove(sessionId, out _);
                Interlocked.Increment(ref established ? ref _p2pEstablished : ref _p2pFailed);
            }
        }
    }

    private static async Task RefuseAsync(NetworkStream stream, string message, CancellationToken cancellationToken)
    {
        Console.WriteLine("P2P refused: " + message);
        await Protocol.WriteByteAsync(stream, Protocol.HelloRejected, cancellationToken);
        await Protocol.WriteStringAsync(stream, message, cancellationToken);
    }

    /// <summary>Answers a P2P Discover with the endpoint it came from and the other side's, once seen.</summary>
    private ValueTask<byte[]?> HandleExternalPacketAsync(byte[] packet, IPEndPoint from, CancellationToken cancellationToken)
    {
        if (!UdpStreamTunnel.TryReadSessionId(packet, out var sessionId)
            || !_p2pSessions.TryGetValue(sessionId, out var session)
            || UdpStreamTunnel.Open(packet, sessionId, session.Key) is not (UdpStreamTunnel.Discover, var role and (0 or 1), _))
        {
            return ValueTask.FromResult<byte[]?>(null);
        }

        IPEndPoint? other;
        lock (session)
        {
            session.Endpoints[role] = from;
            other = session.Endpoints[1 - role];
        }

        var payload = Encoding.UTF8.GetBytes($"{from}\n{other}");
        return ValueTask.FromResult<byte[]?>(UdpStreamTunnel.Seal(sessionId, session.Key, UdpStreamTunnel.DiscoverReply, role, payload));
    }
}
