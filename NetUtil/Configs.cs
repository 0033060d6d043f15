/*
 * Loads, checks and saves the JSON settings for the tunnel server and the tunnel client, and looks
 * up server routes by name or access key. ServerConfig holds RouteConfig and P2pRouteConfig lists,
 * and its Validate runs each entry's own Validate before checking names, ports and keys across
 * entries. Validate also moves legacy fields into their newer places and clears them, so that a
 * later Save leaves them out. ClientConfig.Validate can turn old single-tunnel settings into one
 * tunnel entry, and each of its getters runs Validate again before returning its list. Key
 * comparisons go through CryptographicOperations.FixedTimeEquals on UTF-8 bytes, and keys of
 * different lengths never match.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace NetUtil;

public sealed class ServerConfig
{
    public string ControlBind { get; set; } = "0.0.0.0";
    public int ControlPort { get; set; } = 51234;
    public string UdpBind { get; set; } = "0.0.0.0";
    public int UdpPort { get; set; } = 51235;
    public string DashboardBind { get; set; } = "127.0.0.1";
    public int DashboardPort { get; set; } = 61236;
    public string AdminUsername { get; set; } = "";
    public string AdminPassword { get; set; } = "";
    public List<string> ManagementApiKeys { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ApiKeys { get; set; }

    public List<RouteConfig> Routes { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<P2pRouteConfig>? P2pRoutes { get; set; } = new();

    /// <summary>
    /// Validate runs on each load, so every caller gets a checked and migrated config or an
    /// InvalidOperationException; a file holding the JSON literal null also throws here.
    /// </summary>
    public static ServerConfig Load(string path)
    {
        var config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), Json.Options)
            ?? throw new InvalidOperationException("Config file is empty: " + path);
        config.Validate();
        return config;
    }

    public void Save(string path)
    {
        // Path.GetFullPath is needed because GetDirectoryName returns an empty string for a bare
        // file name such as "server.json", and CreateDirectory would reject that.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var previousP2p = P2pRoutes;
        // An empty P2pRoutes list is set to null only while serializing, so the WhenWritingNull
        // attribute drops it from the file; the finally block puts the same list back even if the
        // write fails.
        if (P2pRoutes?.Count == 0)
        {
            P2pRoutes = null;
        }

        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json.Options));
        }
        finally
        {
            P2pRoutes = previousP2p;
        }
    }

    public void Validate()
    {
        RequirePort(ControlPort, nameof(ControlPort));
        RequirePort(UdpPort, nameof(UdpPort));
        RequirePort(DashboardPort, nameof(DashboardPort));
        Require(AdminUsername, nameof(AdminUsername));
        Require(AdminPassword, nameof(AdminPassword));
        // Migrates the legacy ApiKeys list only when no management keys exist yet; ApiKeys is then
        // always cleared so it is never written back.
        if (ManagementApiKeys.Count == 0 && ApiKeys is { Count: > 0 })
        {
            ManagementApiKeys = [.. ApiKeys];
        }

        ApiKeys = null;
        // P2pRoutes may be null here, either from an explicit JSON null or after an earlier Save,
        // so it is restored before the loops and checks below use it.
        P2pRoutes ??= new List<P2pRouteConfig>();
        if (!IPAddress.TryParse(ControlBind, out _)) throw new InvalidOperationException("Invalid ControlBind: " + ControlBind);
        if (!IPAddress.TryParse(UdpBind, out _)) throw new InvalidOperationException("Invalid UdpBind: " + UdpBind);
        if (!IPAddress.TryParse(DashboardBind, out _)) throw new InvalidOperationException("Invalid DashboardBind: " + DashboardBind);
        // Each entry's Validate runs before the duplicate checks because it may fill in a blank
        // Name or copy Token into ApiKey, and the checks must see those final values.
        foreach (var route in Routes)
        {
            route.Validate();
        }
        foreach (var route in P2pRoutes)
        {
            route.Validate();
        }

        // Route names are compared case-insensitively, so "Web" and "web" clash; the exception
        // reports the first group that has more than one entry.
        var duplicateName = Routes.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
        if (duplicateName != null) throw new InvalidOperationException("Duplicate route name: " + duplicateName.Key);
        var duplicateP2pName = P2pRoutes.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
        if (duplicateP2pName != null) throw new InvalidOperationException("Duplicate P2P route name: " + duplicateP2pName.Key);
        // Each route owns one remote port, so two routes with RemotePort 8080 are rejected even
        // when their bind modes differ.
        var duplicatePort = Routes.GroupBy(x => x.RemotePort).FirstOrDefault(x => x.Count() > 1);
        if (duplicatePort != null) throw new InvalidOperationException($"Duplicate remote port: {duplicatePort.Key}");
        // Keys are grouped with the default ordinal string comparer, and only a prefix from
        // SecretText.Prefix goes into the message, not the full key.
        var duplicateKey = Routes.GroupBy(x => x.ApiKey).FirstOrDefault(x => x.Count() > 1);
        if (duplicateKey != null) throw new InvalidOperationException("Duplicate tunnel API key: " + SecretText.Prefix(duplicateKey.Key));
        // Blank P2P client keys are skipped, because Validate has already cleared them on routes
        // without P2P, so many routes can share "".
        var duplicateP2pClientKey = Routes.Where(x => x.AllowP2p && !string.IsNullOrWhiteSpace(x.P2pClientApiKey))
            .GroupBy(x => x.P2pClientApiKey)
            .FirstOrDefault(x => x.Count() > 1);
        if (duplicateP2pClientKey != null) throw new InvalidOperationException("Duplicate P2P client API key: " + SecretText.Prefix(duplicateP2pClientKey.Key));
        // A P2P client key must not equal any route's tunnel key, or FindRouteByAnyAccessKey
        // could not tell the two roles apart. The comparison is ordinal, unlike route names.
        var tunnelKeys = Routes.Select(x => x.ApiKey).ToHashSet(StringComparer.Ordinal);
        var sameP2pClientKey = Routes.FirstOrDefault(x => x.AllowP2p
            && !string.IsNullOrWhiteSpace(x.P2pClientApiKey)
            && tunnelKeys.Contains(x.P2pClientApiKey));
        if (sameP2pClientKey != null) throw new InvalidOperationException("P2P client API key conflicts with a tunnel API key: " + SecretText.Prefix(sameP2pClientKey.P2pClientApiKey));
        // Provider keys must be unique across P2P routes, as FindP2pRouteByProviderApiKey returns
        // only the first match.
        var duplicateP2pProviderKey = P2pRoutes.GroupBy(x => x.ApiKey).FirstOrDefault(x => x.Count() > 1);
        if (duplicateP2pProviderKey != null) throw new InvalidOperationException("Duplicate P2P API key: " + SecretText.Prefix(duplicateP2pProviderKey.Key));
        var duplicateP2pAgentClientKey = P2pRoutes.Where(x => !string.IsNullOrWhiteSpace(x.ClientApiKey))
            .GroupBy(x => x.ClientApiKey)
            .FirstOrDefault(x => x.Count() > 1);
        if (duplicateP2pAgentClientKey != null) throw new InvalidOperationException("Duplicate P2P client API key: " + SecretText.Prefix(duplicateP2pAgentClientKey.Key));
        // Only explicit client keys are checked against provider keys; a route with a blank
        // ClientApiKey accepts its own provider key on purpose, see AcceptsClientApiKey.
        var explicitClientKeyRoutes = P2pRoutes.Where(x => !string.IsNullOrWhiteSpace(x.ClientApiKey));
        var providerKeySet = P2pRoutes.Select(x => x.ApiKey).ToHashSet(StringComparer.Ordinal);
        var p2pAgentSameAsProvider = explicitClientKeyRoutes.FirstOrDefault(x => providerKeySet.Contains(x.ClientApiKey));
        if (p2pAgentSameAsProvider != null) throw new InvalidOperationException("P2P client API key conflicts with a provider API key: " + SecretText.Prefix(p2pAgentSameAsProvider.ClientApiKey));
    }

    /// <summary>
    /// Name lookups use the same case-insensitive rule as the duplicate check, so at most one route
    /// can match.
    /// </summary>
    internal RouteConfig? FindRoute(string name)
        => Routes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The null fallback lets these lookups work on an instance whose Validate has not run.
    /// </summary>
    internal P2pRouteConfig? FindP2pRoute(string name)
        => (P2pRoutes ?? []).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    internal P2pRouteConfig? FindP2pRouteByProviderApiKey(string apiKey)
        => (P2pRoutes ?? []).FirstOrDefault(x => FixedEquals(x.ApiKey, apiKey));

    internal P2pRouteConfig? FindP2pRouteByClientApiKey(string apiKey)
        => (P2pRoutes ?? []).FirstOrDefault(x => x.AcceptsClientApiKey(apiKey));

    /// <summary>
    /// Finds a route by its tunnel key, but only when that route has P2P enabled; a matching key on
    /// a route without P2P gives null.
    /// </summary>
    internal RouteConfig? FindP2pProviderRoute(string apiKey)
        => Routes.FirstOrDefault(x => x.AllowP2p && FixedEquals(x.ApiKey, apiKey));

    internal RouteConfig? FindP2pClientRoute(string apiKey)
        => Routes.FirstOrDefault(x => x.AllowP2p && x.AcceptsP2pClientApiKey(apiKey));
    internal RouteConfig? FindRouteByApiKey(string apiKey)
        => Routes.FirstOrDefault(x => FixedEquals(x.ApiKey, apiKey));
    /// <summary>
    /// Matches either the tunnel key or the P2P client key of a route; Validate keeps these two key
    /// sets apart, so one key maps to one route in one role.
    /// </summary>
    internal RouteConfig? FindRouteByAnyAccessKey(string apiKey)
        => Routes.FirstOrDefault(x => FixedEquals(x.ApiKey, apiKey) || (x.AllowP2p && x.AcceptsP2pClientApiKey(apiKey)));

    public bool IsValidManagementApiKey(string apiKey)
        => ManagementApiKeys.Any(x => FixedEquals(x, apiKey));
    public bool IsValidTunnelApiKey(string apiKey)
        => Routes.Any(x => FixedEquals(x.ApiKey, apiKey));
    public bool IsValidP2pApiKey(string apiKey)
        => (P2pRoutes ?? []).Any(x => FixedEquals(x.ApiKey, apiKey));

    /// <summary>
    /// FixedTimeEquals returns false right away when the byte lengths differ, so only keys of equal
    /// length are compared in constant time.
    /// </summary>
    private static bool FixedEquals(string actual, string expected)
    {
        var left = Encoding.UTF8.GetBytes(actual);
        var right = Encoding.UTF8.GetBytes(expected);
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is required.");
    }

    private static void RequirePort(int port, string name)
    {
        // IPEndPoint.MinPort is 0, so port 0 passes this check; the range is 0 to 65535.
        if (port is < IPEndPoint.MinPort or > IPEndPoint.MaxPort) throw new InvalidOperationException($"{name} must be between {IPEndPoint.MinPort} and {IPEndPoint.MaxPort}.");
    }
}

/// <summary>
/// One public port on the server, its tunnel key, optional P2P access and traffic counters that are
/// stored in the same JSON file.
/// </summary>
public sealed class RouteConfig
{
    public string Name { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string P2pClientApiKey { get; set; } = "";
    public string Description { get; set; } = "";
    public TunnelTransportMode TransportMode { get; set; } = TunnelTransportMode.TcpUdp;
    public bool AllowP2p { get; set; }
    public int RemotePort { get; set; }
    public BindMode BindMode { get; set; }
    /// <summary>
    /// Validate requires this to be between 1 and 256.
    /// </summary>
    public int WorkerPoolSize { get; set; } = 16;
    public int TcpConnectionsStarted { get; set; }
    public int UdpConnectionsStarted { get; set; }
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    /// <summary>
    /// Token, ClientId, TargetHost and TargetPort are read only from older files; Validate sets
    /// them to null so Save omits them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Token { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetHost { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetPort { get; set; }
    [JsonIgnore]
    public IPAddress ListenAddress => BindMode == BindMode.Loopback ? IPAddress.Loopback : IPAddress.Any;

    public void Validate()
    {
        // A legacy Token fills ApiKey only when ApiKey is blank, so an explicit ApiKey always
        // wins.
        if (string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(Token))
        {
            ApiKey = Token!;
        }

        Require(ApiKey, nameof(ApiKey));
        // The port is checked before Name gets its default, so the message for a nameless route
        // starts with "route".
        if (RemotePort is < IPEndPoint.MinPort or > IPEndPoint.MaxPort) throw new InvalidOperationException($"{RouteLabel()}.{nameof(RemotePort)} must be between {IPEndPoint.MinPort} and {IPEndPoint.MaxPort}.");
        // A blank name becomes "port-" plus the port, for example "port-8080"; ServerConfig then
        // checks that these generated names are unique too.
        if (string.IsNullOrWhiteSpace(Name)) Name = "port-" + RemotePort;
        if (WorkerPoolSize is < 1 or > 256) throw new InvalidOperationException($"{Name}.{nameof(WorkerPoolSize)} must be between 1 and 256.");
        if (AllowP2p && string.IsNullOrWhiteSpace(P2pClientApiKey))
        {
            throw new InvalidOperationException($"{Name}.{nameof(P2pClientApiKey)} is required when P2P is allowed.");
        }
        // Clearing the client key when P2P is off keeps stale keys out of ServerConfig's duplicate
        // and conflict checks.
        if (!AllowP2p) P2pClientApiKey = "";
        // Negative counters from a hand-edited file are reset to zero rather than rejected.
        if (TcpConnectionsStarted < 0) TcpConnectionsStarted = 0;
        if (UdpConnectionsStarted < 0) UdpConnectionsStarted = 0;
        if (UploadBytes < 0) UploadBytes = 0;
        if (DownloadBytes < 0) DownloadBytes = 0;
        ClientId = null;
        Token = null;
        TargetHost = null;
        TargetPort = null;
    }

    public bool AcceptsP2pClientApiKey(string apiKey)
        => AllowP2p && FixedEquals(P2pClientApiKey, apiKey);

    private string RouteLabel() => string.IsNullOrWhiteSpace(Name) ? "route" : Name;
    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is required.");
    }

    private static bool FixedEquals(string actual, string expected)
    {
        var left = Encoding.UTF8.GetBytes(actual);
        var right = Encoding.UTF8.GetBytes(expected);
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
}

/// <summary>
/// Client-side settings: lists of tunnels, P2P targets and P2P listeners, plus legacy top-level
/// fields that describe a single tunnel.
/// </summary>
public sealed class ClientConfig
{
    public List<ClientTunnelConfig> Tunnels { get; set; } = new();
    public List<P2pTargetConfig> P2pTargets { get; set; } = new();
    public List<P2pListenerConfig> P2pListeners { get; set; } = new();
    public string ServerHost { get; set; } = "";
    public int ServerPort { get; set; } = 51234;
    public int UdpServerPort { get; set; }
    public string ClientId { get; set; } = "";
    public string Token { get; set; } = "";
    public string LocalHost { get; set; } = "127.0.0.1";
    public int LocalPort { get; set; } = 8888;
    public int IdleWorkers { get; set; } = 16;
    public int ParkedWorkers { get; set; } = 4;
    public int ReconnectDelayMs { get; set; } = 1000;
    public bool UseTls { get; set; }
    public string TlsServerName { get; set; } = "";

    public static ClientConfig Load(string path)
    {
        var config = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path), Json.Options)
            ?? throw new InvalidOperationException("Config file is empty: " + path);
        config.Validate();
        return config;
    }

    public void Validate()
    {
        // Legacy conversion happens only when all three lists are empty and ServerHost is set; the
        // tunnel it adds fills Tunnels, so later Validate calls never add a second copy.
        if (Tunnels.Count == 0 && P2pTargets.Count == 0 && P2pListeners.Count == 0 && !string.IsNullOrWhiteSpace(ServerHost))
        {
            // Token is preferred over ClientId as the tunnel key; ClientId becomes the name only
            // when it is not blank.
            var tunnelKey = !string.IsNullOrWhiteSpace(Token) ? Token : ClientId;
            if (!string.IsNullOrWhiteSpace(tunnelKey))
            {
                Tunnels.Add(new ClientTunnelConfig
                {
                    Name = string.IsNullOrWhiteSpace(ClientId) ? "" : ClientId,
                    ServerHost = ServerHost,
                    ServerPort = ServerPort,
                    UdpServerPort = UdpServerPort == 0 ? PortDefaults.Next(ServerPort) : UdpServerPort,
                    ApiKey = tunnelKey,
                    DestinationHost = LocalHost,
                    DestinationPort = LocalPort,
                    IdleWorkers = IdleWorkers,
                    ParkedWorkers = ParkedWorkers,
                    ReconnectDelayMs = ReconnectDelayMs,
                    UseTls = UseTls,
                    TlsServerName = TlsServerName
                });
            }
        }

        // After any conversion, a config with nothing to run is rejected rather than starting
        // idle.
        if (Tunnels.Count == 0 && P2pTargets.Count == 0 && P2pListeners.Count == 0)
        {
            throw new InvalidOperationException("Tunnels, P2pTargets, or P2pListeners must include at least one entry.");
        }

        foreach (var tunnel in Tunnels)
        {
            tunnel.Validate();
        }

        foreach (var target in P2pTargets)
        {
            target.Validate();
        }

        foreach (var listener in P2pListeners)
        {
            listener.Validate();
        }

        var duplicateP2pListener = P2pListeners.GroupBy(x => $"{x.ListenHost}:{x.ListenPort}", StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(x => x.Count() > 1);
        if (duplicateP2pListener != null) throw new InvalidOperationException("Duplicate P2P listener: " + duplicateP2pListener.Key);
    }

    /// <summary>
    /// Each getter validates again before returning, so changes made to the lists after loading are
    /// checked before use.
    /// </summary>
    public IReadOnlyList<ClientTunnelConfig> GetTunnels()
    {
        Validate();
        return Tunnels;
    }

    public IReadOnlyList<P2pTargetConfig> GetP2pTargets()
    {
        Validate();
        return P2pTargets;
    }

    public IReadOnlyList<P2pListenerConfig> GetP2pListeners()
    {
        Validate();
        return P2pListeners;
    }
}

/// <summary>
/// A P2P provider entry: ApiKey identifies the provider, and ClientApiKey, when set, is the
/// separate key that clients use.
/// </summary>
public sealed class P2pRouteConfig
{
    public string Name { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ClientApiKey { get; set; } = "";
    public string Description { get; set; } = "";

    public void Validate()
    {
        Require(ApiKey, nameof(ApiKey));
        // A blank name is built from the key's prefix with dots removed, giving "p2p-" followed by
        // that prefix; names are not unique by design, but ServerConfig rejects duplicates.
        if (string.IsNullOrWhiteSpace(Name)) Name = "p2p-" + SecretText.Prefix(ApiKey).Replace(".", "", StringComparison.Ordinal);
    }

    public bool AcceptsClientApiKey(string apiKey)
    {
        // With no explicit client key, clients must present the provider ApiKey itself; once
        // ClientApiKey is set, the provider key no longer works for clients.
        return string.IsNullOrWhiteSpace(ClientApiKey)
            ? FixedEquals(ApiKey, apiKey)
            : FixedEquals(ClientApiKey, apiKey);
    }

    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is required.");
    }

    private static bool FixedEquals(string actual, string expected)
    {
        var left = Encoding.UTF8.GetBytes(actual);
        var right = Encoding.UTF8.GetBytes(expected);
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
}
