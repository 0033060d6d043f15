/*
 * Tests the UDP stream tunnel on its own. In the first test, two in-memory peers joined by
 * channels drop some first-time packets, complete the handshake, and then pump a pair of TCP
 * sockets each way. Data must arrive whole and in order in both directions, a half-close must
 * carry across, and a forged datagram must change nothing. The second test uses a real
 * UdpSessionManager: a registered session must answer only the sender that sealed with its key,
 * while a datagram matching no session goes to the manager's callback.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace NetUtil.Tests;

public class UdpStreamTunnelTests
{
    /// <summary>
    /// One end of an in-memory datagram link that drops a fifth of the packets it sends for the
    /// first time; a packet sent again (a retransmission, a repeated last Ack) arrives.
    /// </summary>
    private sealed class LossyPeer(Channel<byte[]> inbox, Channel<byte[]> outbox, int seed) : IUdpPacketPeer
    {
        /// <summary>
        /// The fixed seed makes each peer's losses repeat from run to run. Next(5) == 0 drops about
        /// one first send in five.
        /// </summary>
        private readonly Random _loss = new(seed);
        /// <summary>
        /// Packets are keyed by their Base64 text, so an identical packet sent again is never
        /// dropped.
        /// </summary>
        private readonly HashSet<string> _sent = new();

        public ValueTask SendAsync(byte[] packet, CancellationToken cancellationToken)
        {
            bool lost;
            // The lock guards both the Random and the HashSet, neither of which is thread-safe.
            lock (_loss) lost = _sent.Add(Convert.ToBase64String(packet)) && _loss.Next(5) == 0;
            if (!lost) outbox.Writer.TryWrite(packet);
            return ValueTask.CompletedTask;
        }

        public ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken) => inbox.Reader.ReadAsync(cancellationToken);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns both ends of one loopback TCP connection. Outer is the socket the test writes and
    /// reads, and Inner is the accepted end, wrapped as the stream a pump works on.
    /// </summary>
    private static async Task<(Socket Outer, NetworkStream Inner)> SocketPairAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var outer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await outer.ConnectAsync(listener.LocalEndpoint);
        return (outer, new NetworkStream(await listener.AcceptSocketAsync(), ownsSocket: true));
    }

    [Fact]
    public async Task StreamsArriveWholeInOrderBothWaysDespiteLossAndForgedPackets()
    {
        // peerA reads toA and writes toB, and peerB the reverse, so each channel carries one
        // direction.
        var toB = Channel.CreateUnbounded<byte[]>();
        var toA = Channel.CreateUnbounded<byte[]>();
        var sessionId = Guid.NewGuid();
        var key = UdpStreamTunnel.GenerateSessionKey();
        var (outerA, innerA) = await SocketPairAsync();
        var (outerB, innerB) = await SocketPairAsync();
        var peerA = new LossyPeer(toA, toB, 1);
        var peerB = new LossyPeer(toB, toA, 2);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The server side starts first without being awaited, so it is already waiting when the
        // client's first packet comes; both sides must return true.
        var server = UdpStreamTunnel.AcceptServerHandshakeAsync(peerB, sessionId, key, TimeSpan.FromSeconds(5), timeout.Token);
        Assert.True(await UdpStreamTunnel.ConnectClientHandshakeAsync(peerA, sessionId, key, TimeSpan.FromSeconds(5), timeout.Token));
        Assert.True(await server);

        // A datagram of this session under another key must be ignored, not delivered.
        var forged = new byte[60];
        // Bytes 1 to 16 carry the session id, so the datagram names this session, but it is not
        // made by Seal with the session key.
        forged[0] = 0x4E;
        sessionId.TryWriteBytes(forged.AsSpan(1, 16));
        forged[17] = 3;
        toB.Writer.TryWrite(forged);

        // The callbacks add up the byte counts the pumps report; both totals must equal the
        // 2,000,000 bytes sent.
        long sentA = 0, receivedB = 0;
        var pumpA = UdpStreamTunnel.PumpAsync(innerA, peerA, sessionId, key, timeout.Token, x => sentA += x, _ => { });
        var pumpB = UdpStreamTunnel.PumpAsync(innerB, peerB, sessionId, key, timeout.Token, _ => { }, x => receivedB += x);
        var data = RandomNumberGenerator.GetBytes(2_000_000);
        // Wrapped now so A's reply can be read after its send side is shut.
        var streamA = new NetworkStream(outerA);
        await outerA.SendAsync(data);
        // Half-closing A must reach B as end of stream, while the other direction stays open.
        outerA.Shutdown(SocketShutdown.Send);

        // A's end of sending reaches B as the end of its stream; B's answer still goes back.
        var received = new MemoryStream();
        // Reading B to the end before replying checks that A's end of sending arrived without
        // closing B's own sending side.
        await new NetworkStream(outerB).CopyToAsync(received, timeout.Token);
        Assert.Equal(data, received.ToArray());
        var reply = RandomNumberGenerator.GetBytes(100_000);
        await outerB.SendAsync(reply);
        outerB.Shutdown(SocketShutdown.Send);
        var replied = new MemoryStream();
        await streamA.CopyToAsync(replied, timeout.Token);
        // Both pumps must end once both directions have been closed.
        await Task.WhenAll(pumpA, pumpB);
        Assert.Equal(reply, replied.ToArray());
        Assert.Equal(data.Length, sentA);
        Assert.Equal(data.Length, receivedB);
    }

    [Fact]
    public async Task ServerSessionAnswersOnlyTheSenderThatHoldsItsKey()
    {
        var sessionId = Guid.NewGuid();
        var key = UdpStreamTunnel.GenerateSessionKey();
        var otherProcessed = new TaskCompletionSource();
        // The callback marks that the manager handled a datagram no registered session took, and
        // returns null.
        using var manager = new UdpSessionManager(IPAddress.Loopback, 0, (_, _, _) =>
        {
            otherProcessed.TrySetResult();
            return ValueTask.FromResult<byte[]?>(null);
        });
        manager.Start(CancellationToken.None);
        // Register binds the session id and key to the session object, which then serves as the
        // handshake peer.
        await using var session = manager.Register(sessionId, key);
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The manager was started on port 0, so Port gives the port the OS chose.
        var server = new IPEndPoint(IPAddress.Loopback, manager.Port);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var accept = UdpStreamTunnel.AcceptServerHandshakeAsync(session, sessionId, key, TimeSpan.FromSeconds(10), timeout.Token);
        // A datagram sealed with the right key completes the accept.
        await client.SendAsync(UdpStreamTunnel.Seal(sessionId, key, 1, 0, default), server);
        Assert.True(await accept);
        // Consumes the server's handshake answer, so the later receive sees only the reply.
        await client.ReceiveAsync(timeout.Token);

        // A datagram naming the session under another key, then one that is no session's: once
        // the second has been handled, the first has been too.
        await stranger.SendAsync(UdpStreamTunnel.Seal(sessionId, UdpStreamTunnel.GenerateSessionKey(), 3, 0, [1]), server);
        // A single zero byte matches no session, so it reaches the callback.
        await stranger.SendAsync(new byte[1], server);
        // Datagrams are handled in arrival order, so once the callback has run the forged one has
        // been dealt with too.
        await otherProcessed.Task.WaitAsync(timeout.Token);

        var reply = UdpStreamTunnel.Seal(sessionId, key, 3, 0, [2]);
        await session.SendAsync(reply, timeout.Token);
        // The session's reply must reach the address that completed the handshake.
        Assert.Equal(reply, (await client.ReceiveAsync(timeout.Token)).Buffer);
        // The stranger got nothing, so the datagram under the wrong key did not take over the
        // session's replies.
        Assert.Equal(0, stranger.Available);
    }
}
