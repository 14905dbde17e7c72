/*
 * Builds, checks and changes a registry of client references to a shared service. Create makes one
 * reference from a request, a manifest and a caller. Register adds it, or replaces the entry with
 * the same installation id, and returns a new registry with the generation raised by one. Remove
 * checks the caller's ownership and the expected generation before it returns an emptied registry.
 * Validate runs on each input and each result, and the records at the end hold removal checkpoint
 * and receipt state.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WelbeTec.Service.Provisioner;

internal static partial class ServiceClientReferenceRegistryPolicy
{
    /// <summary>
    /// Validate enforces this cap on any registry, and Register checks it before adding.
    /// </summary>
    internal const int MaximumReferences = 16;
    /// <summary>
    /// Matching is ordinal, so "X64" or "Windows_Store" is rejected.
    /// </summary>
    private static readonly HashSet<string> Channels = new(StringComparer.Ordinal) { "windows_direct", "windows_store" };
    private static readonly HashSet<string> Architectures = new(StringComparer.Ordinal) { "x64", "arm64" };

    /// <summary>
    /// Accepts three numeric parts with an optional hyphen suffix, such as "2.10.3" or
    /// "2.10.3-rc.1", but not "2.10".
    /// </summary>
    [GeneratedRegex("^\\d+\\.\\d+\\.\\d+(?:-[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)] private static partial Regex VersionPattern();
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    /// <summary>
    /// Accepts 40 or 64 lowercase hex digits only, which is why Create lowercases the caller's
    /// values.
    /// </summary>
    [GeneratedRegex("^(?:[0-9a-f]{40}|[0-9a-f]{64})$", RegexOptions.CultureInvariant)] private static partial Regex ThumbprintPattern();
    /// <summary>
    /// Requires "S-1-" followed by 2 to 15 hyphen-separated numbers, such as "S-1-5-21-7-8-9-1001".
    /// </summary>
    [GeneratedRegex("^S-1-(?:\\d+-){1,14}\\d+$", RegexOptions.CultureInvariant)] private static partial Regex SidPattern();

    /// <summary>
    /// Both timestamps start at nowMs; Register may later restore an earlier RegisteredAtMs.
    /// </summary>
    internal static ServiceClientReference Create(ProvisioningRequest request, BundleManifest manifest, CallerIdentity caller, long nowMs)
        => new(1, request.InstallationId.ToString("D"), request.CredentialId.ToString("D"), request.Channel, request.Architecture, request.AppVersion, SupportedProtocolWindow(manifest.ProtocolVersion), caller.ExecutableSha256.ToLowerInvariant(), caller.SignerThumbprint.ToLowerInvariant(), caller.UserSid, nowMs, nowMs);

    /// <summary>
    /// For example, 5 gives [5, 4], while 1, 0 or a negative value gives [1]. This fits the
    /// one-or-two-entry rule in ValidateReference.
    /// </summary>
    internal static int[] SupportedProtocolWindow(int current) => current > 1 ? [current, checked(current - 1)] : [1];

    internal static ServiceReferenceMutation Register(ServiceClientReferenceRegistry current, ServiceClientReference reference, long nowMs)
    {
        Validate(current); ValidateReference(reference);
        // The entry with the same installation id is dropped here, so a re-registration replaces
        // it instead of counting as a duplicate.
        var references = current.References.Where(item => !string.Equals(item.InstallationId, reference.InstallationId, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only another installation can hold the same credential id at this point.
        if (references.Any(item => string.Equals(item.CredentialId, reference.CredentialId, StringComparison.OrdinalIgnoreCase))) throw new ProvisioningException("reference_conflict", false);
        // The replaced entry is not counted, so refreshing an installation in a full registry of
        // 16 succeeds, while adding a new one fails.
        if (references.Count >= MaximumReferences) throw new ProvisioningException("reference_limit_reached", false);
        var previous = current.References.FirstOrDefault(item => string.Equals(item.InstallationId, reference.InstallationId, StringComparison.OrdinalIgnoreCase));
        // A refresh keeps the first registration time and moves only the verification time
        // forward.
        references.Add(reference with { RegisteredAtMs = previous?.RegisteredAtMs ?? reference.RegisteredAtMs, VerifiedAtMs = nowMs });
        // An ordinal sort by installation id gives the same order for the same set of entries.
        references.Sort((left, right) => string.CompareOrdinal(left.InstallationId, right.InstallationId));
        // The checked add throws OverflowException rather than wrapping at long.MaxValue.
        var next = new ServiceClientReferenceRegistry(1, checked(current.Generation + 1), nowMs, [.. references]);
        // This also fails when nowMs is earlier than a preserved RegisteredAtMs, because
        // VerifiedAtMs must not precede it.
        Validate(next);
        return new(next, previous is null ? "registered" : "refreshed");
    }

    internal static ServiceReferenceMutation Remove(ServiceClientReferenceRegistry current, Guid installationId, long expectedGeneration, bool callerOwnershipVerified, long nowMs)
    {
        Validate(current);
        if (!callerOwnershipVerified) throw new ProvisioningException("reference_unverified", false);
        // This is the only error in the class raised with true as its second argument.
        if (current.Generation != expectedGeneration) throw new ProvisioningException("reference_registry_stale", true);
        var id = installationId.ToString("D");
        if (!current.References.Any(item => string.Equals(item.InstallationId, id, StringComparison.OrdinalIgnoreCase))) throw new ProvisioningException("reference_not_found", false);
        // The result holds no references at all, not only the named one.
        var next = new ServiceClientReferenceRegistry(1, checked(current.Generation + 1), nowMs, []);
        Validate(next);
        return new(next, "remove_shared_service");
    }

    internal static void Validate(ServiceClientReferenceRegistry registry)
    {
        // Header checks run before the entries are inspected.
        if (registry.SchemaVersion != 1 || registry.Generation < 0 || registry.UpdatedAtMs < 0 || registry.References is null || registry.References.Length > MaximumReferences) throw new ProvisioningException("reference_registry_invalid", false);
        foreach (var reference in registry.References) ValidateReference(reference);
        // Installation ids and credential ids must each be unique regardless of case.
        if (registry.References.Select(static item => item.InstallationId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != registry.References.Length || registry.References.Select(static item => item.CredentialId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != registry.References.Length) throw new ProvisioningException("reference_registry_invalid", false);
    }

    private static void ValidateReference(ServiceClientReference reference)
    {
        // Besides the format checks, the protocol list must hold one or two distinct positive
        // values, and VerifiedAtMs must be at least RegisteredAtMs.
        if (reference.SchemaVersion != 1 || !Guid.TryParseExact(reference.InstallationId, "D", out _) || !Guid.TryParseExact(reference.CredentialId, "D", out _) || !Channels.Contains(reference.Channel) || !Architectures.Contains(reference.Architecture) || !VersionPattern().IsMatch(reference.AppVersion) || reference.SupportedProtocolVersions is null || reference.SupportedProtocolVersions.Length is < 1 or > 2 || reference.SupportedProtocolVersions.Any(static version => version <= 0) || reference.SupportedProtocolVersions.Distinct().Count() != reference.SupportedProtocolVersions.Length || !Sha256Pattern().IsMatch(reference.ExecutableSha256) || !ThumbprintPattern().IsMatch(reference.SignerThumbprint) || !SidPattern().IsMatch(reference.UserSid) || reference.RegisteredAtMs < 0 || reference.VerifiedAtMs < reference.RegisteredAtMs) throw new ProvisioningException("reference_registry_invalid", false);
    }
}

internal sealed record ServiceRemovalCredentialOwner(string CredentialId, string InstallationId, string UserSid, string Channel)
{
    /// <summary>
    /// Copies the four identity fields of a reference.
    /// </summary>
    internal static ServiceRemovalCredentialOwner FromReference(ServiceClientReference reference)
        => new(reference.CredentialId, reference.InstallationId, reference.UserSid, reference.Channel);
}

/// <summary>
/// CredentialOwners is left out of the serialized JSON when it is null.
/// </summary>
internal sealed record ServiceFinalRemovalCheckpoint(int SchemaVersion, Guid OperationId, string Phase, string InstallationId, string CredentialId, string UserSid, string Channel, string CredentialSha256, string HostsSha256, long ExpectedRegistryGeneration, long UpdatedAtMs, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ServiceRemovalCredentialOwner[]? CredentialOwners = null);

/// <summary>
/// Written once the final removal has deleted everything, so a retried removal of the same
/// installation recognizes that it is already complete.
/// </summary>
internal sealed record ServiceFinalRemovalCompletionReceipt(int SchemaVersion, Guid OperationId, string InstallationId, string CredentialId, string UserSid, string Channel, long ExpectedRegistryGeneration, long CompletedAtMs, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ServiceRemovalCredentialOwner[]? CredentialOwners = null);
