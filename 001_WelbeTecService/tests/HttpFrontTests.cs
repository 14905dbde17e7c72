/*
 * Starts the service's HTTP front on a free loopback port for each test and stops it afterwards.
 * The front is wired to a real route registry, health state and proxy, plus a studio presence
 * service built from stub parts. One test checks three things: a host outside the accepted list is
 * refused by the service itself, the health endpoint reports its contract, and a waiting overlay
 * page hands out a demand token. The other registers a lease to a local HttpListener and sends
 * plain, posted, aborted and WebSocket traffic through the front.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WelbeTec.Service.Proxy;
using WelbeTec.Service.Runtime;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Tests;

/// <summary>
/// Runs the HTTP front on a free loopback port with the real route registry and proxy.
/// </summary>
public sealed class HttpFrontTests : IAsyncLifetime
{
    /// <summary>
    /// Same installation, user, session 1 and process 4242 as the signed requests; it is registered
    /// below as the lease owner.
    /// </summary>
    private static readonly OwnerIdentity Owner = new(SignedRequests.InstallationId, "windows_direct", SignedRequests.UserSid, 1, 4242);
    private readonly ServiceRouteRegistry _routes = new(TimeProvider.System);
    private readonly ServiceHealthState _health = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own port, registry and
    /// health state.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly HttpClient _client = new();
    private ServiceHttpService _service = null!;

    public async Task InitializeAsync()
    {
        // Two loopback prefixes on one free port; only the literal one is an accepted host, so a
        // request named "localhost" reaches the service's own Host gate.
        var configuration = new ServiceListenerConfiguration([$"http://127.0.0.1:{_port}/", $"http://localhost:{_port}/"], ServiceListenerConfiguration.Production.ReportedListeners, [$"127.0.0.1:{_port}"]);
        // The state store points into a temp directory this code never creates. The scheduler,
        // session and discovery stubs come from the studio tests.
        var demand = new StudioPresenceService(new StudioLaunchStateStore(Path.Combine(Path.GetTempPath(), "welbetec-absent", "studio-state-v1.json")), new RecordingTaskScheduler(), new FixedSessions(SignedRequests.UserSid, 1), new FixedDiscovery(), TimeProvider.System, NullLogger<StudioPresenceService>.Instance);
        _service = new ServiceHttpService(_routes, _health, new ServiceHttpProxy(_health), configuration, NullLogger<ServiceHttpService>.Instance, demand);
        await _service.StartAsync(CancellationToken.None);
        // Polls up to 200 times at 10 ms, about two seconds, for both listeners to report ready;
        // the loop ends either way without failing.
        for (int attempt = 0; attempt < 200 && !_health.BothListenersReady; attempt++) await Task.Delay(10);
    }

    public async Task DisposeAsync()
    {
        await _service.StopAsync(CancellationToken.None);
        _client.Dispose();
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port, which is read back and released on
    /// return.
    /// </summary>
    internal static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>
    /// The host argument goes into the URL, so it also becomes the request's Host header.
    /// </summary>
    private Task<HttpResponseMessage> GetAsync(string path, string host = "127.0.0.1", string? accept = null, string? demand = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://{host}:{_port}{path}");
        if (demand is not null) request.Headers.Add("X-WelbeTec-Waiting-Demand", demand);
        if (accept is not null) request.Headers.Accept.ParseAdd(accept);
        return _client.SendAsync(request);
    }

    [Fact]
    public async Task UnknownHostIsRefused_HealthAnswersTheProvisionersContract_AndOverlayDocumentsWaitWithADemandToken()
    {
        // localhost is a listener prefix but not an accepted host. The 404 still carries the
        // service header, so the refusal is the service's own.
        var unknown = await GetAsync("/__welbetec_service/health/v1", host: "localhost");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("WelbeTecService/v1", Assert.Single(unknown.Headers.GetValues("X-WelbeTec-Service")));

        var health = await GetAsync("/__welbetec_service/health/v1");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal("WelbeTecService/v1", Assert.Single(health.Headers.GetValues("X-WelbeTec-Service")));
        var body = JsonDocument.Parse(await health.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("WelbeTecService", body.GetProperty("product").GetString());
        // The health body reports the production listeners from the configuration, not this test's
        // port.
        Assert.Equal(["127.0.0.1:80", "[::1]:80"], body.GetProperty("reportedListeners").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal("none", body.GetProperty("routeState").GetString());
        Assert.Equal("unavailable", body.GetProperty("forwardingState").GetString());
        Assert.Equal(1, body.GetProperty("protocolVersion").GetInt32());

        // With no lease, an HTML request for an overlay gets a 503 page that polls the ready
        // endpoint and embeds its image inline.
        var waiting = await GetAsync("/overlays/scoreboard/", accept: "text/html");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, waiting.StatusCode);
        var page = await waiting.Content.ReadAsStringAsync();
        Assert.Contains("/__welbetec_route/ready/v1", page);
        Assert.Contains("data:image/png;base64,", page);
        // Takes the first quoted 64-character lowercase hex string in the page as the demand
        // token.
        string token = System.Text.RegularExpressions.Regex.Match(page, "\"([0-9a-f]{64})\"").Groups[1].Value;
        Assert.NotEmpty(token);
        var ready = await GetAsync("/__welbetec_route/ready/v1", demand: token);
        // An issued token is still answered 503 while no lease exists, and without a request to
        // renew.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
        Assert.False(ready.Headers.Contains("X-WelbeTec-Waiting-Demand"));
        // A well-formed token the service never issued gets the renew-v1 header instead.
        var renew = await GetAsync("/__welbetec_route/ready/v1", demand: new string('0', 64));
        Assert.Equal("renew-v1", Assert.Single(renew.Headers.GetValues("X-WelbeTec-Waiting-Demand")));
    }

    [Fact]
    public async Task WithALeaseHttpAndWebSocketTrafficIsForwardedToTheOverlayServer()
    {
        int overlayPort = FreePort();
        using var overlay = new HttpListener();
        overlay.Prefixes.Add($"http://127.0.0.1:{overlayPort}/");
        overlay.Start();
        // Answers requests one by one until stopped: it echoes one WebSocket message, aborts
        // /reset responses midway, and otherwise returns the path, the query and any body.
        _ = Task.Run(async () =>
        {
            while (overlay.IsListening)
            {
                var context = await overlay.GetContextAsync();
                if (context.Request.IsWebSocketRequest)
                {
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    var buffer = new byte[1024];
                    var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    await socket.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Text, true, CancellationToken.None);
                    // Waits for the client's close before closing its own side.
                    received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    continue;
                }
                if (context.Request.Url!.AbsolutePath.EndsWith("/reset"))
                {
                    // Headers and part of the body, then the connection is reset.
                    context.Response.ContentLength64 = 1000;
                    await context.Response.OutputStream.WriteAsync(new byte[10]);
                    await context.Response.OutputStream.FlushAsync();
                    context.Response.Abort();
                    continue;
                }
                // A posted body comes back as its length and text, e.g. home=3 becomes " 6
                // home=3".
                string body = context.Request.HasEntityBody ? $" {context.Request.ContentLength64} {await new StreamReader(context.Request.InputStream).ReadToEndAsync()}" : "";
                var answer = Encoding.UTF8.GetBytes("overlay " + context.Request.Url!.PathAndQuery + body);
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = answer.Length;
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        });
        // The lease must be applied before any traffic is forwarded to the overlay port.
        Assert.Equal(LeaseMutationResult.Applied, _routes.Register(Owner, "127.0.0.1", overlayPort).Result);

        var forwarded = await GetAsync("/overlays/scoreboard/data.json?round=2");
        Assert.Equal(HttpStatusCode.OK, forwarded.StatusCode);
        Assert.Equal("overlay /overlays/scoreboard/data.json?round=2", await forwarded.Content.ReadAsStringAsync());
        var posted = await _client.PostAsync($"http://127.0.0.1:{_port}/overlays/scoreboard/score", new StringContent("home=3"));
        Assert.Equal("overlay /overlays/scoreboard/score 6 home=3", await posted.Content.ReadAsStringAsync());
        // The token bounds the wait. A timeout raises TaskCanceledException, which ThrowsAsync
        // does not accept for HttpRequestException, so a hang fails the test instead of stalling
        // it.
        using (var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetAsync($"http://127.0.0.1:{_port}/overlays/reset", bounded.Token));

        using var client = new ClientWebSocket();
        // The WebSocket upgrade goes through the front, not straight to the overlay port.
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/overlays/scoreboard/socket"), CancellationToken.None);
        await client.SendAsync(Encoding.UTF8.GetBytes("ping"), WebSocketMessageType.Text, true, CancellationToken.None);
        var echo = new byte[1024];
        var result = await client.ReceiveAsync(echo, CancellationToken.None);
        Assert.Equal("ping", Encoding.UTF8.GetString(echo, 0, result.Count));
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // After these exchanges, the health state must report forwarding as healthy while a lease
        // exists.
        Assert.Equal("healthy", _health.ForwardingState(hasLease: true));
        overlay.Stop();
    }
}
