using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetUtil;

/// <summary>Where a route listens: on every address, or on the loopback address only.</summary>
public enum BindMode
{
    Public,
    Loopback
}

/// <summary>How a route carries a connection: over a TCP worker, or over UDP when the hello succeeds.</summary>
public enum TunnelTransportMode
{
    Tcp,
    TcpUdp
}

/// <summary>The options the config files are read and written with: enums by camel-case name, indented.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}

public static class SecretText
{
    /// <summary>A short prefix of a key that is safe to log, e.g. "k3Zp..."; "" for "".</summary>
    public static string Prefix(string secret)
        => string.IsNullOrEmpty(secret) ? "" : secret[..Math.Min(4, secret.Length / 2)] + "...";
}

public static class PortDefaults
{
    /// <summary>The UDP port that goes with a control port: the next one.</summary>
    public static int Next(int port) => port + 1;
}

/// <summary>One end of a UDP session that sends and receives whole datagrams.</summary>
internal interface IUdpPacketPeer : IAsyncDisposable
{
    ValueTask SendAsync(byte[] packet, CancellationToken cancellationToken);
    ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken);
}
