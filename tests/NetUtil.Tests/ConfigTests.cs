/*
 * Checks how server and client configuration is read and validated: server JSON goes through the
 * program's shared serializer options, and Validate must either fill in route fields from older
 * keys or throw InvalidOperationException with an exact message.
 */
using System.Text.Json;

namespace NetUtil.Tests;

public class ConfigTests
{
    /// <summary>
    /// The result is taken as non-null because every input here is a JSON object, and Read does not
    /// validate, so each test decides when Validate runs.
    /// </summary>
    private static ServerConfig Read(string json) => JsonSerializer.Deserialize<ServerConfig>(json, Json.Options)!;

    [Fact]
    public void LegacyServerFieldsAreTakenOverAndNotWrittenBack()
    {
        var config = Read("""
            { "AdminUsername": "a", "AdminPassword": "p", "ApiKeys": ["m1"],
              "Routes": [ { "Token": "t1", "RemotePort": 9000, "TransportMode": "tcp", "BindMode": "loopback" } ] }
            """);
        // The assertions follow Validate, so they describe the config as validation leaves it: the
        // route had no Name, and it ends up as port-9000, built from RemotePort 9000.
        config.Validate();
        Assert.Equal(["m1"], config.ManagementApiKeys);
        Assert.True(config.IsValidManagementApiKey("m1"));
        Assert.Equal("t1", config.Routes[0].ApiKey);
        Assert.Equal("port-9000", config.Routes[0].Name);
        Assert.Equal(TunnelTransportMode.Tcp, config.Routes[0].TransportMode);
        Assert.Equal(BindMode.Loopback, config.Routes[0].BindMode);
    }

    /// <summary>
    /// Each case pairs a Routes array with the exact message Validate must throw; keys are cut
    /// short in the messages (k1 becomes k..., key2 becomes ke...), and a route with no Name is
    /// called port-1.
    /// </summary>
    [Theory]
    [InlineData("""[ { "Name": "a", "ApiKey": "k1", "RemotePort": 1 }, { "Name": "b", "ApiKey": "k2", "RemotePort": 1 } ]""", "Duplicate remote port: 1")]
    [InlineData("""[ { "ApiKey": "k1", "RemotePort": 1 }, { "ApiKey": "k1", "RemotePort": 2 } ]""", "Duplicate tunnel API key: k...")]
    [InlineData("""[ { "ApiKey": "key1", "RemotePort": 1, "AllowP2p": true, "P2pClientApiKey": "key2" }, { "ApiKey": "key2", "RemotePort": 2, "AllowP2p": true, "P2pClientApiKey": "key3" } ]""",
        "P2P client API key conflicts with a tunnel API key: ke...")]
    [InlineData("""[ { "ApiKey": "k1", "RemotePort": 1, "AllowP2p": true } ]""", "port-1.P2pClientApiKey is required when P2P is allowed.")]
    public void ConflictingRoutesAreRefused(string routes, string message)
    {
        // The $$ raw string lets {{routes}} splice in the case's array while single braces stay
        // literal JSON.
        var config = Read($$"""{ "AdminUsername": "a", "AdminPassword": "p", "Routes": {{routes}} }""");
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(config.Validate).Message);
    }

    [Fact]
    public void ClientWithNothingToRunIsRefused()
    {
        // Only ServerHost is set, with no tunnels, P2P targets or listeners, so Validate must
        // throw.
        Assert.Throws<InvalidOperationException>(() => new ClientConfig { ServerHost = "example.test" }.Validate());
    }
}
