namespace WelbeTec.Service.Control;

/// <summary>
/// The stage at which an authenticated request was denied. Only these names are kept or logged;
/// the caller always sees the same generic authentication_failed answer.
/// </summary>
internal static class ServiceAuthenticationFailureStage
{
    internal const string CallerBinding = "auth_caller_binding";
    internal const string PeerBinding = "auth_peer_binding";
    internal const string RequestProof = "auth_request_proof";
    internal const string StoreLoad = "auth_store_load";
    internal const string PeerImpersonation = "peer_impersonation";
    internal const string PeerProcessId = "peer_process_id";
    internal const string PeerSession = "peer_session";
    internal const string PeerIdentity = "peer_identity";
    internal const string PeerProcessOpen = "peer_process_open";
    internal const string PeerImagePath = "peer_image_path";
    internal const string PeerImageRead = "peer_image_read";
    internal const string PeerImageTrust = "peer_image_trust";

    internal static string? Normalize(string? value)
    {
        // Only the listed stage names pass through unchanged; any other value, including null or a
        // different casing, becomes null so an unknown stage is never logged.
        return value is CallerBinding or PeerBinding or RequestProof or StoreLoad or PeerImpersonation
            or PeerProcessId or PeerSession or PeerIdentity or PeerProcessOpen or PeerImagePath
            or PeerImageRead or PeerImageTrust
            ? value
            : null;
    }

    internal static void Log(ILogger logger, string? stage) =>
        logger.LogWarning("Service caller authentication failed at stage {AuthenticationFailureStage}.", Normalize(stage) ?? "unknown");
}
