namespace WelbeTec.Service.Proxy;

internal readonly record struct WebSocketPumpTerminal(WebSocketPumpDirection Direction, WebSocketPumpOutcome Outcome);

/// <summary>
/// Records whichever pump finishes first; later completions are ignored by TrySetResult.
/// </summary>
internal sealed class WebSocketPumpCompletionFence
{
    /// <summary>
    /// Continuations run asynchronously so a waiter on FirstTerminal does not run inline inside the
    /// finishing pump.
    /// </summary>
    private readonly TaskCompletionSource<WebSocketPumpTerminal> _firstTerminal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task<WebSocketPumpTerminal> FirstTerminal => _firstTerminal.Task;

    internal async Task<WebSocketPumpOutcome> RunAsync(WebSocketPumpDirection direction, Func<Task<WebSocketPumpOutcome>> startPump)
    {
        var outcome = await startPump();
        _firstTerminal.TrySetResult(new WebSocketPumpTerminal(direction, outcome));
        return outcome;
    }
}

internal readonly record struct WebSocketPumpCompletion(
    WebSocketPumpOutcome UpstreamToDownstream,
    WebSocketPumpOutcome DownstreamToUpstream,
    WebSocketPumpDirection FirstDirection)
{
    /// <summary>
    /// Any direction other than UpstreamToDownstream maps to the downstream outcome.
    /// </summary>
    internal WebSocketPumpOutcome FirstOutcome =>
        FirstDirection != WebSocketPumpDirection.UpstreamToDownstream ? DownstreamToUpstream : UpstreamToDownstream;
}

internal enum WebSocketPumpDirection
{
    UpstreamToDownstream,
    DownstreamToUpstream
}

/// <summary>
/// How one direction of a relayed WebSocket ended: its source sent a close frame, the relay failed
/// on either socket, or the service stopped it.
/// </summary>
internal enum WebSocketPumpOutcome
{
    Closed,
    Faulted,
    Cancelled
}
