using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    private const string ServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
    private const int MaximumRegistryKeys = 32;

    /// <summary>
    /// Update, and install over any existing footprint, replace the owned installation as a
    /// whole: its retained storage is reconciled first, then the replacement runs its steps.
    /// </summary>
    internal static async Task<ServiceReferenceMutation> ApplyOwnedReplacementAsync(
        ProvisioningRequest request,
        BundleManifest manifest,
        string sourceServicePath,
        CallerIdentity caller)
    {
        RequireAdministrator();
        if (Directory.Exists(Root)) ReconcileRetainedStorage(request, caller, RetainedStorageReconciliationScope.OwnedReplacement);
        return await ServiceUpgradeReplacement.ExecuteAsync(new OwnedReplacementPlatform(request, manifest, sourceServicePath, caller));
    }

    internal static ProvisioningException InvalidReplacement() => new("replacement_failed", false);

    /// <summary>
    /// Every entry of the owned tree, each checked to be the product's own.
    /// </summary>
    internal static ServiceOwnedInstallationRetirement.OpaqueEntry[] OwnedTreeEntries(string root) =>
        ServiceOwnedInstallationRetirement.Inventory(root, (file, directory) => VerifyOwnedEntry(root, file, directory), 8);

    /// <summary>
    /// An entry of the installed tree: inside the root, an ordinary folder or file, owned by
    /// SYSTEM, Administrators or the service account, and writable by no one else.
    /// </summary>
    internal static void VerifyOwnedEntry(string root, string path, bool directory)
    {
        var full = Path.GetFullPath(path);
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw InvalidReplacement();
        try
        {
            WindowsServiceStorageAcl.VerifyProductEntry(path, directory, allowServiceWriter: true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ProvisioningException("replacement_failed", false, innerException: exception);
        }
    }

    /// <summary>
    /// An entry of the recovery tree before it is made private: only administrators may have
    /// written it.
    /// </summary>
    internal static void VerifyRecoveryEntry(string path, bool directory)
    {
        try
        {
            WindowsServiceStorageAcl.VerifyProductEntry(path, directory, allowServiceWriter: false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ProvisioningException("replacement_failed", false, innerException: exception);
        }
    }

    internal static void SecureArchiveEntry(string path, bool directory)
    {
        if (directory) WindowsServiceStorageAcl.SecureArchiveDirectory(path);
        else WindowsServiceStorageAcl.SecureArchiveFile(path);
    }

    internal static void VerifyArchiveEntry(string path, bool directory)
    {
        try
        {
            WindowsServiceStorageAcl.VerifyRetirementEntry(path, directory);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new ProvisioningException("replacement_failed", false, innerException: exception);
        }
    }

    /// <summary>
    /// The access rules of each entry, relative to the root, as they were before the replacement
    /// changed them.
    /// </summary>
    private static ReplacementFileAcl[] SnapshotAcls(string root, ServiceOwnedInstallationRetirement.OpaqueEntry[] entries) =>
        [.. entries.Select(entry => new ReplacementFileAcl(
            Path.GetRelativePath(root, entry.Path).Replace(Path.DirectorySeparatorChar, '/'),
            entry.Directory,
            (entry.Directory
                ? (FileSystemSecurity)new DirectoryInfo(entry.Path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group)
                : new FileInfo(entry.Path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group))
                .GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group)))];

    /// <summary>
    /// The service's registration under HKLM, its key and subkeys with their values, as it was
    /// before the replacement removed it; empty when the service is not registered.
    /// </summary>
    private static ReplacementRegistryKey[] SnapshotServiceRegistry()
    {
        using var service = Registry.LocalMachine.OpenSubKey(ServiceRegistryPath, false);
        if (service is null) return [];
        var keys = new List<ReplacementRegistryKey>();
        void Visit(RegistryKey key, string relative)
        {
            if (keys.Count >= MaximumRegistryKeys) throw InvalidReplacement();
            keys.Add(new ReplacementRegistryKey(relative, [.. key.GetValueNames().Order(StringComparer.Ordinal).Select(name =>
                new ReplacementRegistryValue(name, (int)key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!))]));
            foreach (var name in key.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                using var child = key.OpenSubKey(name, false) ?? throw InvalidReplacement();
                Visit(child, relative.Length == 0 ? name : relative + "\\" + name);
            }
        }
        Visit(service, "");
        return [.. keys];
    }

    /// <summary>
    /// Recovery data of the replacement: JSON readable by administrators alone.
    /// </summary>
    private static void WriteReplacementJson<T>(string path, T value) =>
        ProvisioningAtomicFile.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions) + Environment.NewLine, new UTF8Encoding(false), WindowsServiceStorageAcl.SecureArchiveFile);

    private static T ReadReplacementJson<T>(string path)
    {
        VerifyArchiveEntry(path, false);
        return JsonSerializer.Deserialize<T>(ReadBoundedFile(path, 1024 * 1024), JsonOptions) ?? throw InvalidReplacement();
    }

    private static void WritePrivateBytes(string path, byte[] bytes) =>
        ProvisioningAtomicFile.WriteAllBytes(path, bytes, WindowsServiceStorageAcl.SecureArchiveFile);

    /// <summary>
    /// Whether a migrated launch task comes back enabled: only while its user's studio preference
    /// for that client is enabled; the caller's own task also needs the app it launches to be the
    /// caller's verified executable, and another client's task keeps the state it had (a task a
    /// failed restore left disabled counts as enabled).
    /// </summary>
    internal static bool SelectTaskRestoreEnabled(
        bool wasEnabled,
        bool failedRestore,
        ServiceClientReference reference,
        ProvisioningRequest request,
        CallerIdentity caller,
        byte[] migratedStudioState,
        string migratedApp,
        Func<string, bool> verifyCurrentLaunchPayload)
    {
        if (!WindowsServiceImagePlatform.HasEnabledPreferenceBytes(migratedStudioState, reference.UserSid, [reference])) return false;
        if (string.Equals(reference.InstallationId, request.InstallationId.ToString("D"), StringComparison.OrdinalIgnoreCase))
            return reference.UserSid == caller.UserSid && verifyCurrentLaunchPayload(migratedApp);
        return wasEnabled || failedRestore;
    }

    private sealed partial class OwnedReplacementPlatform
    {
        /// <summary>
        /// Carries the clients of the archived installation over to the new one where they still
        /// can be: the registry and credentials of the clients whose protocol the new release
        /// supports, and the studio launch state. Anything unreadable is left behind, not fatal.
        /// </summary>
        private void SelectOptionalMigration()
        {
            this.Action("replacement_optional_migration");
            var now = MachineProvisioning.UtcNowMs();
            var archivedRegistry = Path.Combine(this.archivedRoot!, FileServiceClientReferenceStore.FileName);
            var original = ServiceOwnedInstallationRetirement.OptionalMigration(() =>
            {
                RequirePrivateMigrationFile(archivedRegistry);
                return ServiceOwnedInstallationRetirement.ParseOptionalRegistry(ServiceOwnedInstallationRetirement.ReadOptionalData(archivedRegistry, 64 * 1024));
            }, now);
            var migration = ServiceOwnedInstallationRetirement.SelectClients(
                original,
                ServiceClientReferenceRegistryPolicy.SupportedProtocolWindow(this.manifest.ProtocolVersion),
                this.request,
                this.caller,
                reference =>
                {
                    var file = Path.Combine(this.archivedRoot!, "credentials", reference.CredentialId + ".json");
                    RequirePrivateMigrationFile(file);
                    return JsonSerializer.Deserialize<ServiceCredential>(ServiceOwnedInstallationRetirement.ReadOptionalData(file, 32 * 1024), RetainedCredentialJsonOptions)
                        ?? throw new JsonException();
                },
                now);
            foreach (var credential in migration.Credentials) this.migrationCredentials[credential.Key] = credential.Value;
            this.backup = this.backup! with { Registry = migration.Registry };
            var archivedStudioState = Path.Combine(this.archivedRoot!, "runtime", "studio-state-v1.json");
            try
            {
                if (File.Exists(archivedStudioState))
                {
                    RequirePrivateMigrationFile(archivedStudioState);
                    var bytes = ServiceOwnedInstallationRetirement.ReadOptionalData(archivedStudioState, 512 * 1024);
                    ServiceOwnedInstallationRetirement.RequireUniqueJson(bytes);
                    this.migratedStudioState = bytes;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ProvisioningException)
            {
                this.migratedStudioState = null;
            }
        }
    }
}
