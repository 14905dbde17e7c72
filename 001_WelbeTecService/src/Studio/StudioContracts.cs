using WelbeTec.Service.Control;

namespace WelbeTec.Service.Studio;

/// <summary>
/// One user's studio auto-launch preference as the launch state file keeps it. The first seven
/// fields are the binding that StudioLaunchStateStore.Binding hashes; the rest is launch state.
/// </summary>
internal sealed record StudioLaunchPreference(
    string CredentialId,
    string InstallationId,
    string Channel,
    string UserSid,
    string ExecutablePath,
    string ExecutableSha256,
    string SignerThumbprint,
    string? SignerPublisher,
    bool Enabled,
    string? LastObservedGeneration,
    long? LastDemandAtMs,
    bool DemandConsumed,
    string? AdmittedBinding);

internal enum StudioLaunchTaskStatus
{
    Unavailable,
    Ready,
    Running
}

/// <summary>
/// What a studio_preferences request answers: whether the caller's preference is enabled, whether
/// its launch task is ready or already running, and a reason code when it is not ready.
/// </summary>
internal sealed record WindowsStudioAutoLaunchStatus(bool Enabled, bool Ready, bool Running, string ReasonCode);

internal interface IStudioDiscovery
{
    WindowsStudioSnapshot Snapshot(string authenticatedUserSid);
}

internal interface IStudioServiceContextInspector
{
    StudioServiceContext Capture();
}

internal interface IStudioServiceSnapshotDiagnostic
{
    StudioServiceSnapshot Capture(string authenticatedUserSid, CancellationToken cancellationToken);
}

internal interface IStudioAutoLaunch
{
    WindowsStudioAutoLaunchStatus Configure(ServiceCaller caller, ServicePeerEvidence peer, string credentialId, bool enabled, Action<Action>? verifyAsUser);
}

/// <summary>
/// Overlay demand from the waiting page: a document request opens a demand token, and the page's
/// ready probe refreshes it; Refresh returns false when the token is no longer known.
/// </summary>
internal interface IStudioOverlayDemand
{
    string? OpenDocument();

    bool Refresh(string token);
}

internal interface IInteractiveSessionDiscovery
{
    /// <summary>
    /// The active interactive session of the user, or null when the user has none.
    /// </summary>
    int? FindActiveSession(string userSid);
}
