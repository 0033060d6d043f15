/*
 * Captures one route's settings, running state, connection counts and byte totals as a single
 * immutable positional record, read together at one moment.
 */
using System.Net.Sockets;

namespace NetUtil;

/// <summary>
/// Record equality compares every field, so two snapshots differing only in counters are unequal.
/// </summary>
public sealed record RouteSnapshot(
    string Name,
    string ApiKey,
    string ApiKeyPrefix,
    bool AllowP2p,
    string P2pClientApiKey,
    string P2pClientApiKeyPrefix,
    int RemotePort,
    BindMode BindMode,
    TunnelTransportMode TransportMode,
    string ListenAddress,
    string Description,
    bool IsRunning,
    int ActiveConnections,
    int TcpConnectionsStarted,
    int UdpConnectionsStarted,
    long UploadBytes,
    long DownloadBytes,
    int DesiredWorkers);
