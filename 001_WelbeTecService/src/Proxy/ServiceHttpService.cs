using System.Net;
using System.Text;
using System.Text.Json;
using WelbeTec.Service.Runtime;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Proxy;

/// <summary>
/// Accepts loopback requests, answers health and waiting responses itself, and forwards everything
/// else to the overlay server only while a route lease exists.
/// </summary>
internal sealed class ServiceHttpService(
    ServiceRouteRegistry routes,
    ServiceHealthState health,
    ServiceHttpProxy proxy,
    ServiceListenerConfiguration listenerConfiguration,
    ILogger<ServiceHttpService> logger,
    IStudioOverlayDemand? demand = null) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new HttpListener
        {
            IgnoreWriteExceptions = true,
            AuthenticationSchemes = AuthenticationSchemes.Anonymous,
        };
        // Every configured prefix is registered before Start, and the listener count reported to
        // health is the prefix count.
        foreach (var p in listenerConfiguration.Prefixes) listener.Prefixes.Add(p);
        // Kept so StopAsync can close the listener and wake a pending GetContextAsync.
        _listener = listener;
        listener.Start();
        health.MarkListenersReady(listenerConfiguration.Prefixes.Count);
        logger.LogInformation("Service transport started on {ListenerCount} explicit loopback listeners.", listenerConfiguration.Prefixes.Count);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().WaitAsync(stoppingToken); }
                // During service shutdown, cancellation can wake the accept
                // helper before an already-started synchronous Listener.Close
                // tears down the listener. Host stopping requests cannot
                // produce new forwarded requests, so that expected abort is the
                // clean end of the accept loop. Swallow ONLY while the service
                // is actually stopping; a disposal while running remains a real
                // disposal failure.
                catch (Exception ex) when (IsShutdownAcceptAbort(ex, stoppingToken.IsCancellationRequested)) { return; }
                // Each request is handled without awaiting so one slow or long-lived socket never
                // blocks accepting the next; HandleAsync catches its own failures.
                _ = HandleAsync(context, stoppingToken);
            }
        }
        finally
        {
            // Health flips to stopped before Close, so a probe racing shutdown cannot report
            // listeners that are going away.
            health.MarkListenersStopped();
            listener.Close();
        }
    }

    // A stop-time abort (HttpListenerException / OperationCanceledException /
    // ObjectDisposedException) is benign only while the host is actually
    // cancelling. A running-state race (stopping = false) or some unrelated
    // exception must NOT be classified as benign.
    internal static bool IsShutdownAcceptAbort(Exception exception, bool stopping) =>
        stopping && exception is OperationCanceledException
                             or HttpListenerException
                             or ObjectDisposedException;

    private readonly ServiceRouteRegistry routes = routes;
    private readonly ServiceHealthState health = health;
    private readonly ServiceHttpProxy proxy = proxy;
    private readonly ServiceListenerConfiguration listenerConfiguration = listenerConfiguration;
    private readonly ILogger<ServiceHttpService> logger = logger;
    private readonly IStudioOverlayDemand? demand = demand;
    private HttpListener? _listener;

    private async Task HandleAsync(HttpListenerContext context, CancellationToken serviceToken)
    {
        try
        {
            // The Host header is checked before anything else, health included, so an unlisted
            // name gets only a 404.
            if (!IsAcceptedHost(context.Request.Headers["Host"]))
            {
                await WriteTextAsync(context.Response, 404, "Unknown host.", serviceToken);
                return;
            }
            // Health answers whether or not a route exists, letting a probe see the service before
            // the overlay server is ready.
            if (string.Equals(context.Request.Url?.AbsolutePath, "/__welbetec_service/health/v1", StringComparison.Ordinal))
            {
                await WriteHealthAsync(context.Response, serviceToken);
                return;
            }
            // One snapshot decides the whole request; a route that appears or vanishes midway does
            // not switch branches.
            var lease = routes.Snapshot();
            if (lease is null)
            {
                var path = context.Request.Url?.AbsolutePath ?? string.Empty;
                if (context.Request.HttpMethod == "GET" && !context.Request.IsWebSocketRequest && path == "/__welbetec_route/ready/v1")
                {
                    var supplied = context.Request.Headers["X-WelbeTec-Waiting-Demand"];
                    // Only a 64-character hex token is passed on; anything else is ignored. When
                    // refresh reports false, the header asks the page to renew.
                    if (supplied is { Length: 64 } && supplied.All(Uri.IsHexDigit) && !TryRefreshDemand(supplied))
                        context.Response.Headers["X-WelbeTec-Waiting-Demand"] = "renew-v1";
                }
                // Document requests get the HTML waiting page; other requests get plain text, with
                // both answered as 503 while no route exists.
                if (ServiceWaitingPage.IsDocumentRequest(
                    context.Request.HttpMethod,
                    context.Request.Url?.AbsolutePath ?? string.Empty,
                    context.Request.Headers["Accept"],
                    context.Request.IsWebSocketRequest))
                {
                    var response = context.Response;
                    response.StatusCode = 503;
                    response.ContentType = "text/html; charset=utf-8";
                    response.Headers["Cache-Control"] = "no-store";
                    response.Headers["X-WelbeTec-Service"] = "WelbeTecService/v1";
                    // A demand token is opened only for overlay document paths, so generic pages
                    // never register demand.
                    var demandToken = ServiceWaitingPage.IsOverlayDocument(
                            context.Request.HttpMethod,
                            path,
                            context.Request.IsWebSocketRequest)
                        ? TryOpenDemand()
                        : null;
                    var body = ServiceWaitingPage.ForDemand(demandToken);
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, serviceToken);
                    response.Close();
                    return;
                }
                await WriteTextAsync(context.Response, 503, "WelbeTec Service is waiting for the overlay server.", serviceToken);
                return;
            }

            // WebSocket upgrades and plain HTTP use separate proxy paths with the same lease.
            if (context.Request.IsWebSocketRequest)
                await proxy.ProxyWebSocketAsync(context, lease, serviceToken);
            else
                await proxy.ProxyHttpAsync(context, lease, serviceToken);
        }
        catch (OperationCanceledException) when (!serviceToken.IsCancellationRequested)
        {
            await HandleProxyFailureAsync(context.Response, "proxy_timeout", nameof(OperationCanceledException), serviceToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await HandleProxyFailureAsync(context.Response, "proxy_failure", ex.GetType().Name, serviceToken);
        }
    }

    /// <summary>
    /// Returns null when no demand source exists or opening fails, which gives a page without a
    /// token.
    /// </summary>
    private string? TryOpenDemand()
    {
        if (demand is null) return null;
        try { return demand.OpenDocument(); }
        // A management-side demand IO failure must never deny the trusted
        // native waiting page; the registration is advisory and a bounded
        // future document load will retry.
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Returning true on failure keeps the renew header off, so a failure looks like success to the
    /// page.
    /// </summary>
    private bool TryRefreshDemand(string token)
    {
        if (demand is null) return false;
        try { return demand.Refresh(token); }
        // Equally advisory: a management-side IO failure must never hide the
        // trusted native waiting page or change the readiness response shape;
        // the next bounded page load simply registers a fresh demand.
        catch (Exception exception) when (exception is not OutOfMemoryException) { return true; }
    }

    private async Task HandleProxyFailureAsync(
        HttpListenerResponse response,
        string failureCode,
        string failureType,
        CancellationToken cancellationToken)
    {
        health.RecordForwardingFailure(failureCode);
        logger.LogWarning("Service request failed with {FailureCode} ({FailureType}).", failureCode, failureType);
        // A closed or aborted response means the client already finished or was cut off; writing
        // would throw from the fire-and-forget task. Its stream then throws ObjectDisposedException.
        bool closed;
        try { closed = !response.OutputStream.CanWrite; }
        catch (ObjectDisposedException) { closed = true; }
        if (closed)
        {
            // The proxy can fail after the client already consumed a terminal
            // stream and closed the listener response. Do not turn that
            // expected race into an unhandled fire-and-forget exception.
            return;
        }
        await WriteTextAsync(response, 502, "WelbeTec overlay server is unavailable.", cancellationToken);
    }

    private async Task WriteHealthAsync(HttpListenerResponse response, CancellationToken cancellationToken)
    {
        var lease = routes.Snapshot();
        // The route state and forwarding state both come from one snapshot, so they stay
        // consistent within a single report.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = "WelbeTecService",
            protocolVersion = 1,
            serviceVersion = ThisAssembly.Version,
            reportedListeners = listenerConfiguration.ReportedListeners,
            identity = "NT AUTHORITY\\LocalService",
            processElevated = false,
            routeState = lease is null ? "none" : "active",
            forwardingState = health.ForwardingState(lease is not null),
            observedAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            authenticated = true,
        });
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        response.Headers["X-WelbeTec-Service"] = "WelbeTecService/v1";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, cancellationToken);
        response.Close();
    }

    private static async Task WriteTextAsync(HttpListenerResponse response, int statusCode, string text, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes(text);
        response.StatusCode = statusCode;
        response.ContentType = "text/plain; charset=utf-8";
        response.Headers["X-WelbeTec-Service"] = "WelbeTecService/v1";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, cancellationToken);
        response.Close();
    }

    /// <summary>
    /// Compares the trimmed host, ignoring case, against the canonical name with or without the
    /// explicit port 80.
    /// </summary>
    internal static bool IsCanonicalHost(string? host) => string.Equals(host?.Trim(), "overlay-host.example", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host?.Trim(), "overlay-host.example:80", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing Host header is rejected; the trimmed value is compared ignoring case.
    /// </summary>
    private bool IsAcceptedHost(string? host) => host is not null && listenerConfiguration.AcceptedHosts.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The stopping token is cancelled first, so the pending accept that closing here wakes ends
    /// as a shutdown and ExecuteAsync leaves its loop.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        var stopping = base.StopAsync(cancellationToken);
        _listener?.Close();
        return stopping;
    }
}
