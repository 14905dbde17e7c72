/*
 * Holds the records that describe a status snapshot of found processes, each with its host and
 * port endpoints, plus an exception that carries a failure reason; Unknown builds a fallback
 * snapshot.
 */
using System;

namespace WelbeTec.Service.Provisioner;

internal sealed class StudioAppDiscoveryException : Exception
{
    public StudioAppDiscoveryException(string reason) : base(reason)
    {
        Reason = reason;
    }

    internal string Reason { get; }
}

internal sealed record StudioAppEndpoint(string Host, int Port);

internal sealed record StudioAppProcess(
    int Pid,
    string CreationId,
    int SessionId,
    string Version,
    StudioAppEndpoint[] Endpoints);

internal sealed record StudioAppSnapshot(
    string Status,
    bool Complete,
    long CheckedAtMs,
    string? ReasonCode,
    StudioAppProcess[] Processes)
{
    /// <summary>
    /// System.Text.Json skips Evidence when serializing, and it can be set only through an
    /// initializer.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal StudioNativeEvidence? Evidence { get; init; }

    internal static StudioAppSnapshot Unknown(string reason)
    {
        // Marks the snapshot incomplete, stamps it with the current UTC time in Unix milliseconds,
        // and uses an empty process array rather than null.
        return new StudioAppSnapshot(
            "unknown",
            false,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            reason,
            Array.Empty<StudioAppProcess>());
    }
}
