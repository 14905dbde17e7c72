/*
 * Decides whether an app caller may drive a service upgrade fallback, binds that decision to a
 * target payload hash and a registry snapshot, and runs the fallback as journaled phases.
 * RequireAuthority and RequireReplacementAuthority both funnel into RequireAuthorityCore. That
 * method cross-checks request, caller and manifest, matches the caller to a registry reference,
 * then calls ValidateTargetForClients. Create records a checkpoint, and ValidateBinding later
 * re-derives the same facts and demands they still match. ExecuteAsync saves each phase through
 * the checkpoint store, which FileServiceUpgradeFallbackCheckpointStore keeps as one JSON file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelbeTec.Service.Provisioner;

// Identity-only fallback. Payload and result contracts are intentionally not part of this file.
internal static class ServiceUpgradeFallback
{
    /// <summary>
    /// Whole-string match of major.minor.patch with an optional hyphen suffix: "1.2.3" and
    /// "1.2.3-beta.1" pass, while "1.2" and "1.2.3+build" fail; \z, unlike $, also rejects a
    /// trailing newline.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z.-]+)?\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// "S-1-" followed by two to fifteen dash-separated numbers; "S-1-5-18" matches as one "5-"
    /// group plus the final "18".
    /// </summary>
    private static readonly Regex SidPattern = new(
        @"\AS-1-(?:[0-9]+-){1,14}[0-9]+\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// These options shape the bytes that ComputeRegistrySha256 hashes, so changing them changes
    /// every registry hash and makes ValidateBinding reject pending checkpoints.
    /// </summary>
    private static readonly JsonSerializerOptions RegistryJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Ordinary path: the caller must already own a registry reference whose credential id matches
    /// the request.
    /// </summary>
    internal static void RequireAuthority(
        ProvisioningRequest request,
        BundleManifest manifest,
        CallerIdentity caller,
        ServiceClientReferenceRegistry registry,
        string? installedVersion)
    {
        RequireAuthorityCore(request, manifest, caller, registry, installedVersion, replacement: false);
    }

    /// <summary>
    /// Used when no matching reference is required; accepts "install" or "update", checks it as
    /// "update", skips the downgrade check and registers the caller's reference.
    /// </summary>
    internal static void RequireReplacementAuthority(
        ProvisioningRequest request,
        BundleManifest manifest,
        CallerIdentity caller,
        ServiceClientReferenceRegistry registry)
    {
        // Rejected here because the `with` expression below would fail on a null request, and
        // because RequireAuthorityCore only accepts "update".
        if (request is null || request.Command is not ("install" or "update"))
        {
            throw new ProvisioningException("reference_unverified");
        }

        RequireAuthorityCore(
            request with { Command = "update" },
            manifest,
            caller,
            registry,
            installedVersion: null,
            replacement: true);
    }

    private static void RequireAuthorityCore(
        ProvisioningRequest request,
        BundleManifest manifest,
        CallerIdentity caller,
        ServiceClientReferenceRegistry registry,
        string? installedVersion,
        bool replacement)
    {
        // Every failure collapses to one code. The caller must be the app process named in the
        // request, in a positive session, with the same installation id, channel, architecture and
        // version. Its SID must not be S-1-5-18, S-1-5-19 or S-1-5-20. The manifest must describe
        // that same version and architecture and list the request's channel among one or two
        // distinct valid channels.
        if (request is null || manifest is null || caller is null ||
            request.Command != "update" ||
            request.InstallationId == Guid.Empty ||
            request.CredentialId == Guid.Empty ||
            !IsChannel(request.Channel) ||
            !IsArchitecture(request.Architecture) ||
            !IsVersion(request.AppVersion) ||
            request.AppProcessId <= 0 ||
            caller.ProcessId != request.AppProcessId || caller.SessionId <= 0 ||
            caller.Role != "app" || !Guid.TryParseExact(caller.InstallationId, "D", out var callerInstallationId) ||
            callerInstallationId != request.InstallationId ||
            caller.Channel != request.Channel || caller.Architecture != request.Architecture ||
            caller.AppVersion != request.AppVersion || !IsSid(caller.UserSid) ||
            caller.UserSid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20" ||
            !IsSha256(caller.ExecutableSha256) || !IsThumbprint(caller.SignerThumbprint) ||
            manifest.SchemaVersion != 1 ||
            manifest.ProtocolVersion <= 0 ||
            manifest.Version != request.AppVersion || manifest.Architecture != request.Architecture ||
            manifest.Channels is not { Length: 1 or 2 } ||
            manifest.Channels.Any(channel => !IsChannel(channel)) ||
            manifest.Channels.Distinct(StringComparer.Ordinal).Count() != manifest.Channels.Length ||
            !manifest.Channels.Contains(request.Channel, StringComparer.Ordinal) ||
            manifest.PublisherThumbprints is not { Length: >= 1 and <= 4 } ||
            manifest.PublisherThumbprints.Any(thumbprint => !IsPublisherThumbprint(thumbprint)) ||
            manifest.Service is null || !IsSha256(manifest.Service.Sha256) || manifest.Service.Bytes <= 0 ||
            manifest.Provisioner is null || !IsSha256(manifest.Provisioner.Sha256) || manifest.Provisioner.Bytes <= 0)
        {
            throw new ProvisioningException("reference_unverified");
        }

        ValidateRegistry(registry);
        var installationId = request.InstallationId.ToString("D");
        var credentialId = request.CredentialId.ToString("D");
        // Registry ids may be stored in either hex case while ToString("D") yields lowercase, so
        // the match ignores case; if two references share the id, SingleOrDefault throws
        // InvalidOperationException.
        var reference = registry.References.SingleOrDefault(
            item => string.Equals(item.InstallationId, installationId, StringComparison.OrdinalIgnoreCase));
        // Outside replacement a reference must exist with the same credential id; in both modes an
        // existing reference must belong to the same SID, channel and architecture. A replacement
        // with no reference passes, but one whose reference has another user SID throws.
        if ((!replacement && (reference is null ||
            !string.Equals(reference.CredentialId, credentialId, StringComparison.OrdinalIgnoreCase))) ||
            reference is not null && (reference.UserSid != caller.UserSid ||
            reference.Channel != request.Channel || reference.Architecture != request.Architecture))
        {
            throw new ProvisioningException("reference_unverified");
        }

        // A null installedVersion, as in replacement, skips the downgrade check but not the
        // protocol check.
        ValidateTargetForClients(manifest, registry, installedVersion);

        if (replacement)
        {
            // The timestamp comes from the registry, not the clock: UpdatedAtMs 1000 with
            // references verified at 1200 and 900 gives 1200, and DefaultIfEmpty makes an empty
            // list count as 0.
            var now = Math.Max(
                registry.UpdatedAtMs,
                registry.References.Select(item => item.VerifiedAtMs).DefaultIfEmpty().Max());
            var registered = ServiceClientReferenceRegistryPolicy.Create(request, manifest, caller, now);
            ServiceClientReferenceRegistryPolicy.Register(registry, registered, now);
        }
    }

    /// <summary>
    /// Checks the manifest on its own, then requires every registered client to share at least one
    /// protocol version with the target; an empty registry passes that test.
    /// </summary>
    internal static void ValidateTargetForClients(
        BundleManifest manifest,
        ServiceClientReferenceRegistry registry,
        string? installedVersion)
    {
        if (manifest is null || manifest.SchemaVersion != 1 ||
            manifest.ProtocolVersion <= 0 || !IsVersion(manifest.Version) ||
            !IsArchitecture(manifest.Architecture) || manifest.Channels is not { Length: 1 or 2 } ||
            manifest.Channels.Any(channel => !IsChannel(channel)) ||
            manifest.Channels.Distinct(StringComparer.Ordinal).Count() != manifest.Channels.Length ||
            manifest.PublisherThumbprints is not { Length: >= 1 and <= 4 } ||
            manifest.PublisherThumbprints.Any(thumbprint => !IsPublisherThumbprint(thumbprint)) ||
            manifest.Service is null || !IsSha256(manifest.Service.Sha256) || manifest.Service.Bytes <= 0 ||
            manifest.Provisioner is null || !IsSha256(manifest.Provisioner.Sha256) || manifest.Provisioner.Bytes <= 0)
        {
            throw new ProvisioningException("service_incompatible");
        }

        ValidateRegistry(registry);
        // The window depends only on the manifest's protocol version, and a single reference with
        // no overlapping version blocks the whole upgrade.
        var protocols = ServiceClientReferenceRegistryPolicy.SupportedProtocolWindow(manifest.ProtocolVersion);
        if (registry.References.Any(item => !item.SupportedProtocolVersions.Intersect(protocols).Any()))
        {
            throw new ProvisioningException("incompatible_clients");
        }

        if (installedVersion is not null)
        {
            if (!IsVersion(installedVersion))
            {
                throw new ProvisioningException("invalid_version");
            }
            // A result of -2 means invalid_version and is tested before the negative check, since
            // -2 would otherwise read as a downgrade; 0, a same-version reinstall, is allowed.
            var comparison = ServiceLifecycleEngine.CompareVersions(manifest.Version, installedVersion);
            if (comparison == -2)
            {
                throw new ProvisioningException("invalid_version");
            }
            if (comparison < 0)
            {
                throw new ProvisioningException("downgrade_rejected");
            }
        }
    }

    /// <summary>
    /// Each call draws a new OperationId, so two checkpoints created for identical inputs are never
    /// the same operation in SameOperation.
    /// </summary>
    internal static ServiceUpgradeFallbackCheckpoint Create(
        ProvisioningRequest request,
        BundleManifest manifest,
        CallerIdentity caller,
        ServiceClientReferenceRegistry registry,
        string sourceSha256)
    {
        RequireAuthority(request, manifest, caller, registry, installedVersion: null);
        RequireTargetHash(manifest, sourceSha256);
        return new(
            1,
            Guid.NewGuid(),
            manifest.Version,
            sourceSha256,
            registry.Generation,
            ComputeRegistrySha256(registry),
            request.InstallationId.ToString("D"),
            request.CredentialId.ToString("D"),
            caller.UserSid,
            request.Channel,
            request.Architecture,
            "prepared");
    }

    /// <summary>
    /// Re-validates a stored checkpoint against current inputs. Any registry change, even with the
    /// same Generation, alters the hash and throws lifecycle_journal_invalid.
    /// </summary>
    internal static void ValidateBinding(
        ServiceUpgradeFallbackCheckpoint pending,
        ProvisioningRequest request,
        BundleManifest manifest,
        CallerIdentity caller,
        ServiceClientReferenceRegistry registry,
        string sourceSha256)
    {
        ValidateCheckpoint(pending);
        RequireAuthority(request, manifest, caller, registry, installedVersion: null);
        RequireTargetHash(manifest, sourceSha256);
        if (pending.TargetVersion != manifest.Version ||
            pending.TargetSha256 != sourceSha256 ||
            pending.RegistryGeneration != registry.Generation ||
            pending.RegistrySha256 != ComputeRegistrySha256(registry) ||
            pending.InstallationId != request.InstallationId.ToString("D") ||
            pending.CredentialId != request.CredentialId.ToString("D") ||
            pending.UserSid != caller.UserSid ||
            pending.Channel != request.Channel ||
            pending.Architecture != request.Architecture)
        {
            throw new ProvisioningException("lifecycle_journal_invalid");
        }
    }

    /// <summary>
    /// Canonicalizes before hashing: GUIDs are re-formatted lowercase, protocol lists sorted and
    /// references ordered by installation id. Registries differing only in GUID case, reference
    /// order or protocol order hash alike.
    /// </summary>
    internal static string ComputeRegistrySha256(ServiceClientReferenceRegistry registry)
    {
        ValidateRegistry(registry);
        var canonical = registry with
        {
            References = registry.References
                .Select(item => item with
                {
                    InstallationId = Guid.ParseExact(item.InstallationId, "D").ToString("D"),
                    CredentialId = Guid.ParseExact(item.CredentialId, "D").ToString("D"),
                    SupportedProtocolVersions = item.SupportedProtocolVersions.Order().ToArray(),
                })
                .OrderBy(item => item.InstallationId, StringComparer.Ordinal)
                .ToArray(),
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(canonical, RegistryJsonOptions);
        // Lowercase output is required, because IsSha256 in ValidateCheckpoint accepts only
        // lowercase hex.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    // Persist and advance the current step's fallback state before platform I/O so a
    // dropped response replays the exact operation instead of starting a fresh one.
    internal static async Task ExecuteAsync(
        ServiceUpgradeFallbackCheckpoint checkpoint,
        IServiceUpgradeFallbackCheckpointStore store,
        Func<Task> removeService,
        Func<Task> proveServiceAbsent,
        Func<Task> removePayload,
        Func<Task> provePayloadAbsent,
        Func<Task> installTarget,
        Func<Task> verifyTarget,
        Func<Task> retireFailedHistory,
        CancellationToken cancellationToken = default)
    {
        // All inputs are checked before the journal is touched, so a bad argument leaves any
        // stored checkpoint unchanged.
        ValidateCheckpoint(checkpoint);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(removeService);
        ArgumentNullException.ThrowIfNull(proveServiceAbsent);
        ArgumentNullException.ThrowIfNull(removePayload);
        ArgumentNullException.ThrowIfNull(provePayloadAbsent);
        ArgumentNullException.ThrowIfNull(installTarget);
        ArgumentNullException.ThrowIfNull(verifyTarget);
        ArgumentNullException.ThrowIfNull(retireFailedHistory);
        cancellationToken.ThrowIfCancellationRequested();

        // A journal from another operation, even one differing only in OperationId, blocks this
        // run; a matching one is allowed, but its phase is not used to skip work.
        var existing = store.Load();
        if (existing is not null)
        {
            ValidateCheckpoint(existing);
            if (!SameOperation(existing, checkpoint))
            {
                throw new ProvisioningException("lifecycle_journal_invalid");
            }
        }

        // Persist the authenticated intent before the first destructive Windows call.
        var current = checkpoint with { Phase = "prepared" };
        // Saving resets the phase to "prepared" even on replay, so every step runs again and each
        // action must tolerate its work already being done.
        store.Save(current);
        // Cancellation is only checked before an action starts; an action that is running stops
        // only if it observes the token itself.
        async Task Step(Func<Task> action)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await action().ConfigureAwait(false);
        }
        // Each phase is saved only after the proof step that follows its destructive action has
        // succeeded.
        void Advance(string phase)
        {
            cancellationToken.ThrowIfCancellationRequested();
            current = current with { Phase = phase };
            store.Save(current);
        }

        await Step(removeService).ConfigureAwait(false);
        await Step(proveServiceAbsent).ConfigureAwait(false);
        Advance("service_absent");
        await Step(removePayload).ConfigureAwait(false);
        await Step(provePayloadAbsent).ConfigureAwait(false);
        Advance("payload_absent");
        await Step(installTarget).ConfigureAwait(false);
        await Step(verifyTarget).ConfigureAwait(false);
        Advance("target_verified");
        await Step(retireFailedHistory).ConfigureAwait(false);
        // A cancellation here, or a failure in retireFailedHistory, leaves the journal at
        // "target_verified" rather than cleared.
        cancellationToken.ThrowIfCancellationRequested();
        store.Clear();
    }

    /// <summary>
    /// Only the four phases ExecuteAsync writes are valid, and ids must already be lowercase
    /// canonical GUIDs, which is the form Create writes.
    /// </summary>
    internal static void ValidateCheckpoint(ServiceUpgradeFallbackCheckpoint checkpoint)
    {
        if (checkpoint is null || checkpoint.SchemaVersion != 1 ||
            checkpoint.OperationId == Guid.Empty || !IsVersion(checkpoint.TargetVersion) ||
            !IsSha256(checkpoint.TargetSha256) || checkpoint.RegistryGeneration < 0 ||
            !IsSha256(checkpoint.RegistrySha256) || !IsCanonicalGuid(checkpoint.InstallationId) ||
            !IsCanonicalGuid(checkpoint.CredentialId) || !IsSid(checkpoint.UserSid) ||
            !IsChannel(checkpoint.Channel) || !IsArchitecture(checkpoint.Architecture) ||
            checkpoint.Phase is not ("prepared" or "service_absent" or
                "payload_absent" or "target_verified"))
        {
            throw new ProvisioningException("lifecycle_journal_invalid");
        }
    }

    /// <summary>
    /// Record equality over every property except Phase, so OperationId, hashes and identity must
    /// all agree.
    /// </summary>
    internal static bool SameOperation(ServiceUpgradeFallbackCheckpoint left, ServiceUpgradeFallbackCheckpoint right)
    {
        return left with { Phase = "prepared" } ==
            right with { Phase = "prepared" };
    }

    /// <summary>
    /// Rejects null fields and ids that are not non-empty "D"-format GUIDs before the policy check,
    /// so later Guid.ParseExact calls in ComputeRegistrySha256 cannot fail.
    /// </summary>
    private static void ValidateRegistry(ServiceClientReferenceRegistry registry)
    {
        if (registry is null || registry.References is null ||
            registry.References.Any(item => item is null || item.InstallationId is null ||
            item.CredentialId is null || item.Channel is null || item.Architecture is null ||
            item.AppVersion is null || item.ExecutableSha256 is null || item.SignerThumbprint is null ||
            item.UserSid is null || !Guid.TryParseExact(item.InstallationId, "D", out var installationId) ||
            installationId == Guid.Empty || !Guid.TryParseExact(item.CredentialId, "D", out var credentialId) ||
            credentialId == Guid.Empty))
        {
            throw new ProvisioningException("reference_registry_invalid");
        }

        ServiceClientReferenceRegistryPolicy.Validate(registry);
    }

    /// <summary>
    /// The null-forgiving manifest access relies on callers running RequireAuthority first, which
    /// rejects a null manifest.
    /// </summary>
    private static void RequireTargetHash(BundleManifest manifest, string sourceSha256)
    {
        // Comparison is ordinal and IsSha256 wants lowercase, so an uppercase hash of the same
        // bytes is rejected.
        if (!IsSha256(sourceSha256) || sourceSha256 != manifest!.Service.Sha256)
        {
            throw new ProvisioningException("lifecycle_journal_invalid");
        }
    }

    /// <summary>
    /// Besides length 1–128 and the pattern, the comparer must rate the value equal to itself, so
    /// strings it cannot compare are rejected.
    /// </summary>
    private static bool IsVersion(string? value)
    {
        return value is { Length: > 0 and <= 128 } &&
            VersionPattern.IsMatch(value) &&
            ServiceLifecycleEngine.CompareVersions(value, value) == 0;
    }

    private static bool IsSid(string? value)
    {
        return value is { Length: > 0 and <= 256 } && SidPattern.IsMatch(value);
    }

    private static bool IsChannel(string? value) => value is "windows_direct" or "windows_store";
    private static bool IsArchitecture(string? value) => value is "x64" or "arm64";
    private static bool IsSha256(string? value) => value is { Length: 64 } && IsLowerHex(value);
    /// <summary>
    /// Caller signer thumbprints must be exactly 40 or 64 hex digits in either case; publisher
    /// thumbprints below accept any length from 40 to 64.
    /// </summary>
    private static bool IsThumbprint(string? value) =>
        value is { Length: 40 or 64 } && value.All(Uri.IsHexDigit);
    private static bool IsPublisherThumbprint(string? value) =>
        value is { Length: >= 40 and <= 64 } && value.All(Uri.IsHexDigit);
    private static bool IsLowerHex(string value) =>
        value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && value == guid.ToString("D");
}

/// <summary>
/// The upgrade fallback's journal: the authenticated intent of one replacement and the phase it
/// reached, so an interrupted fallback replays the same operation.
/// </summary>
internal sealed record ServiceUpgradeFallbackCheckpoint(
    int SchemaVersion,
    Guid OperationId,
    string TargetVersion,
    string TargetSha256,
    long RegistryGeneration,
    string RegistrySha256,
    string InstallationId,
    string CredentialId,
    string UserSid,
    string Channel,
    string Architecture,
    string Phase);

/// <summary>
/// Load returns null when no journal exists, which ExecuteAsync treats as a fresh start.
/// </summary>
internal interface IServiceUpgradeFallbackCheckpointStore
{
    ServiceUpgradeFallbackCheckpoint? Load();

    void Save(ServiceUpgradeFallbackCheckpoint checkpoint);

    void Clear();
}

/// <summary>
/// The fallback journal as service-upgrade-fallback-v1.json under the service root, checked for
/// its access rules before it is read.
/// </summary>
internal sealed class FileServiceUpgradeFallbackCheckpointStore(string path, Action<string> secureFile, Action<string> verifyFile, Action<string> deleteFile)
    : IServiceUpgradeFallbackCheckpointStore
{
    internal const string FileName = "service-upgrade-fallback-v1.json";
    /// <summary>
    /// Disallowing unmapped members makes any extra JSON property fail deserialization, which Load
    /// reports as lifecycle_journal_invalid.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    internal static FileServiceUpgradeFallbackCheckpointStore Production(string root, Action<string> secureFile, Action<string> verifyFile, Action<string> deleteFile) =>
        new(Path.Combine(root, FileName), secureFile, verifyFile, deleteFile);

    /// <summary>
    /// A missing file yields null. A reparse point or a file over 64 KiB is refused before
    /// verifyFile runs or any byte is read. A literal JSON null also counts as invalid.
    /// </summary>
    public ServiceUpgradeFallbackCheckpoint? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 64 * 1024) throw new ProvisioningException("lifecycle_journal_invalid");
            verifyFile(path);
            var checkpoint = System.Text.Json.JsonSerializer.Deserialize<ServiceUpgradeFallbackCheckpoint>(File.ReadAllBytes(path), JsonOptions)
                ?? throw new ProvisioningException("lifecycle_journal_invalid");
            ServiceUpgradeFallback.ValidateCheckpoint(checkpoint);
            return checkpoint;
        }
        catch (ProvisioningException exception) when (exception.Code == "lifecycle_journal_invalid") { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { throw new ProvisioningException("lifecycle_journal_invalid"); }
    }

    /// <summary>
    /// Validating first means a checkpoint that Load would reject is never written.
    /// </summary>
    public void Save(ServiceUpgradeFallbackCheckpoint checkpoint)
    {
        ServiceUpgradeFallback.ValidateCheckpoint(checkpoint);
        try
        {
            // Written as UTF-8 without a byte order mark plus a trailing newline, with secureFile
            // handed to the atomic writer.
            ProvisioningAtomicFile.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(checkpoint, JsonOptions) + Environment.NewLine, new System.Text.UTF8Encoding(false), secureFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ProvisioningException("lifecycle_journal_write_failed", true);
        }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are mapped; any other exception from
    /// deleteFile propagates unchanged.
    /// </summary>
    public void Clear()
    {
        try { deleteFile(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new ProvisioningException("lifecycle_journal_write_failed", true); }
    }
}
