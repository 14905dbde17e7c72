using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelbeTec.Service.Security;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The trust checks every command starts with: the signed bundle beside this executable, the app
/// process that called it, and the Authenticode signers of the images that it installs or
/// replaces.
/// </summary>
internal static class SecurityVerifier
{
    /// <summary>
    /// The bundle manifest stands beside the provisioner executable under this name.
    /// </summary>
    internal const string ManifestFileName = "WelbeTec.Service.Bundle.json";
    private const int MaximumManifestBytes = 64 * 1024;
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Reads the manifest beside this executable, checks it against the request, and requires the
    /// provisioner and the service payload beside it to be signed by a listed publisher and to
    /// match the manifest's size and SHA-256.
    /// </summary>
    internal static VerifiedBundle VerifyBundle(ProvisioningRequest request)
    {
        var provisionerPath = Environment.ProcessPath ?? throw new ProvisioningException("payload_signature_invalid");
        var directory = Path.GetDirectoryName(provisionerPath)!;
        var manifest = ReadManifest(Path.Combine(directory, ManifestFileName));
        ValidateManifest(manifest, request);
        if (!string.Equals(Path.GetFileName(provisionerPath), manifest.Provisioner.File, StringComparison.OrdinalIgnoreCase))
            throw new ProvisioningException("service_incompatible");
        var signer = RequireTrusted(provisionerPath, manifest.PublisherThumbprints);
        RequireFile(provisionerPath, manifest.Provisioner);
        var servicePath = Path.Combine(directory, manifest.Service.File);
        RequireTrusted(servicePath, manifest.PublisherThumbprints);
        RequireFile(servicePath, manifest.Service);
        return new VerifiedBundle(manifest, servicePath, signer);
    }

    internal static BundleManifest ReadManifest(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaximumManifestBytes)
                throw new ProvisioningException("service_incompatible");
            return JsonSerializer.Deserialize<BundleManifest>(File.ReadAllBytes(path), ManifestJsonOptions)
                ?? throw new ProvisioningException("service_incompatible");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ProvisioningException("service_incompatible");
        }
    }

    /// <summary>
    /// The manifest must describe exactly the release the app asked for: schema 1, the app's
    /// version and architecture, the request's channel among one or two listed, one to four
    /// publisher thumbprints, and the two files by plain name with a lowercase SHA-256 and a size.
    /// </summary>
    internal static void ValidateManifest(BundleManifest manifest, ProvisioningRequest request)
    {
        if (manifest is null || manifest.SchemaVersion != 1 || manifest.ProtocolVersion <= 0 ||
            manifest.Version != request.AppVersion || manifest.Architecture != request.Architecture ||
            manifest.Channels is not { Length: 1 or 2 } ||
            manifest.Channels.Any(channel => channel is not ("windows_direct" or "windows_store")) ||
            manifest.Channels.Distinct(StringComparer.Ordinal).Count() != manifest.Channels.Length ||
            !manifest.Channels.Contains(request.Channel, StringComparer.Ordinal) ||
            manifest.PublisherThumbprints is not { Length: >= 1 and <= 4 } ||
            manifest.PublisherThumbprints.Any(thumbprint => thumbprint is not { Length: >= 40 and <= 64 } || !thumbprint.All(Uri.IsHexDigit)) ||
            !IsBundleFile(manifest.Service) || !IsBundleFile(manifest.Provisioner) ||
            !string.Equals(manifest.Service.File, MachineProvisioning.ServiceFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProvisioningException("service_incompatible");
        }
    }

    private static bool IsBundleFile(BundleFile? file) =>
        file is { Bytes: > 0, File.Length: > 0 and <= 128, Sha256.Length: 64 } &&
        Path.GetFileName(file.File) == file.File && file.File.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        file.Sha256.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The file's size and SHA-256 must be the manifest's.
    /// </summary>
    internal static void RequireFile(string path, BundleFile expected)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != expected.Bytes) throw new ProvisioningException("payload_size_mismatch");
        if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != expected.Sha256)
            throw new ProvisioningException("payload_hash_mismatch");
    }

    /// <summary>
    /// Requires a trusted Authenticode signature whose signer is one of the publisher thumbprints,
    /// and returns that signer's thumbprint in lowercase.
    /// </summary>
    internal static string RequireTrusted(string path, IReadOnlyCollection<string> publisherThumbprints)
    {
        string thumbprint;
        try
        {
            using var certificate = AuthenticodeVerifier.ReadTrustedSigner(path);
            thumbprint = certificate.Thumbprint.ToLowerInvariant();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ProvisioningException("payload_signature_invalid");
        }
        if (!publisherThumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
            throw new ProvisioningException("payload_signature_invalid");
        return thumbprint;
    }

    /// <summary>
    /// The installed service image must be signed by a listed publisher or else be one of the
    /// approved predecessor builds that an earlier provisioner installed, with a trusted signature
    /// and an administrator-only ACL.
    /// </summary>
    internal static void RequireTrustedInstalledServiceImage(string path, IReadOnlyCollection<string> publisherThumbprints)
    {
        try
        {
            RequireTrusted(path, publisherThumbprints);
        }
        catch (ProvisioningException) when (IsApprovedPredecessor(path))
        {
        }
    }

    private static bool IsApprovedPredecessor(string path)
    {
        try
        {
            using var certificate = AuthenticodeVerifier.ReadTrustedSigner(path);
            if (!InstalledServicePredecessorTrust.HasTrustedAuthority(ReadAcl(path))) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > InstalledServicePredecessorTrust.MaximumImageBytes) return false;
            string architecture;
            using (var reader = new PEReader(stream, PEStreamOptions.LeaveOpen))
            {
                architecture = reader.PEHeaders.CoffHeader.Machine switch
                {
                    Machine.Amd64 => "x64",
                    Machine.Arm64 => "arm64",
                    _ => "",
                };
            }
            stream.Position = 0;
            var facts = new SignedServiceImageFacts(
                FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "",
                architecture,
                stream.Length,
                Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                certificate.Thumbprint,
                certificate.Subject);
            return InstalledServicePredecessorTrust.IsApproved(path, MachineProvisioning.ServicePath, ProvisionerVersion, facts, InstalledServicePredecessorTrust.Approved);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    private static string ProvisionerVersion => typeof(SecurityVerifier).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static WindowsServiceImagePlatform.Acl ReadAcl(string path)
    {
        var descriptor = new RawSecurityDescriptor(new FileInfo(path)
            .GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            .GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner));
        var entries = new List<WindowsServiceImagePlatform.AclEntry>();
        foreach (var item in descriptor.DiscretionaryAcl ?? new RawAcl(2, 0))
        {
            entries.Add(item is CommonAce ace
                ? new(ace.SecurityIdentifier.Value, ace.AccessMask, (byte)ace.AceFlags, true, ace.AceQualifier == AceQualifier.AccessAllowed, ace.IsCallback)
                : new("", 0, 0, false, false, false));
        }
        return new(descriptor.Owner?.Value ?? "", (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0, entries);
    }

    /// <summary>
    /// Identifies the app process named by --app-process-id: its token user, session, image,
    /// image hash and signer. The signer must be the bundle's own; a Store app is identified by its
    /// package instead, in the verification mode that fits the command.
    /// </summary>
    internal static CallerIdentity VerifyCaller(ProvisioningRequest request, string signerThumbprint)
    {
        try
        {
            using var process = NativeProcesses.Open((uint)request.AppProcessId);
            var session = NativeProcesses.SessionId((uint)request.AppProcessId);
            var path = NativeProcesses.ImagePath(process);
            if (!string.Equals(Path.GetFileName(path), "WelbeTec.exe", StringComparison.OrdinalIgnoreCase)) throw new ProvisioningException("helper_failed");
            string hash;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            string thumbprint;
            if (request.Channel == "windows_store")
            {
                if (!WindowsStorePackageIdentity.TryVerify(process, path, StoreVerificationMode(request), out thumbprint)) throw new ProvisioningException("helper_failed");
            }
            else
            {
                using var certificate = AuthenticodeVerifier.ReadTrustedSigner(path);
                thumbprint = certificate.Thumbprint.ToLowerInvariant();
                if (!string.Equals(thumbprint, signerThumbprint, StringComparison.OrdinalIgnoreCase)) throw new ProvisioningException("helper_failed");
            }
            var caller = new CallerIdentity(request.InstallationId.ToString("D"), request.Channel, request.Architecture, "app",
                NativeProcesses.TokenUserSid(process), session, request.AppProcessId, hash, thumbprint, request.AppVersion);
            RequireCaller(caller, request);
            return caller;
        }
        catch (ProvisioningException) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ProvisioningException("helper_failed");
        }
    }

    internal static WindowsStorePackageIdentity.VerificationMode StoreVerificationMode(ProvisioningRequest request) =>
        request.NativeQualification ? WindowsStorePackageIdentity.VerificationMode.NativeQualification
        : request.Command is "diagnose" or "studio-service-snapshot" or "studio-app-discovery" ? WindowsStorePackageIdentity.VerificationMode.ProvisionerDiagnostics
        : WindowsStorePackageIdentity.VerificationMode.ProductionProvisioning;

    /// <summary>
    /// An app caller runs in an interactive session as a user, not as a service account, with a
    /// lowercase SHA-256 image hash and a 40- or 64-hex signer.
    /// </summary>
    internal static void RequireCaller(CallerIdentity caller, ProvisioningRequest request)
    {
        if (caller.Role != "app" || caller.ProcessId != request.AppProcessId || caller.SessionId <= 0 ||
            !caller.UserSid.StartsWith("S-1-", StringComparison.Ordinal) || caller.UserSid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20" ||
            caller.ExecutableSha256 is not { Length: 64 } || !caller.ExecutableSha256.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ||
            caller.SignerThumbprint is not { Length: 40 or 64 } || !caller.SignerThumbprint.All(Uri.IsHexDigit))
        {
            throw new ProvisioningException("helper_failed");
        }
    }
}
