/*
 * Wraps one UdpClient as a packet peer with enlarged socket buffers, created either unconnected or
 * connected to a host and port. A remote endpoint set later through Connect steers SendAsync and
 * makes ReceiveAsync discard datagrams from any other sender, while SendToAsync and
 * ReceiveResultAsync ignore it. That endpoint is read and written with Volatile so that senders,
 * receivers and Connect callers on other threads see the latest value.
 */
using System.Net;
using System.Net.Sockets;

namespace NetUtil;

internal sealed class UdpClientPeer : IUdpPacketPeer
{
    /// <summary>
    /// 4 * 1024 * 1024 bytes, 4 MiB, applied to both the receive and send buffers of every socket
    /// made here.
    /// </summary>
    private const int UdpBufferSize = 4 * 1024 * 1024;

    private readonly UdpClient _udp;
    private IPEndPoint? _remoteEndpoint;

    private UdpClientPeer(UdpClient udp)
    {
        _udp = udp;
    }

    public static Task<UdpClientPeer> CreateAsync()
    {
        var udp = new UdpClient();
        udp.Client.ReceiveBufferSize = UdpBufferSize;
        udp.Client.SendBufferSize = UdpBufferSize;
        return Task.FromResult(new UdpClientPeer(udp));
    }

    public static Task<UdpClientPeer> ConnectAsync(string host, int port)
    {
        var udp = new UdpClient();
        udp.Client.ReceiveBufferSize = UdpBufferSize;
        udp.Client.SendBufferSize = UdpBufferSize;
        try
        {
            // If Connect throws, for example because the host cannot be resolved, the socket is
            // disposed before rethrowing so it does not leak.
            udp.Connect(host, port);
        }
        catch
        {
            udp.Dispose();
            throw;
        }

        return Task.FromResult(new UdpClientPeer(udp));
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    public void Connect(IPEndPoint endpoint)
    {
        Volatile.Write(ref _remoteEndpoint, endpoint);
    }

    public async ValueTask SendAsync(byte[] packet, CancellationToken cancellationToken)
    {
        // With no endpoint set, the send goes to the default host given in ConnectAsync.
        var endpoint = Volatile.Read(ref _remoteEndpoint);
        if (endpoint is null)
        {
            await _udp.SendAsync(packet, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _udp.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask SendToAsync(byte[] packet, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        await _udp.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var result = await _udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            var endpoint = Volatile.Read(ref _remoteEndpoint);
            // Datagrams from other senders are dropped and the loop waits for the next one; only
            // cancellation or a socket error ends the wait.
            if (endpoint is null || endpoint.Equals(result.RemoteEndPoint))
            {
                return result.Buffer;
            }
        }
    }

    public async ValueTask<UdpReceiveResult> ReceiveResultAsync(CancellationToken cancellationToken)
    {
        return await _udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _udp.Dispose();
        return ValueTask.CompletedTask;
    }
}
