/*
 * Immutable point-in-time view of a server's listener bindings, admin name, API key count, routes,
 * clients and P2P state.
 */
namespace NetUtil;

public sealed record ServerStatusSnapshot(
    DateTimeOffset NowUtc,
    string ControlBind,
    int ControlPort,
    string UdpBind,
    int UdpPort,
    string DashboardBind,
    int DashboardPort,
    string AdminUsername,
    int ManagementApiKeyCount,
    IReadOnlyList<RouteSnapshot> Routes,
    IReadOnlyList<ClientSnapshot> Clients,
    IReadOnlyList<P2pTargetSnapshot> P2pTargets,
    P2pCountersSnapshot P2pCounters);
