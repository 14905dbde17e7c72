namespace WelbeTec.Service.Provisioner;

/// <summary>
/// Lifecycle evidence serialized in the result; protocol versions list the versions the evidence
/// covers.
/// </summary>
internal sealed record ServiceLifecycleEvidence(
    int SchemaVersion,
    string Operation,
    string Outcome,
    string Phase,
    string? ServiceVersion,
    int[] ProtocolVersions,
    int RecoveryAttempts,
    string? ErrorCode
);
/// <summary>
/// Carries a stable snake_case failure code from a precondition or operation step.
/// </summary>
/// <returns>
/// Throws a process-level failure whose code is serialized without losing operator detail.
/// </returns>
internal class ProvisioningException(
    string code,
    bool retryable = false,
    string? failureStage = null,
    Exception? innerException = null,
    ServiceLifecycleFailureDetail? failureDetail = null) : Exception(code, innerException)
{
    /// <summary>
    /// The code is also the exception message, so logs show the stable code.
    /// </summary>
    internal string Code { get; } = code;
    internal bool Retryable { get; } = retryable;
    /// <summary>
    /// Unknown stage names are dropped here as well, matching the result's normalization.
    /// </summary>
    internal string? FailureStage { get; } = ProvisioningFailureStage.Normalize(failureStage);
    internal ServiceLifecycleFailureDetail? FailureDetail { get; } = failureDetail;
}
