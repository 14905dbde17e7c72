/*
 * Describes the result of a studio service snapshot command: an outer record with a success flag,
 * error code and service version wraps a diagnostic. The diagnostic carries timing, context
 * verification and the captured processes with their endpoints.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable CA1416

namespace WelbeTec.Service.Provisioner;

internal sealed record StudioServiceSnapshotOutput(
    int SchemaVersion,
    string Command,
    bool Ok,
    string? ErrorCode,
    string? ServiceVersion,
    StudioSnapshotDiagnostic Diagnostic)
{
    /// <summary>
    /// Builds a failed result with status "unknown", using the given code as both error and reason,
    /// with no context and no processes. Elapsed time is clamped at zero, so started 500 and
    /// completed 400 gives 0 rather than -100.
    /// </summary>
    internal static StudioServiceSnapshotOutput Unknown(string code, long started, long completed) =>
        new(
            1,
            "studio-service-snapshot",
            false,
            code,
            null,
            new StudioSnapshotDiagnostic(1, "unknown", false, code, started, completed,
                Math.Max(0, completed - started), false, null, Array.Empty<StudioSnapshotProcess>()));
}

internal sealed record StudioSnapshotDiagnostic(
    int SchemaVersion,
    string Status,
    bool Complete,
    string ReasonCode,
    long StartedAtMs,
    long CompletedAtMs,
    long ElapsedMs,
    bool ContextVerified,
    StudioSnapshotContext? Context,
    IReadOnlyList<StudioSnapshotProcess> Processes);

internal sealed record StudioSnapshotProcess(
    int Pid,
    string CreationId,
    int SessionId,
    string? Version,
    IReadOnlyList<StudioSnapshotEndpoint> Endpoints);

