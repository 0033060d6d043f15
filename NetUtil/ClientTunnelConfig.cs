using System.Net;

namespace NetUtil;

/// <summary>How a client reaches the server: the part that tunnels, P2P targets and P2P listeners share.</summary>
public abstract class ServerConnectionConfig
{
    public string Name { get; set; } = "";
    public string ServerHost { get; set; } = "";
    public int ServerPort { get; set; } = 51234;
    public int UdpServerPort { get; set; }
    public string ApiKey { get; set; } = "";
    public int ReconnectDelayMs { get; set; } = 1000;
    public bool UseTls { get; set; }
    public string TlsServerName { get; set; } = "";

    protected void ValidateServer(string defaultName)
    {
        Require(ServerHost, nameof(ServerHost));
        Require(ApiKey, nameof(ApiKey));
        if (string.IsNullOrWhiteSpace(Name)) Name = defaultName;
        RequirePort(ServerPort, nameof(ServerPort));
        // 0 means unset: the UDP port beside the control port.
        if (UdpServerPort == 0) UdpServerPort = PortDefaults.Next(ServerPort);
        RequirePort(UdpServerPort, nameof(UdpServerPort));
    }

    protected static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is required.");
    }

    protected void RequirePort(int port, string name)
    {
        if (port is < IPEndPoint.MinPort or > IPEndPoint.MaxPort) throw new InvalidOperationException($"{Name}.{name} must be between 0 and 65535.");
    }
}

/// <summary>One tunnel: the server forwards a route's connections to DestinationHost:DestinationPort.</summary>
public sealed class ClientTunnelConfig : ServerConnectionConfig
{
    public string DestinationHost { get; set; } = "127.0.0.1";
    public int DestinationPort { get; set; }
    public int IdleWorkers { get; set; } = 16;
    public int ParkedWorkers { get; set; } = 4;

    public void Validate()
    {
        ValidateServer("tunnel-" + SecretText.Prefix(ApiKey).Replace(".", "", StringComparison.Ordinal));
        Require(DestinationHost, nameof(DestinationHost));
        RequirePort(DestinationPort, nameof(DestinationPort));
    }
}

/// <summary>A P2P target: offers DestinationHost:DestinationPort to P2P listeners, under a provider key.</summary>
public sealed class P2pTargetConfig : ServerConnectionConfig
{
    public string DestinationHost { get; set; } = "127.0.0.1";
    public int DestinationPort { get; set; }

    public void Validate()
    {
        ValidateServer("p2p-target-" + SecretText.Prefix(ApiKey).Replace(".", "", StringComparison.Ordinal));
        Require(DestinationHost, nameof(DestinationHost));
        RequirePort(DestinationPort, nameof(DestinationPort));
    }
}

/// <summary>A P2P listener: each connection on ListenHost:ListenPort reaches a target, under a P2P client key.</summary>
public sealed class P2pListenerConfig : ServerConnectionConfig
{
    public string ListenHost { get; set; } = "127.0.0.1";
    public int ListenPort { get; set; }

    public void Validate()
    {
        ValidateServer("p2p-listener-" + ListenPort);
        if (!System.Net.IPAddress.TryParse(ListenHost, out _)) throw new InvalidOperationException($"{Name}.{nameof(ListenHost)} is not an IP address: {ListenHost}");
        RequirePort(ListenPort, nameof(ListenPort));
    }
}
