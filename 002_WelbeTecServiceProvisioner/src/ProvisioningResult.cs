/*
 * Builds the single result record that one provisioning run reports, in one of three shapes:
 * success, failure or awaiting approval. Each factory fills the positional fields with fixed phase
 * and progress values. Failure stage strings pass through a fixed list of known stage names, and
 * unknown stage names become null. Optional trailing fields are left out of the JSON when they are
 * null, so a plain result carries no empty stage, diagnostics or lifecycle keys.
 */
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;

internal static class ProvisioningFailureStage
{
    internal const string Authority = "authority";
    internal const string OperationLock = "operation_lock";
    internal const string RetainedStorage = "retained_storage";
    internal const string ReadExistingState = "read_existing_state";
    internal const string PrepareUpdate = "prepare_update";
    internal const string BackupService = "backup_service";
    internal const string BackupCredential = "backup_credential";
    internal const string InstallServicePayload = "install_service_payload";
    internal const string InstallCredential = "install_credential";
    internal const string WriteHosts = "write_hosts";
    internal const string UrlReservation = "url_reservation";
    internal const string ServiceCreate = "service_create";
    internal const string ServiceConfig = "service_config";
    internal const string ServiceStart = "service_start";
    internal const string VerifyHealth = "verify_health";
    internal const string CommitReference = "commit_reference";
    internal const string Rollback = "rollback";

    /// <summary>
    /// Returns the input only when it exactly matches one of the seventeen constants above, using
    /// ordinal, case-sensitive comparison. Any other value, including null, returns null. For
    /// example, "write_hosts" is kept, but "Write_Hosts" becomes null.
    /// </summary>
    internal static string? Normalize(string? value)
    {
        return value is Authority or OperationLock or RetainedStorage or ReadExistingState
            or PrepareUpdate or BackupService or BackupCredential or InstallServicePayload
            or InstallCredential or WriteHosts or UrlReservation or ServiceCreate or ServiceConfig or ServiceStart
            or VerifyHealth or CommitReference or Rollback
            ? value
            : null;
    }
}
/// <summary>
/// Builds one machine-readable result for a complete provisioning process invocation.
/// </summary>
/// <returns>
/// Returns the result object that is serialized to stdout exactly once by the process.
/// </returns>
internal sealed record ProvisioningResult(
    int SchemaVersion,
    string Command,
    string Phase,
    int ProgressPercent,
    bool Installed,
    string? ServiceVersion,
    int? ProtocolVersion,
    bool RestartRequired,
    bool Retryable,
    string? ErrorCode,
    string InstallationId,
    string CredentialId,
    CallerIdentity? Caller,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FailureStage = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ServiceDiagnosticReport? Diagnostics = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ServiceRepairProgress? RepairProgress = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ReferenceGeneration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ServiceLifecycleEvidence? Lifecycle = null)
{
    /// <summary>
    /// Always reports phase "complete" at 100 percent, with no error code and not retryable.
    /// ProtocolVersion is 1 only when installed is true, otherwise null. ReferenceGeneration comes
    /// from the mutation's registry generation, so it is left out of the JSON when no mutation is
    /// passed.
    /// </summary>
    internal static ProvisioningResult Success(
        ProvisioningRequest request,
        bool installed,
        CallerIdentity caller,
        string? version = null,
        ServiceDiagnosticReport? diagnostics = null,
        ServiceRepairProgress? repairProgress = null,
        ServiceReferenceMutation? referenceMutation = null,
        ServiceLifecycleOutcome? lifecycleOutcome = null)
        => new(
            1,
            request.Command,
            "complete",
            100,
            installed,
            version,
            installed ? 1 : null,
            false,
            false,
            null,
            request.InstallationId.ToString("D"),
            request.CredentialId.ToString("D"),
            caller,
            null,
            diagnostics,
            repairProgress,
            referenceMutation?.Registry.Generation,
            CreateLifecycleEvidence(
                request.Command,
                version,
                lifecycleOutcome));

    /// <summary>
    /// Accepts a null request, in which case the command falls back to "diagnose" and both ids are
    /// null. The UacCancelled code gives phase "cancelled" and drops any failure stage. Every other
    /// code gives phase "failed" and keeps the stage only if Normalize accepts it. Progress stays
    /// at 100 and retryable defaults to true.
    /// </summary>
    internal static ProvisioningResult Failure(
        ProvisioningRequest? request,
        string code,
        bool retryable = true,
        ServiceDiagnosticReport? diagnostics = null,
        ServiceRepairProgress? repairProgress = null,
        string? failureStage = null)
        => new(
            1,
            request?.Command ?? "diagnose",
            code == ProvisioningErrorCodes.UacCancelled ? "cancelled" : "failed",
            100,
            false,
            null,
            null,
            false,
            retryable,
            code,
            request?.InstallationId.ToString("D"),
            request?.CredentialId.ToString("D"),
            null,
            code == ProvisioningErrorCodes.UacCancelled
                ? null
                : ProvisioningFailureStage.Normalize(failureStage),
            diagnostics,
            repairProgress);

    /// <summary>
    /// Reports a paused run at 25 percent. Installed state, version and protocol are copied from
    /// the diagnostics. The nested repair progress repeats the 25 percent and the ApprovalRequired
    /// code, marks the result as retryable, and records no mutation.
    /// </summary>
    internal static ProvisioningResult AwaitingApproval(
        ProvisioningRequest request,
        ServiceDiagnosticReport diagnostics)
        => new(
            1,
            request.Command,
            "awaiting_consent",
            25,
            diagnostics.Installed,
            diagnostics.ServiceVersion,
            diagnostics.ProtocolVersion,
            false,
            true,
            ProvisioningErrorCodes.ApprovalRequired,
            request.InstallationId.ToString("D"),
            request.CredentialId.ToString("D"),
            null,
            null,
            diagnostics,
            new ServiceRepairProgress(
                1,
                null,
                "awaiting_approval",
                25,
                ServiceMutationState.None,
                true,
                ProvisioningErrorCodes.ApprovalRequired));

    /// <summary>
    /// Yields evidence for install, update and remove commands, or for any command when an outcome
    /// is supplied; otherwise it returns null and the field is omitted from the JSON.
    /// </summary>
    private static ServiceLifecycleEvidence? CreateLifecycleEvidence(
        string operation,
        string? version,
        ServiceLifecycleOutcome? outcome)
    {
        var lifecycle = operation is ProvisioningCommands.Install
            or ProvisioningCommands.Update or ProvisioningCommands.Remove;
        if (!lifecycle && outcome is null)
        {
            return null;
        }

        // An outcome whose operation is Recover replaces the requested command name in the
        // evidence.
        var displayOperation = outcome?.Operation == ProvisioningCommands.Recover
            ? ProvisioningCommands.Recover
            : operation;
        // Without an outcome this yields "complete", the Committed phase, the passed version,
        // protocol versions [1], zero recovery attempts and no error code. For example, Update
        // with version "2.1" and no outcome gives exactly that record with "2.1" as its version.
        return new(
            1,
            displayOperation,
            outcome?.Outcome ?? "complete",
            outcome?.Phase ?? ServiceLifecyclePhases.Committed,
            outcome?.ServiceVersion ?? version,
            [1],
            outcome?.RecoveryAttempts ?? 0,
            outcome?.ErrorCode);
    }
}
