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

/// <summary>
/// The registry as clients-v1.json under the service root: absent means empty, anything that
/// does not validate is reference_registry_invalid, and a save replaces the file in one step.
/// </summary>
internal sealed class FileServiceClientReferenceStore(string path, Action<string> secureFile) : IServiceClientReferenceStore
{
    internal const string FileName = "clients-v1.json";
    private const int MaximumBytes = 64 * 1024;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    internal static FileServiceClientReferenceStore Production(string root, Action<string> secureFile) => new(Path.Combine(root, FileName), secureFile);

    public ServiceClientReferenceRegistry Load(long nowMs)
    {
        try
        {
            if (!File.Exists(path)) return ServiceClientReferenceRegistry.Empty(nowMs);
            var info = new FileInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaximumBytes) throw new ProvisioningException("reference_registry_invalid");
            var registry = System.Text.Json.JsonSerializer.Deserialize<ServiceClientReferenceRegistry>(File.ReadAllBytes(path), JsonOptions)
                ?? throw new ProvisioningException("reference_registry_invalid");
            ServiceClientReferenceRegistryPolicy.Validate(registry);
            return registry;
        }
        catch (ProvisioningException) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { throw new ProvisioningException("reference_registry_invalid"); }
    }

    public void Save(ServiceClientReferenceRegistry registry)
    {
        ServiceClientReferenceRegistryPolicy.Validate(registry);
        try
        {
            ProvisioningAtomicFile.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(registry, JsonOptions) + Environment.NewLine, new System.Text.UTF8Encoding(false), secureFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ProvisioningException("reference_registry_write_failed", true);
        }
    }
}
