using Microsoft.AspNetCore.Http;
using GARVIRIO.NET.TrafficGate.Services;

namespace GARVIRIO.NET.TrafficGate.Middleware;

public class TrafficGateMiddleware
{
    // WebSocket hop-by-hop / framing headers must NOT be forwarded to upstream
    private static readonly HashSet<string> HeadersToStrip = new(StringComparer.OrdinalIgnoreCase)
    {
        "X-GARVIRIO-Target-Scheme",
        "X-GARVIRIO-Target-Host",
        "X-GARVIRIO-Target-Port",
        "Host",
        "Connection",
        "Keep-Alive",
        "Transfer-Encoding",
        "Upgrade",
        "Proxy-Connection",
        "Proxy-Authorization",
        "TE",
        "Trailers",
        // SignalR/Blazor subprotocol negotiation headers — stripped because the bridge forwards messages
        // as-is (no subprotocol transform), and echoing unrecognised subprotocol values to the upstream
        // causes the upstream's SignalR handshake to reject the connection (causing reconnect loops).
        "Sec-WebSocket-Protocol",
        // The handshake's own key, version and extensions: ClientWebSocket sends its own to the upstream.
        "Sec-WebSocket-Key",
        "Sec-WebSocket-Version",
        "Sec-WebSocket-Extensions",
    };

    private readonly RequestDelegate next;
    private readonly ILogger<TrafficGateMiddleware> logger;
    private readonly IHttpClientFactory httpClientFactory;

    public TrafficGateMiddleware(
        RequestDelegate next,
        ILogger<TrafficGateMiddleware> logger,
        IHttpClientFactory httpClientFactory)
    {
        this.next = next;
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
    }

    public async Task InvokeAsync(HttpContext context,
        ITrafficGateService gateService,
        IProxyHostRoutingService routingService)
    {
        string host = context.Request.Host.Host;
        var route = routingService.GetRoute(host);

        if (route == null)
        {
            // Not a configured proxy host — pass through to the next middleware
            await next.Invoke(context);
            return;
        }

        // Get client identifier (IP address)
        string clientId = GetClientIdentifier(context);

        // Build upstream target URL using the route config
        string upstreamTarget = $"{route.ForwardScheme}://{route.ForwardHost}:{route.ForwardPort}";

        // Check if client is rate limited
        if (gateService.IsRateLimited(clientId, host, out int secondsRemaining))
        {
            logger.LogWarning("Blocking rate-limited client {ClientId} on {Host} - {Seconds}s remaining",
                clientId, host, secondsRemaining);

            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            context.Response.Headers["Retry-After"] = secondsRemaining.ToString();
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(TrafficGatePages.RateLimited(secondsRemaining, host));
            return;
        }

        // Check if maintenance mode is enabled for this host
        bool isMaintenance = await gateService.IsMaintenanceModeAsync(host);

        if (isMaintenance)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.ContentType = "text/html; charset=utf-8";
            var maintenance = await gateService.GetMaintenanceInfoAsync(host);
            await context.Response.WriteAsync(TrafficGatePages.Maintenance(host, maintenance!));
            return;
        }

        logger.LogDebug("Traffic Gate routing {Host} → {UpstreamTarget} for client {ClientId}",
            host, upstreamTarget, clientId);

        // WebSocket upgrade: SignalR/Blazor use WebSockets on localhost and behind proxies without TLS.
        // HttpClient strips Upgrade headers, so we handle this separately with ClientWebSocket.
        if (context.WebSockets.IsWebSocketRequest)
        {
            await ProxyWebSocketAsync(context, route);
            return;
        }

        // Blazor Server circuit-disconnect notifications are best-effort beacons fired during page
        // unload. Forward them and answer 204 regardless of outcome; failures are only logged
        // at debug level so every browser close doesn't flood the log.
        if (IsBlazorDisconnect(context.Request))
        {
            try
            {
                using var disconnectResponse = await ProxyToUpstreamAsync(context, upstreamTarget, route);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Best-effort /_blazor/disconnect forward failed");
            }
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        try
        {
            using var upstreamResponse = await ProxyToUpstreamAsync(context, upstreamTarget, route);

            // HttpClient/SocketsHttpHandler follows 3xx automatically; if upstream still
            // returns a redirect to us (e.g. auth redirect), return 401 so the Blazor
            // client's reconnect loop stops rather than looping indefinitely.
            if (IsBlazorPath(context.Request.Path) && IsRedirectResponse(upstreamResponse.StatusCode))
            {
                logger.LogWarning(
                    "Upstream returned {StatusCode} redirect for Blazor path {Path} on {Host} — returning 401 to break reconnect loop",
                    (int)upstreamResponse.StatusCode, context.Request.Path, host);
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("Session expired. Please reload the page.");
                return;
            }

            // If upstream rejects the request (rate limited at upstream level), set a local cooldown
            if (upstreamResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                int upstreamRetryAfter = 60;
                if (upstreamResponse.Headers.TryGetValues("Retry-After", out var vals))
                    int.TryParse(vals.FirstOrDefault(), out upstreamRetryAfter);

                gateService.SetRateLimited(clientId, host, upstreamRetryAfter);
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                context.Response.Headers["Retry-After"] = upstreamRetryAfter.ToString();
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(TrafficGatePages.RateLimited(upstreamRetryAfter, host));
                return;
            }

            // Upstream server errors — show a branded error page instead of forwarding
            // the upstream framework's own error content (Cloudflare, nginx, Express, etc.)
            if (upstreamResponse.StatusCode is System.Net.HttpStatusCode.BadGateway
                                            or System.Net.HttpStatusCode.ServiceUnavailable
                                            or System.Net.HttpStatusCode.GatewayTimeout)
            {
                int upCode = (int)upstreamResponse.StatusCode;
                context.Response.StatusCode = upCode;
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(TrafficGatePages.Error(upCode, null, host));
                return;
            }

            await CopyResponseAsync(upstreamResponse, context);
        }
        catch (Exception ex)
        {
            string errorReason  = ClassifyConnectionError(ex);
            logger.LogError(ex, "Error proxying request to upstream {Upstream} ({Reason})", upstreamTarget, errorReason);

            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(TrafficGatePages.Error(StatusCodes.Status502BadGateway, errorReason, host));
        }
    }

    // Proxies a full-duplex WebSocket tunnel between the browser client and the upstream service.
    // Blazor Server / SignalR connect via WebSocket; HttpClient cannot carry the Upgrade handshake.
    private async Task ProxyWebSocketAsync(HttpContext context, ProxyHostRouteConfig route)
    {
        string wsScheme  = route.ForwardScheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
        var    upstreamUri = new Uri($"{wsScheme}://{route.ForwardHost}:{route.ForwardPort}{context.Request.Path}{context.Request.QueryString}");

        using var upstreamWs = new System.Net.WebSockets.ClientWebSocket();

        // Forward only the exact subprotocols the browser offered. Adding a subprotocol the upstream
        // doesn't negotiate causes the upstream's SignalR handshake to reject the connection with a
        // close, which surfaces in Blazor as a Reconnect loop. If the browser sends none, the upstream
        // defaults to JSON — which is what SignalR expects.
        string? browserProtocols = context.Request.Headers["Sec-WebSocket-Protocol"].ToString();
        if (!string.IsNullOrEmpty(browserProtocols))
        {
            foreach (var proto in browserProtocols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                upstreamWs.Options.AddSubProtocol(proto);
        }

        // Forward safe request headers (Cookie is required for authentication state on upstream)
        foreach (var header in context.Request.Headers)
        {
            if (HeadersToStrip.Contains(header.Key))
                continue;
            try { upstreamWs.Options.SetRequestHeader(header.Key, header.Value.ToString()); }
            catch (ArgumentException) { /* Some headers are owned by the framework and cannot be overridden */ }
        }

        try
        {
            await upstreamWs.ConnectAsync(upstreamUri, context.RequestAborted);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to connect upstream WebSocket to {Uri}", upstreamUri);
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            return;
        }

        // AcceptWebSocketAsync must be given exactly the subprotocol negotiated with the upstream —
        // not the raw browser header — otherwise the handshake's Sec-WebSocket-Protocol response
        // can name something the upstream didn't pick, and browsers abort with "response failed
        // subprotocol matching".
        var clientWs = await context.WebSockets.AcceptWebSocketAsync(upstreamWs.SubProtocol);

        logger.LogDebug("WebSocket bridge established: {Host}{Path} → {UpstreamUri}",
            context.Request.Host, context.Request.Path, upstreamUri);

        // Bridge frames bidirectionally; cancel the other direction as soon as either side closes
        using var bridgeCts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var ct = bridgeCts.Token;

        var clientToUpstream = BridgeWebSocketAsync(clientWs,   upstreamWs, "client→upstream", logger, ct);
        var upstreamToClient = BridgeWebSocketAsync(upstreamWs, clientWs,   "upstream→client", logger, ct);

        await Task.WhenAny(clientToUpstream, upstreamToClient);
        await bridgeCts.CancelAsync();

        await CloseWebSocketAsync(clientWs);
        await CloseWebSocketAsync(upstreamWs);
    }

    private async Task<HttpResponseMessage> ProxyToUpstreamAsync(
        HttpContext context, string upstreamTarget, ProxyHostRouteConfig route)
    {
        var httpClient = httpClientFactory.CreateClient("upstream");

        string targetUrl = $"{upstreamTarget}{context.Request.Path}{context.Request.QueryString}";

        var proxyRequest = new HttpRequestMessage
        {
            Method = new HttpMethod(context.Request.Method),
            RequestUri = new Uri(targetUrl)
        };

        foreach (var header in context.Request.Headers)
        {
            if (HeadersToStrip.Contains(header.Key))
                continue;
            proxyRequest.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
        }

        // Set Host header to upstream — omit port for standard ports (80/443) so upstreams
        // that check Host for redirect (e.g. HTTPS redirect guard) see a clean hostname
        bool usesStandardPort = (route.ForwardScheme == "https" && route.ForwardPort == 443)
                             || (route.ForwardScheme == "http"  && route.ForwardPort == 80);
        proxyRequest.Headers.Host = usesStandardPort
            ? route.ForwardHost
            : $"{route.ForwardHost}:{route.ForwardPort}";

        // Never attach a body to GET or HEAD — it causes upstream errors and breaks
        // browser preview scanning that sends unexpected Content-Length on GET requests
        bool carriesBody = !HttpMethods.IsGet(context.Request.Method) &&
                           !HttpMethods.IsHead(context.Request.Method);

        if (carriesBody && (context.Request.ContentLength > 0 || context.Request.ContentLength == null))
        {
            proxyRequest.Content = new StreamContent(context.Request.Body);
            if (context.Request.ContentType != null)
            {
                proxyRequest.Content.Headers.TryAddWithoutValidation(
                    "Content-Type", context.Request.ContentType);
            }
        }

        return await httpClient.SendAsync(
            proxyRequest,
            HttpCompletionOption.ResponseHeadersRead,
            context.RequestAborted);
    }

    private static async Task CopyResponseAsync(HttpResponseMessage upstreamResponse, HttpContext context)
    {
        context.Response.StatusCode = (int)upstreamResponse.StatusCode;

        // Copy headers (normal, not trailing)
        foreach (var header in upstreamResponse.Headers)
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        // Copy content headers
        foreach (var header in upstreamResponse.Content.Headers)
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        // Remove transfer encoding; the server applies its own framing to the response
        context.Response.Headers.Remove("Transfer-Encoding");

        // Stream response body
        await upstreamResponse.Content.CopyToAsync(context.Response.Body);
    }

    // Pumps messages from source to destination until either socket closes or the token is cancelled.
    // Uses a 4 KB rolling buffer for minimal GC pressure; messages larger than 4 KB are forwarded
    // in fragments (EndOfMessage is passed through, so the receiver sees the same message boundaries).
    private static async Task BridgeWebSocketAsync(
        System.Net.WebSockets.WebSocket source,
        System.Net.WebSockets.WebSocket destination,
        string direction,
        ILogger logger,
        CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested
                   && source.State      == System.Net.WebSockets.WebSocketState.Open
                   && destination.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    await destination.CloseOutputAsync(
                        result.CloseStatus ?? System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
                        result.CloseStatusDescription,
                        ct);
                    break;
                }

                await destination.SendAsync(
                    new ArraySegment<byte>(buffer, 0, result.Count),
                    result.MessageType,
                    result.EndOfMessage,
                    ct);
            }
        }
        catch (OperationCanceledException) { /* Normal — one side of the bridge shut down */ }
        catch (System.Net.WebSockets.WebSocketException ex)
            when (ex.WebSocketErrorCode is
                System.Net.WebSockets.WebSocketError.ConnectionClosedPrematurely) { /* Connection reset mid-transfer */ }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "WebSocket bridge closed unexpectedly ({Direction})", direction);
        }
    }

    private static async Task CloseWebSocketAsync(System.Net.WebSockets.WebSocket ws)
    {
        if (ws.State is System.Net.WebSockets.WebSocketState.Open or
                        System.Net.WebSockets.WebSocketState.CloseReceived)
        {
            try
            {
                await ws.CloseOutputAsync(
                    System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
                    "closed",
                    CancellationToken.None);
            }
            catch { /* Best-effort close — ignore if already gone */ }
        }
    }

    /// <summary>
    /// Classifies a proxy connection failure into a short reason key
    /// so the error page can show an accurate, actionable message.
    /// Inspects the inner exception to find the underlying SocketException when present.
    /// </summary>
    private static string ClassifyConnectionError(Exception ex)
    {
        var root = ex.InnerException ?? ex;

        if (root is System.Net.Sockets.SocketException se)
        {
            return se.SocketErrorCode switch
            {
                // No route to host — backend is on a different physical network segment
                System.Net.Sockets.SocketError.NetworkUnreachable  => "unreachable",
                System.Net.Sockets.SocketError.HostUnreachable     => "unreachable",
                // TCP RST — host is reachable but nothing is listening on that port
                System.Net.Sockets.SocketError.ConnectionRefused   => "refused",
                // DNS name could not be resolved to an IP address
                System.Net.Sockets.SocketError.HostNotFound        => "dns",
                // Connection attempt exceeded the configured timeout
                System.Net.Sockets.SocketError.TimedOut            => "timeout",
                _ => "network",
            };
        }

        return ex is TaskCanceledException or TimeoutException ? "timeout" : "upstream";
    }

    private static string GetClientIdentifier(HttpContext context)
    {
        // Try to get the real client IP through proxy headers
        var forwardedFor = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
        if (!string.IsNullOrEmpty(forwardedFor))
        {
            // X-Forwarded-For can contain multiple IPs; the client may send its own, so take the
            // last one, which nginx appends from the connection
            var ips = forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries);
            return ips[^1].Trim();
        }

        var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
        if (!string.IsNullOrEmpty(realIp))
        {
            return realIp;
        }

        // Fallback to remote IP address
        return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    private static bool IsBlazorPath(PathString path) =>
        path.StartsWithSegments("/_blazor", StringComparison.OrdinalIgnoreCase);

    private static bool IsRedirectResponse(System.Net.HttpStatusCode code) =>
        (int)code is >= 301 and <= 308;

    // POST /_blazor/disconnect is sent by the Blazor client when the user closes the tab or
    // navigates away — it's a best-effort beacon with no response meaning.
    private static bool IsBlazorDisconnect(HttpRequest request) =>
        HttpMethods.IsPost(request.Method) &&
        request.Path.StartsWithSegments("/_blazor/disconnect", StringComparison.OrdinalIgnoreCase);
}
