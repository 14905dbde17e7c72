/*
 * Tracks service health for reporting: whether both listeners are up, the last failure code, and
 * whether forwarding is pending, healthy or degraded. Forwarding successes and failures take
 * numbers from one shared sequence under a lock, so ForwardingState can tell which came last by
 * comparing them.
 */
namespace WelbeTec.Service.Runtime;

internal sealed class ServiceHealthState
{
    private readonly object _forwardingGate = new();
    private int _listenerCount;
    private string? _lastFailureCode;
    private long _forwardingSequence;
    private long _lastForwardingSuccess;
    private long _lastForwardingFailure;
    /// <summary>
    /// Ready means exactly two listeners; any other count, including one, is not ready.
    /// </summary>
    internal bool BothListenersReady => Volatile.Read(ref _listenerCount) == 2;
    internal string? LastFailureCode => Volatile.Read(ref _lastFailureCode);
    internal void MarkListenersReady(int count) => Volatile.Write(ref _listenerCount, count);
    internal void MarkListenersStopped() => Volatile.Write(ref _listenerCount, 0);
    internal void RecordFailure(string code) => Volatile.Write(ref _lastFailureCode, code);

    internal long RecordForwardingSuccess()
    {
        // The returned number identifies this success, so a later failure can be tied to it
        // through the sessionGeneration overload.
        lock (_forwardingGate) return _lastForwardingSuccess = ++_forwardingSequence;
    }

    internal void RecordForwardingFailure(string code)
    {
        lock (_forwardingGate)
        {
            RecordFailure(code);
            _lastForwardingFailure = ++_forwardingSequence;
        }
    }

    internal bool RecordForwardingFailure(long sessionGeneration, string code)
    {
        lock (_forwardingGate)
        {
            // Only a failure for the session that last succeeded counts. Example: success returns
            // 3, and failure(3) sets both values to 3, which reads as degraded; after a success
            // numbered 4, failure(3) returns false and changes nothing.
            if (_lastForwardingSuccess != sessionGeneration) return false;
            RecordFailure(code);
            _lastForwardingFailure = sessionGeneration;
            return true;
        }
    }

    internal string ForwardingState(bool hasLease)
    {
        if (!hasLease) return "unavailable";
        lock (_forwardingGate)
        {
            if (_lastForwardingSuccess == 0 && _lastForwardingFailure == 0) return "pending";
            // Healthy only when the latest success is strictly newer than the latest failure;
            // equal values, as set by the generation overload, mean degraded.
            return _lastForwardingSuccess > 0 && _lastForwardingSuccess > _lastForwardingFailure
                ? "healthy" : "degraded";
        }
    }
}
