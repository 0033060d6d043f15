/*
 * Serves the server's status over HttpListener. StartDashboard binds the prefix and runs a loop on
 * its own task; the loop takes requests one at a time and awaits each one. Every request must pass
 * IsAdmin, and only GET /status is answered, with Status() serialized through Json.Options.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NetUtil;

/// <summary>
/// The server's status, served read-only as JSON on DashboardBind:DashboardPort to the admin's
/// credentials (HTTP Basic) or to a management API key (X-Api-Key header).
/// </summary>
internal sealed partial class TunnelServer
{
    public const string StatusPath = "/status";
    private HttpListener? _dashboard;

    /// <summary>
    /// Built fresh for each request from config and live routes, sessions and P2P state. For
    /// management keys only their count is included, and the admin password is not included.
    /// </summary>
    public ServerStatusSnapshot Status() => new(
        DateTimeOffset.UtcNow,
        _config.ControlBind,
        ControlPort,
        _config.UdpBind,
        UdpPort,
        _config.DashboardBind,
        _config.DashboardPort,
        _config.AdminUsername,
        _config.ManagementApiKeys.Count,
        _routes.Select(x => x.Snapshot()).ToList(),
        _sessions.Values.Select(x => x.Snapshot()).ToList(),
        P2pTargetSnapshots(),
        P2pCounters());

    private void StartDashboard(CancellationToken cancellationToken)
    {
        _dashboard = new HttpListener();
        // The wildcard addresses become "+", the HttpListener prefix that matches any host name.
        var host = _config.DashboardBind is "0.0.0.0" or "::" ? "+" : _config.DashboardBind;
        _dashboard.Prefixes.Add($"http://{host}:{_config.DashboardPort}/");
        _dashboard.Start();
        _ = Task.Run(() => ServeDashboardAsync(_dashboard, cancellationToken), CancellationToken.None);
    }

    private async Task ServeDashboardAsync(HttpListener dashboard, CancellationToken cancellationToken)
    {
        // GetContextAsync takes no token, so a pending wait ends only when the listener is stopped
        // or closed; that failure returns from the loop.
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await dashboard.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            try
            {
                await ServeRequestAsync(context, cancellationToken);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            {
                // A request that failed (HttpListener may already have answered it) ends alone.
            }
        }
    }

    private async Task ServeRequestAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        using var response = context.Response;
        // Authentication is checked before the path, so an unauthenticated caller gets 401 for any
        // URL.
        if (!IsAdmin(context.Request))
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"NetUtil\"");
            return;
        }

        if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != StatusPath)
        {
            response.StatusCode = 404;
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(Status(), Json.Options);
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(body, cancellationToken);
    }

    private bool IsAdmin(HttpListenerRequest request)
    {
        // A non-empty X-Api-Key header settles the check alone; a wrong key does not fall back to
        // Basic.
        var apiKey = request.Headers["X-Api-Key"];
        if (!string.IsNullOrEmpty(apiKey))
        {
            return _config.IsValidManagementApiKey(apiKey);
        }

        var authorization = request.Headers["Authorization"];
        if (authorization is null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var expected = Encoding.UTF8.GetBytes(_config.AdminUsername + ":" + _config.AdminPassword);
            // Decodes the text after "Basic " and compares it in fixed time with the UTF-8 bytes
            // of "username:password". Input that is not valid base64 returns false.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(authorization[6..].Trim()), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
