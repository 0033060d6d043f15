/*
 * Starts a server with one TCP route and a client, sends 1000 bytes through the route while that
 * connection stays open, then reads the dashboard status path under various credentials. The
 * snapshot must show the open connection and 1000 bytes each way. Admin Basic auth and a
 * management API key must both get 200, while a wrong password, a route's tunnel key or no header
 * get 401. A malformed request that HttpListener answers on its own must leave the dashboard
 * serving.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NetUtil.Tests;

public class DashboardTests
{
    [Fact]
    public async Task StatusShowsRoutesAndClientsToTheAdminOnly()
    {
        await using var harness = new Harness();
        var route = Harness.Route("web", "key-web", TunnelTransportMode.Tcp);
        var config = harness.NewServerConfig(route);
        // Set before StartServerAsync so the key is saved to and loaded from the config file with
        // the rest.
        config.ManagementApiKeys = ["manager-key"];
        await harness.StartServerAsync(config);
        await harness.StartClientAsync(new ClientConfig { Tunnels = [harness.Tunnel("key-web")] });
        await harness.WaitForClientAsync("key-web");

        // This connection stays open through the status checks so ActiveConnections reads 1.
        // Waiting for all 1000 echoed bytes means the data has crossed the tunnel both ways,
        // matching the 1000-byte upload and download the status must show.
        using var open = new TcpClient();
        await open.ConnectAsync(IPAddress.Loopback, route.RemotePort);
        await open.GetStream().WriteAsync(new byte[1000]);
        await open.GetStream().ReadExactlyAsync(new byte[1000]);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{config.DashboardPort}") };
        // An empty header name sends the request with no credentials at all.
        async Task<HttpResponseMessage> GetAsync(string header, string value)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, TunnelServer.StatusPath);
            if (header != "") request.Headers.TryAddWithoutValidation(header, value);
            return await http.SendAsync(request);
        }

        // These credentials match the AdminUsername and AdminPassword that NewServerConfig sets.
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"));
        var response = await GetAsync("Authorization", basic);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var status = JsonSerializer.Deserialize<ServerStatusSnapshot>(await response.Content.ReadAsStringAsync(), Json.Options)!;
        var routeStatus = Assert.Single(status.Routes);
        Assert.True(routeStatus.IsRunning);
        Assert.Equal(1, routeStatus.ActiveConnections);
        Assert.Equal(1000, routeStatus.UploadBytes);
        Assert.Equal(1000, routeStatus.DownloadBytes);
        var client = Assert.Single(status.Clients);
        Assert.Equal("web", client.Route);
        Assert.Equal(1, client.ActiveConnections);
        Assert.Equal(1, status.ManagementApiKeyCount);

        Assert.Equal(HttpStatusCode.OK, (await GetAsync("X-Api-Key", "manager-key")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:wrong")))).StatusCode);
        // A route's tunnel key is not a management key, so it must not open the dashboard.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("X-Api-Key", "key-web")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("", "")).StatusCode);

        // A request that HttpListener answers itself (411: a POST without a length) ends alone.
        using (var bad = new TcpClient())
        {
            await bad.ConnectAsync(IPAddress.Loopback, config.DashboardPort);
            await bad.GetStream().WriteAsync("POST /status HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
            // Twelve bytes is exactly the length of the status-line prefix "HTTP/1.1 411".
            var answer = new byte[12];
            await bad.GetStream().ReadExactlyAsync(answer);
            Assert.Equal("HTTP/1.1 411", Encoding.ASCII.GetString(answer));
        }

        // A final 200 shows the listener kept answering after it refused the malformed request.
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("X-Api-Key", "manager-key")).StatusCode);
    }
}
