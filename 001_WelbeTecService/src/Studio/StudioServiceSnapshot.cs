/*
 * Captures a size- and time-bounded diagnostic snapshot of discovered processes for one user SID,
 * paired with the service's own context. Capture admits one caller at a time. It reads the service
 * context, runs discovery, then rereads the context and rejects the result if the readings differ.
 * Discovery output then passes through strict validation in Project. Every exit yields a
 * schema-version-1 snapshot whose JSON size is checked against MaximumResultBytes, and failures
 * carry an empty process list and a lowercase reason code.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace WelbeTec.Service.Studio;

internal sealed record StudioServiceSnapshot(
    int SchemaVersion,
    string Status,
    bool Complete,
    string? ReasonCode,
    long StartedAtMs,
    long CompletedAtMs,
    long ElapsedMs,
    bool ContextVerified,
    StudioServiceContext? Context,
    IReadOnlyList<StudioServiceProcess> Processes);

internal sealed class StudioServiceSnapshotDiagnostic(
    IStudioDiscovery discovery,
    IStudioServiceContextInspector contextInspector,
    TimeProvider clock)
    : IStudioServiceSnapshotDiagnostic
{
    /// <summary>
    /// Checked only between steps, so a slow injected call can overrun it before the capture
    /// reports deadline_exceeded.
    /// </summary>
    internal static readonly TimeSpan CaptureBudget = TimeSpan.FromSeconds(5);
    internal const int MaximumResultBytes = 61_440;
    /// <summary>
    /// Used with Wait(0), so a concurrent Capture gets diagnostic_busy instead of blocking.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public StudioServiceSnapshot Capture(
        string authenticatedUserSid,
        CancellationToken cancellationToken)
    {
        // The wall-clock value is only reported; the monotonic timestamp below drives elapsed time
        // and the deadline.
        long startedAt = clock.GetUtcNow().ToUnixTimeMilliseconds();
        long started = clock.GetTimestamp();
        StudioServiceContext? before = null;
        // Returning before the try keeps the finally from releasing a gate this call never
        // acquired.
        if (!gate.Wait(0))
        {
            return Failed("diagnostic_busy", startedAt, started, before);
        }
        try
        {
            if (TimedOut(started, cancellationToken)) { return Failed("deadline_exceeded", startedAt, started, before); }
            StudioServiceContext firstContext = contextInspector.Capture();
            if (!IsValidContext(firstContext))
            {
                return Failed("invalid_service_context", startedAt, started, before);
            }
            // before stays null until the context validates, so earlier failures report no
            // context.
            before = firstContext;
            if (TimedOut(started, cancellationToken)) { return Failed("deadline_exceeded", startedAt, started, before); }
            WindowsStudioSnapshot source = discovery.Snapshot(authenticatedUserSid);
            // A second reading after discovery catches a change of service context while discovery
            // ran.
            StudioServiceContext secondContext = contextInspector.Capture();
            if (!IsValidContext(secondContext) || before != secondContext)
            {
                return Failed("context_changed", startedAt, started, before);
            }
            // From here the context has been checked twice, so failures pass true and keep
            // ContextVerified set.
            if (TimedOut(started, cancellationToken)) { return Failed("deadline_exceeded", startedAt, started, before, true); }
            IReadOnlyList<StudioServiceProcess>? projected = Project(source);
            if (projected is null)
            {
                return Failed("invalid_snapshot", startedAt, started, before, true);
            }
            // Project already guarantees that Complete implies status available with no reason, so
            // reason is null exactly for complete snapshots; a malformed discovery reason becomes
            // discovery_unavailable.
            string? reason = source.Complete && source.Status == "available"
                ? null
                : IsReasonCode(source.ReasonCode) ? source.ReasonCode : "discovery_unavailable";
            StudioServiceSnapshot verified = new(
                1,
                reason is null ? "available" : "unknown",
                reason is null,
                reason,
                startedAt,
                clock.GetUtcNow().ToUnixTimeMilliseconds(),
                Elapsed(started),
                true,
                before,
                projected);
            // Size is measured with the same Web options; an oversize result is replaced by a
            // failure with no processes.
            if (JsonSerializer.SerializeToUtf8Bytes(verified, JsonOptions).Length > MaximumResultBytes)
            {
                return Failed("result_limit", startedAt, started, before, true);
            }
            // A final deadline check keeps a late result from being returned as available.
            return TimedOut(started, cancellationToken)
                ? Failed("deadline_exceeded", startedAt, started, before, true)
                : verified;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Injected-component exceptions become a generic failure, while OutOfMemoryException
            // propagates.
            return Failed("diagnostic_unavailable", startedAt, started, before);
        }
        finally
        {
            gate.Release();
        }
    }

    internal static bool IsValidContext(StudioServiceContext? value)
    {
        // A null value fails the property pattern; session 0 is required here, whereas discovered
        // processes must have a positive session.
        return value is { ProcessId: > 0 }
            && IsCreationId(value.CreationId)
            && value.SessionId == 0
            && value.LocalService
            && value.Unimpersonated
            && value.RegisteredScmProcess;
    }

    private static bool IsCreationId(string? value)
    {
        // Example: "0" parses to zero and fails, and "18446744073709551616" has 20 digits but
        // overflows TryParse; the digit check also rejects signs and whitespace that TryParse
        // might accept.
        return value is { Length: > 0 and <= 20 }
            && value.All(char.IsAsciiDigit)
            && ulong.TryParse(value, out ulong parsed)
            && parsed > 0;
    }

    private static bool IsReasonCode(string? value)
    {
        // Allows 1 to 64 characters from lowercase a–z, digits and underscore only.
        return value is { Length: > 0 and <= 64 }
            && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    }

    private static IReadOnlyList<StudioServiceProcess>? Project(WindowsStudioSnapshot source)
    {
        // Rejects unknown statuses, a Complete snapshot that is not available or carries a reason,
        // a null process array, or more than 128 processes.
        if (source.Status is not ("available" or "unknown" or "unsupported")
            || source.Complete && (
                source.Status != "available" || source.ReasonCode is not null)
            || source.Processes is null
            || source.Processes.Length > 128)
        {
            return null;
        }
        // An incomplete snapshot is accepted only when empty, so partial process lists are never
        // passed on.
        if (!source.Complete)
        {
            return source.Processes.Length == 0
                ? Array.Empty<StudioServiceProcess>()
                : null;
        }
        List<StudioServiceProcess> processes = new(source.Processes.Length);
        HashSet<int> processIds = new();
        // Shared across processes, so the total endpoint count is capped at 128 even though each
        // process may list up to 64.
        int endpointCount = 0;
        foreach (WindowsStudioProcess process in source.Processes)
        {
            // HashSet.Add returns false for a repeated pid, which rejects the whole snapshot; the
            // version allows ASCII letters, digits, '+', '-' and '.'.
            if (process is null
                || process.Pid <= 0
                || !processIds.Add(process.Pid)
                || !IsCreationId(process.CreationId)
                || process.SessionId <= 0
                || process.Version is not { Length: > 0 and <= 128 }
                || process.Version.Any(character =>
                    !char.IsAsciiLetterOrDigit(character)
                    && character is not ('+' or '-' or '.'))
                || process.Endpoints is null
                || process.Endpoints.Length > 64)
            {
                return null;
            }
            List<StudioServiceEndpoint> endpoints = new(process.Endpoints.Length);
            // Scoped per process, so the same host and port may appear under different processes.
            HashSet<(string Host, int Port)> endpointKeys = new();
            foreach (WindowsStudioEndpoint endpoint in process.Endpoints)
            {
                // The increment runs before the comparison, so the 129th endpoint overall fails;
                // ports below 1024 are rejected.
                if (endpoint is null
                    || endpoint.Host is not ("127.0.0.1" or "::1")
                    || endpoint.Port is < 1024 or > 65535
                    || !endpointKeys.Add((endpoint.Host, endpoint.Port))
                    || ++endpointCount > 128)
                {
                    return null;
                }
                endpoints.Add(new StudioServiceEndpoint(endpoint.Host, endpoint.Port));
            }
            processes.Add(new StudioServiceProcess(
                process.Pid,
                process.CreationId,
                process.SessionId,
                process.Version,
                new ReadOnlyCollection<StudioServiceEndpoint>(endpoints)));
        }
        return new ReadOnlyCollection<StudioServiceProcess>(processes);
    }

    /// <summary>
    /// A reason that is not a valid code becomes diagnostic_unavailable.
    /// </summary>
    private StudioServiceSnapshot Failed(
        string reason,
        long startedAt,
        long started,
        StudioServiceContext? context,
        bool verified = false)
    {
        StudioServiceSnapshot value = new(
            1,
            "unknown",
            false,
            IsReasonCode(reason) ? reason : "diagnostic_unavailable",
            startedAt,
            clock.GetUtcNow().ToUnixTimeMilliseconds(),
            Elapsed(started),
            verified,
            context,
            Array.Empty<StudioServiceProcess>());
        if (JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions).Length > MaximumResultBytes)
        {
            // If even the failure is too large, the context is dropped and marked unverified.
            return value with { ReasonCode = "result_limit", ContextVerified = false, Context = null };
        }
        return value;
    }

    private long Elapsed(long started)
    {
        // The cast truncates fractional milliseconds, and Math.Max clamps any negative value to
        // zero.
        return Math.Max(0L, (long)clock.GetElapsedTime(started).TotalMilliseconds);
    }

    private bool TimedOut(long started, CancellationToken cancellationToken)
    {
        // Cancellation is read as a flag and never throws, so Capture always returns a snapshot
        // for it.
        return cancellationToken.IsCancellationRequested || clock.GetElapsedTime(started) > CaptureBudget;
    }
}
