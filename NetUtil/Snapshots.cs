namespace NetUtil;

/// <summary>A connected client of a route, as the status shows it.</summary>
public sealed record ClientSnapshot(
    string Route,
    string RemoteEndPoint,
    DateTimeOffset ConnectedUtc,
    int IdleWorkers,
    int ActiveConnections);

/// <summary>A connected P2P target, as the status shows it.</summary>
public sealed record P2pTargetSnapshot(
    string Route,
    string RemoteEndPoint,
    DateTimeOffset ConnectedUtc);

public sealed record P2pCountersSnapshot(
    long SessionsRequested,
    long SessionsEstablished,
    long SessionsFailed);
