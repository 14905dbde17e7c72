namespace WelbeTec.Service.Provisioner;

/// <summary>
/// One app installation that uses the shared service, as the client reference registry keeps it.
/// </summary>
internal sealed record ServiceClientReference(
    int SchemaVersion,
    string InstallationId,
    string CredentialId,
    string Channel,
    string Architecture,
    string AppVersion,
    int[] SupportedProtocolVersions,
    string ExecutableSha256,
    string SignerThumbprint,
    string UserSid,
    long RegisteredAtMs,
    long VerifiedAtMs);

/// <summary>
/// The installations that use the shared service; every change raises Generation by one.
/// </summary>
internal sealed record ServiceClientReferenceRegistry(
    int SchemaVersion,
    long Generation,
    long UpdatedAtMs,
    ServiceClientReference[] References)
{
    internal static ServiceClientReferenceRegistry Empty(long nowMs) => new(1, 0, nowMs, []);
}

/// <summary>
/// A registry change and what it did: "registered", "refreshed" or "remove_shared_service".
/// </summary>
internal sealed record ServiceReferenceMutation(ServiceClientReferenceRegistry Registry, string Outcome);

internal interface IServiceClientReferenceStore
{
    ServiceClientReferenceRegistry Load(long nowMs);

    void Save(ServiceClientReferenceRegistry registry);
}
