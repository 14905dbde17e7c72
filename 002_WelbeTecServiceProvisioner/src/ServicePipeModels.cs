/*
 * Immutable records for service repair and diagnostics; a diagnostic report can embed a journal
 * snapshot alongside its check findings and port-owner evidence.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record ServiceRepairJournalSnapshot(
    string OperationId,
    string Phase,
    long StartedAtMs,
    long UpdatedAtMs,
    bool Interrupted,
    string[] CompletedActions);

/// <summary>
/// Nullable members such as ServiceVersion, PortOwner and Journal may be absent from a report.
/// </summary>
internal sealed record ServiceDiagnosticReport(
    int SchemaVersion,
    string DiagnosticId,
    long GeneratedAtMs,
    string Overall,
    bool Installed,
    string? ServiceVersion,
    int? ProtocolVersion,
    ServiceDiagnosticFinding[] Checks,
    ServicePortOwnerEvidence? PortOwner,
    ServiceRepairJournalSnapshot? Journal,
    bool Redacted);

/// <summary>
/// ProgressPercent is a plain int, so nothing here limits its range.
/// </summary>
internal sealed record ServiceRepairProgress(
    int SchemaVersion,
    string OperationId,
    string Phase,
    int ProgressPercent,
    string Action,
    bool Retryable,
    string? ErrorCode);
