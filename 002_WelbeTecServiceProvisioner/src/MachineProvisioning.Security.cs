/*
 * Implements the Windows side of a service lifecycle platform and declares record shapes for
 * replacement backups, ACLs, registry values, image data and content snapshots. Each step that
 * touches the installed service file or its ".rollback" sibling first awaits the quiescence
 * object's image release, then writes or moves the file and re-secures whatever it wrote. Health
 * verification stores the expected version, which commit then requires, so commit must follow at
 * least one verification call on the same instance. Start and forward recovery share one path:
 * registration, URL reservations, then a restart.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    internal readonly partial record struct RetainedStorageReconciliationPlan(bool SecureServiceDirectory, bool ReconcileServiceFiles, bool PreserveAtomicTemporaries, bool RemoveServiceTemporaries);
    /// <summary>
    /// The constructor values are captured for the instance's lifetime; deleteBackupOnCommit
    /// decides whether commit discards the rollback copy.
    /// </summary>
    private sealed class WindowsServiceLifecyclePlatform(
        string sourceServicePath,
        bool deleteBackupOnCommit,
        ServiceImageQuiescence image) : IServiceLifecyclePlatform
    {
        /// <summary>
        /// Stays null until VerifyHealthAsync runs, and is assigned before the checks, so even a
        /// failed verification leaves it set.
        /// </summary>
        private string? expectedHealthVersion;

        /// <summary>
        /// Only the backup file's presence is checked, not its contents.
        /// </summary>
        public bool RollbackAvailable => File.Exists(ServicePath + ".rollback");

        /// <summary>
        /// Draining and stopping both come down to releasing the image.
        /// </summary>
        public Task DrainLeaseAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
            image.ReleaseImageAsync(cancellationToken);

        public Task StopServiceAsync(CancellationToken cancellationToken) =>
            image.ReleaseImageAsync(cancellationToken);

        public async Task BackupServiceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing installed file is reported as a replacement failure before the image is
            // released.
            if (!File.Exists(ServicePath)) throw new ProvisioningException("replacement_failed");
            await image.ReleaseImageAsync(cancellationToken);
            // Overwrite is enabled, so a backup left by an earlier run is replaced.
            File.Copy(ServicePath, ServicePath + ".rollback", true);
            SecureServiceFile(ServicePath + ".rollback");
        }

        public async Task ReplaceServiceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await image.ReleaseImageAsync(cancellationToken);
            AtomicCopy(sourceServicePath, ServicePath);
            SecureServiceFile(ServicePath);
        }

        public async Task StartServiceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ConfigureServiceRegistration();
            EnsureUrlReservations();
            await RestartServiceAsync(cancellationToken);
        }

        public Task PrepareForwardRecoveryAsync(CancellationToken cancellationToken) =>
            StartServiceAsync(cancellationToken);

        public async Task VerifyHealthAsync(
            string expectedVersion,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            expectedHealthVersion = expectedVersion;
            await MachineProvisioning.VerifyHealthAsync();
            // The installed version must compare equal to the expected one; if installed is 2.1.0
            // and expected is 2.1.1, the result is nonzero and health_check_failed is thrown.
            if (ServiceLifecycleEngine.CompareVersions(
                    ReadInstalledServiceVersion(), expectedVersion) != 0)
                throw new ProvisioningException("health_check_failed");
        }

        public async Task RestoreServiceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string backup = ServicePath + ".rollback";
            if (!File.Exists(backup)) throw new ProvisioningException("rollback_failed", false);
            await image.ReleaseImageAsync(cancellationToken);
            // Moving consumes the backup, so RollbackAvailable turns false and a second restore
            // throws rollback_failed.
            File.Move(backup, ServicePath, true);
            SecureServiceFile(ServicePath);
        }

        public Task CommitServiceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Refuses to commit if VerifyHealthAsync has never been called.
            if (expectedHealthVersion is null) throw new ProvisioningException("health_check_failed");
            // When deleteBackupOnCommit is false, the backup stays and RollbackAvailable remains
            // true.
            if (deleteBackupOnCommit && File.Exists(ServicePath + ".rollback"))
                File.Delete(ServicePath + ".rollback");
            return Task.CompletedTask;
        }
    }
    private sealed record ReplacementBackup(
        int SchemaVersion,
        Guid OperationId,
        string InstallationId,
        string UserSid,
        ServiceClientReferenceRegistry Registry,
        WindowsServiceImagePlatform.TaskDefinition[] Tasks);
    /// <summary>
    /// Pairs a relative path and a directory flag with its security descriptor in SDDL string form.
    /// </summary>
    private sealed record ReplacementFileAcl(string RelativePath, bool Directory, string Sddl);
    private sealed record ReplacementRegistryValue(string Name, int Kind, object Value);
    private sealed record ReplacementRegistryKey(string RelativePath, ReplacementRegistryValue[] Values);
    private sealed record ReplacementImageData(long Bytes, string Sha256);
    private sealed partial record ReplacementContentPreimage(
        int SchemaVersion,
        string Kind,
        string Phase,
        Guid OperationId,
        ServiceOwnedInstallationRetirement.ContentEntry[] Entries);
}
