using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace NetUtil;

/// <summary>
/// The framing of the TCP control and worker connections: a message kind is one byte, a string is
/// its UTF-8 length as two big-endian bytes followed by the bytes.
/// </summary>
internal static class Protocol
{
    public const byte ControlHello = 1;
    public const byte WorkerHello = 2;
    public const byte HelloAccepted = 3;
    public const byte HelloRejected = 4;
    public const byte P2pTargetHello = 5;
    public const byte P2pConnect = 6;
    public const byte P2pOffer = 7;
    public const byte WorkerRequest = 10;

    public static async ValueTask WriteByteAsync(Stream stream, byte value, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(new[] { value }, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask WriteStringAsync(Stream stream, string value, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > ushort.MaxValue) throw new ArgumentException("String too long for the protocol.", nameof(value));
        var frame = new byte[2 + bytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)bytes.Length);
        bytes.CopyTo(frame, 2);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<byte> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[1];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer[0];
    }

    public static async ValueTask<string> ReadStringAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[2];
        await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        var bytes = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(bytes);
    }
}

internal static class TunnelPipe
{
    /// <summary>Copies both ways between two TCP connections until both directions have ended.</summary>
    public static Task PumpTcpPairAsync(TcpClient first, TcpClient second, Action<int> firstToSecond, Action<int> secondToFirst, CancellationToken cancellationToken)
        => PumpStreamsAsync(first.GetStream(), second.GetStream(), firstToSecond, secondToFirst, cancellationToken);

    /// <summary>
    /// Copies both ways between two streams, reporting each chunk's size. The end of one direction
    /// is passed on as the end of sending, and the other direction goes on until it ends too; an
    /// error in either ends both.
    /// </summary>
    public static async Task PumpStreamsAsync(Stream first, Stream second, Action<int> firstToSecond, Action<int> secondToFirst, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await Task.WhenAll(CopyAsync(first, second, firstToSecond, cts), CopyAsync(second, first, secondToFirst, cts)).ConfigureAwait(false);
    }

    /// <summary>Tells the stream's far end that nothing more will be sent, while it may still send.</summary>
    public static async Task ShutdownSendAsync(Stream stream)
    {
        if (stream is SslStream tls)
        {
            await tls.ShutdownAsync().ConfigureAwait(false);
        }
        else if (stream is NetworkStream network)
        {
            network.Socket.Shutdown(SocketShutdown.Send);
        }
    }

    private static async Task CopyAsync(Stream source, Stream destination, Action<int> report, CancellationTokenSource cts)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    await ShutdownSendAsync(destination).ConfigureAwait(false);
                    return;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);
                report(read);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException)
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }
    }
}
