using System.Net;
using System.Net.WebSockets;
using WelbeTec.Service.Runtime;

namespace WelbeTec.Service.Proxy;

/// <summary>
/// Forwards one accepted request to the overlay server that holds the route lease: plain HTTP with
/// its method, headers and body streamed both ways, or a WebSocket relayed frame by frame in both
/// directions until one side ends. Failures are left to the caller, which answers and records them
/// (a response whose body has started is aborted first).
/// </summary>
internal sealed class ServiceHttpProxy(ServiceHealthState health)
{
    // Headers that belong to one connection and are never passed on. A request's Content-Length
    // travels with its body; a response's is set through ContentLength64.
    private static readonly HashSet<string> HopByHopHeaders = new(
        ["Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "Proxy-Connection", "TE", "Trailer", "Transfer-Encoding", "Upgrade"],
        StringComparer.OrdinalIgnoreCase);
    // Waiting for the overlay server's response headers is bounded; a body may then stream for as
    // long as both sides keep it open.
    private static readonly TimeSpan ResponseHeadersTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CloseHandshakeGrace = TimeSpan.FromSeconds(5);

    private readonly HttpClient _client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
    })
    {
        Timeout = ResponseHeadersTimeout,
    };

    internal async Task ProxyHttpAsync(HttpListenerContext context, ServiceLease lease, CancellationToken cancellationToken)
    {
        HttpListenerRequest request = context.Request;
        using HttpRequestMessage upstream = new(new HttpMethod(request.HttpMethod), Target("http", lease, request));
        if (request.HasEntityBody) upstream.Content = new StreamContent(request.InputStream);
        foreach (string? name in request.Headers.AllKeys)
        {
            if (name is null || HopByHopHeaders.Contains(name)) continue;
            string[] values = request.Headers.GetValues(name) ?? [];
            if (!upstream.Headers.TryAddWithoutValidation(name, values)) upstream.Content?.Headers.TryAddWithoutValidation(name, values);
        }

        using HttpResponseMessage response = await _client.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        HttpListenerResponse downstream = context.Response;
        downstream.StatusCode = (int)response.StatusCode;
        foreach (var header in response.Headers.Concat(response.Content.Headers))
        {
            if (HopByHopHeaders.Contains(header.Key) || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (string value in header.Value) downstream.AppendHeader(header.Key, value);
        }
        if (response.Content.Headers.ContentLength is long length) downstream.ContentLength64 = length;
        else downstream.SendChunked = true;
        try { await response.Content.CopyToAsync(downstream.OutputStream, cancellationToken); }
        catch
        {
            // The response has started and cannot become a 502 any more: the client sees its
            // connection end instead of waiting for the rest.
            downstream.Abort();
            throw;
        }
        health.RecordForwardingSuccess();
        downstream.Close();
    }

    internal async Task ProxyWebSocketAsync(HttpListenerContext context, ServiceLease lease, CancellationToken cancellationToken)
    {
        HttpListenerRequest request = context.Request;
        using ClientWebSocket upstream = new();
        foreach (string protocol in (request.Headers["Sec-WebSocket-Protocol"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            upstream.Options.AddSubProtocol(protocol);
        if (request.Headers["Origin"] is { } origin) upstream.Options.SetRequestHeader("Origin", origin);
        using (CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connect.CancelAfter(ResponseHeadersTimeout);
            await upstream.ConnectAsync(Target("ws", lease, request), connect.Token);
        }
        HttpListenerWebSocketContext accepted = await context.AcceptWebSocketAsync(upstream.SubProtocol);
        using WebSocket downstream = accepted.WebSocket;
        // The session's success generation lets a later failure of this session be recorded only
        // while no newer forwarding has succeeded.
        long generation = health.RecordForwardingSuccess();

        using CancellationTokenSource relay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        WebSocketPumpCompletionFence fence = new();
        Task<WebSocketPumpOutcome> upstreamToDownstream = fence.RunAsync(WebSocketPumpDirection.UpstreamToDownstream, () => PumpAsync(upstream, downstream, relay.Token));
        Task<WebSocketPumpOutcome> downstreamToUpstream = fence.RunAsync(WebSocketPumpDirection.DownstreamToUpstream, () => PumpAsync(downstream, upstream, relay.Token));
        WebSocketPumpTerminal first = await fence.FirstTerminal;
        // A close is passed on and the other side gets a moment to answer it; a failed or
        // cancelled side ends the other at once.
        relay.CancelAfter(first.Outcome == WebSocketPumpOutcome.Closed ? CloseHandshakeGrace : TimeSpan.Zero);
        WebSocketPumpCompletion completion = new(await upstreamToDownstream, await downstreamToUpstream, first.Direction);
        if (completion.FirstOutcome == WebSocketPumpOutcome.Faulted) health.RecordForwardingFailure(generation, "proxy_failure");
    }

    private static Uri Target(string scheme, ServiceLease lease, HttpListenerRequest request) =>
        new($"{scheme}://{lease.Host}:{lease.Port}{request.Url?.PathAndQuery ?? "/"}");

    private static async Task<WebSocketPumpOutcome> PumpAsync(WebSocket source, WebSocket destination, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                ValueWebSocketReceiveResult received = await source.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    if (destination.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await destination.CloseOutputAsync(source.CloseStatus ?? WebSocketCloseStatus.NormalClosure, source.CloseStatusDescription, cancellationToken);
                    return WebSocketPumpOutcome.Closed;
                }
                await destination.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return WebSocketPumpOutcome.Cancelled;
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or ObjectDisposedException or HttpListenerException)
        {
            return WebSocketPumpOutcome.Faulted;
        }
    }
}
