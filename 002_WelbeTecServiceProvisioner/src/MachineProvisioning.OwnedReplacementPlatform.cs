/*
 * Drives an in-place replacement of the machine-wide service installation as a series of steps on
 * OwnedReplacementPlatform, each recording its action in a per-operation diagnostics context.
 * AdmitNewTarget must run first: it creates a recovery directory named by a new operation GUID.
 * Every later step writes its before-images, archive and completion record into that directory.
 * The steps back up tasks, hosts, URL reservations, registration and the service executable, then
 * quiesce and delete the old service and archive its tree. They then install, verify, restore
 * launch tasks and commit the client reference. ReplacementDiagnosticStore keeps reports in the
 * operation directory and copies them to the canonical store only once installation begins.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning {
    private sealed partial record ReplacementContentPreimage;

    /// <summary>
    /// Saves every report to the original store and, when canMirror returns true at that moment,
    /// also to the mirror; Load reads only from the original.
    /// </summary>
    internal sealed class ReplacementDiagnosticStore(
        IServiceLifecycleDiagnosticStore original,
        IServiceLifecycleDiagnosticStore mirror,
        Func<bool> canMirror) : IServiceLifecycleDiagnosticStore {
        private IServiceLifecycleDiagnosticStore original = original, mirror = mirror;
        private Func<bool> canMirror = canMirror;
        /// <summary>
        /// The original is a file store inside the operation directory using archive-file ACLs; the
        /// mirror is the canonical lifecycle store.
        /// </summary>
        internal ReplacementDiagnosticStore(string operationRoot, Func<bool> canMirror) : this(
            FileServiceLifecycleDiagnosticStore.Production(
                operationRoot,
                WindowsServiceStorageAcl.SecureArchiveFile), MachineProvisioning.LifecycleDiagnosticStore(), canMirror) {
        }

        /// <summary>Reads the service-owned upgrade archive authority.</summary>
        public ServiceLifecycleDiagnosticReport Load(Guid operationId) => this.original.Load(operationId);
        /// <summary>Archives the service-owned upgrade diagnostic authority.</summary>
        public void Save(ServiceLifecycleDiagnosticReport report) {
            // The original is written first, so a throw from the mirror still leaves the report in
            // the operation archive.
            this.original.Save(report);
            if (this.canMirror()) this.mirror.Save(report);
        }
    }
    private sealed partial class OwnedReplacementPlatform(
        ProvisioningRequest request,
        BundleManifest manifest,
        string sourceServicePath,
        CallerIdentity caller) : IServiceUpgradeReplacementPlatform {
        private ProvisioningRequest request = request;
        private BundleManifest manifest = manifest;
        private string sourceServicePath = sourceServicePath;
        private CallerIdentity caller = caller;
        /// <summary>
        /// Built in AdmitNewTarget; later steps dereference it with ! and so depend on admission
        /// having run on this instance.
        /// </summary>
        private ReplacementBackup? backup;
        /// <summary>
        /// operationRoot is the per-operation recovery directory; archivedRoot is its old-machine
        /// subdirectory that receives the retired installation tree.
        /// </summary>
        private string? operationRoot, archivedRoot;
        private FileServiceImageCheckpointStore? imageStore;
        private WindowsServiceImagePlatform? imagePlatform;
        private ServiceImageQuiescence? image;
        private ServiceLifecycleDiagnosticContext? diagnostics;
        private ServiceReferenceMutation? mutation;
        /// <summary>
        /// verified is set only by VerifyNewTargetAsync and gates RestoreOwnedTasks and Commit;
        /// mirrorCanonicalDiagnostics turns true in InstallNewTarget and is read on each diagnostic
        /// save.
        /// </summary>
        private bool verified, mirrorCanonicalDiagnostics;
        /// <summary>
        /// Keyed by credential id ignoring case; InstallNewTarget indexes it for each migrated
        /// client, and a missing entry throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, ServiceCredential> migrationCredentials = new(StringComparer.OrdinalIgnoreCase);
        private byte[]? migratedStudioState;

        /// <summary>
        /// Does nothing until AdmitNewTarget creates the diagnostics context.
        /// </summary>
        private void Action(string action) => this.diagnostics?.Begin(action);

        public void AdmitNewTarget() {
            MachineProvisioning.RequireAdministrator();
            this.RequireSelectedPayload();
            // An existing recovery root is verified as a retirement entry; a missing one is
            // created with archive ACLs.
            if (Directory.Exists(MachineProvisioning.ReplacementRecoveryRoot))
                WindowsServiceStorageAcl.VerifyRetirementEntry(MachineProvisioning.ReplacementRecoveryRoot, true);
            else
                WindowsServiceStorageAcl.SecureArchiveDirectory(MachineProvisioning.ReplacementRecoveryRoot);
            var operationId = Guid.NewGuid();
            // The "D" format is the hyphenated GUID, so each operation gets its own directory
            // under the recovery root.
            this.operationRoot = Path.Combine(MachineProvisioning.ReplacementRecoveryRoot, operationId.ToString("D"));
            WindowsServiceStorageAcl.SecureArchiveDirectory(this.operationRoot);
            // The mirror flag is passed as a lambda, so the store sees later changes to
            // mirrorCanonicalDiagnostics rather than its current false value.
            this.diagnostics = new(operationId, "update", "update", 0,
                new ReplacementDiagnosticStore(this.operationRoot, () => this.mirrorCanonicalDiagnostics), MachineProvisioning.UtcNowMs, false);
            this.Action("replacement_admission");
            // Replacement authority is checked against an empty client registry stamped with the
            // current time.
            ServiceUpgradeFallback.RequireReplacementAuthority(this.request, this.manifest, this.caller,
                ServiceClientReferenceRegistry.Empty(MachineProvisioning.UtcNowMs()));
            this.Action("image_ownership");
            // The returned entries are discarded; only the enumeration of the owned tree is needed
            // here.
            _ = MachineProvisioning.OwnedTreeEntries(MachineProvisioning.Root);
            this.imagePlatform = this.CreateImagePlatform();
            var tasks = this.imagePlatform.BackupDefinitions();
            // Schema version 1, starting with an empty registry and the task definitions just
            // backed up.
            this.backup = new(1, operationId, this.request.InstallationId.ToString("D"), this.caller.UserSid,
                ServiceClientReferenceRegistry.Empty(MachineProvisioning.UtcNowMs()), tasks);
            this.archivedRoot = Path.Combine(this.operationRoot, "old-machine");
            // The retained recovery tree is protected in place, and its ACL snapshot goes to
            // retained-recovery-acls.before.json through the callback.
            ServiceOwnedInstallationRetirement.ProtectTree(
                MachineProvisioning.ReplacementRecoveryRoot,
                MachineProvisioning.VerifyRecoveryEntry,
                MachineProvisioning.SecureArchiveEntry,
                MachineProvisioning.VerifyArchiveEntry,
                entries => MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot, "retained-recovery-acls.before.json"),
                    MachineProvisioning.SnapshotAcls(MachineProvisioning.ReplacementRecoveryRoot, entries)),
                12);
            this.Action("backup_service");
            MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot, "acl-before.json"),
                Directory.Exists(MachineProvisioning.Root) ? this.SnapshotOwnedTreeAcls() : []);
            MachineProvisioning.EnsureCanonicalFileOrAbsent(MachineProvisioning.ReplacementPendingPath);
            // A pending file already at the canonical path has its SDDL recorded first, is then
            // secured, moved into this operation directory and verified at its new location.
            if (File.Exists(MachineProvisioning.ReplacementPendingPath)) {
                var pendingSecurity = new FileInfo(MachineProvisioning.ReplacementPendingPath).GetAccessControl();
                var pendingSddl = pendingSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot, "retained-pending-acl.json"),
                    new { Sddl = pendingSddl });
                WindowsServiceStorageAcl.SecureArchiveFile(MachineProvisioning.ReplacementPendingPath);
                File.Move(MachineProvisioning.ReplacementPendingPath, Path.Combine(this.operationRoot, "retained-pending.before.json"));
                WindowsServiceStorageAcl.VerifyArchiveFile(Path.Combine(this.operationRoot, "retained-pending.before.json"));
            }
            // Checkpoints for image quiescence live in the operation directory; QuiesceAsync
            // dereferences this store.
            this.imageStore = new(Path.Combine(this.operationRoot, "service-image-quiescence-v1.json"), WindowsServiceStorageAcl.SecureArchiveFile);
        }

        public void PrepareBackup() {
            this.Action("backup_service");
            // Relies on operationRoot and backup from AdmitNewTarget.
            this.ValidateBackup();
            MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "tasks-and-registry.json"), this.backup!);
            // The hosts file is read with a 1048576-byte (1 MiB) bound before the copy is stored
            // privately.
            var before = MachineProvisioning.ReadBoundedFile(MachineProvisioning.HostsPath, 1048576);
            MachineProvisioning.WritePrivateBytes(Path.Combine(this.operationRoot!, "hosts.before"), before);
            MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "service-registration.json"), MachineProvisioning.SnapshotServiceRegistry());
            var show = WindowsUrlAclReservation.RunNetsh(["http", "show", "urlacl"]);
            // A failed netsh query stops the backup before any reservation is inspected.
            if (show.ExitCode != 0) throw new ProvisioningException("service_remove_failed", true);
            // An owned prefix that is reserved but whose ACL is not exactly the service SID fails
            // the backup; prefixes that are not reserved pass.
            foreach (var prefix in MachineProvisioning.UrlReservations) {
                if (WindowsUrlAclReservation.ContainsExactReservation(show.Output, prefix) &&
                    !WindowsUrlAclReservation.HasExactServiceSidAcl(show.Output, prefix)) throw new ProvisioningException("service_remove_failed", false);
            }
            MachineProvisioning.WritePrivateBytes(Path.Combine(this.operationRoot!, "urlacl.before"), Encoding.UTF8.GetBytes(show.Output));
            // The executable is copied, then its length and lowercase SHA-256 are recorded for
            // ArchiveOwnedInstallation to compare against the archived copy.
            if (File.Exists(MachineProvisioning.ServicePath)) {
                var backupExecutable = Path.Combine(this.operationRoot!, "service-before.exe");
                ProvisioningAtomicFile.Copy(MachineProvisioning.ServicePath, backupExecutable, WindowsServiceStorageAcl.SecureArchiveFile);
                using var savedExecutable = new FileStream(backupExecutable, FileMode.Open, FileAccess.Read, FileShare.Read);
                MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "service-before.json"), new ReplacementImageData(savedExecutable.Length,
                    Convert.ToHexString(SHA256.HashData(savedExecutable)).ToLowerInvariant()));
            }
            // Written last, so the pending record appears at the canonical path only after all
            // before-images exist; Commit deletes it.
            MachineProvisioning.WriteReplacementJson(MachineProvisioning.ReplacementPendingPath, this.backup!);
        }

        public async Task QuiesceAsync() {
            this.Action("delete_service");
            Func<WindowsServiceRuntimeState> state = () => WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed");
            // Waits until no deletion of the service is pending before tasks are inspected.
            await ServiceUpgradeReplacement.WaitForPendingDeletionAsync(state, CancellationToken.None);
            this.Action("quiesce_broker");
            // Reuses the platform from admission, or builds one if this instance has none.
            this.imagePlatform ??= this.CreateImagePlatform();
            // An existing checkpoint is reused, so a repeated call does not rediscover tasks or
            // overwrite the saved state.
            var checkpoint = this.imageStore!.Load();
            if (checkpoint is null) {
                // Each discovered task takes WasEnabled from the backup definition with the same
                // name; Single throws if there is no such definition or more than one.
                var tasks = this.imagePlatform.DiscoverTasks().Select(task => task with {
                    WasEnabled = this.backup!.Tasks.Single(definition => definition.Name == task.Name).WasEnabled
                }).ToArray();
                // A new checkpoint starts in the prepared state with no registry.
                checkpoint = new(1, this.backup!.OperationId, "prepared", tasks,
                    this.imagePlatform.ServiceWasRunning, null, this.imagePlatform.ServiceStartMode);
                this.imageStore.Save(checkpoint);
            }
            // A checkpoint from another operation, or one already carrying a registry, is
            // rejected.
            if (checkpoint.OperationId != this.backup!.OperationId || checkpoint.Registry is not null) throw MachineProvisioning.InvalidReplacement();
            this.imagePlatform.FenceDefinitions(this.backup.Tasks);
            // Quiescence failures and actions are reported to the same diagnostics context.
            this.image = new(this.imagePlatform, this.imageStore, this.backup.OperationId, failure => this.diagnostics?.Capture(failure),
                action => this.diagnostics?.Begin(action), true);
            await this.image.BeginAsync(CancellationToken.None);
        }

        public async Task DeleteRegistrationAsync() {
            this.Action("delete_service");
            await MachineProvisioning.EnsureServiceDeletedForFinalRemovalAsync(new());
        }
        /// <summary>
        /// Absence needs both the service controller to report Absent and the Services registry key
        /// for the service to be gone.
        /// </summary>
        public void ProveRegistrationAbsent() {
            if (WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed") != WindowsServiceRuntimeState.Absent)
                throw new ProvisioningException("service_remove_failed", true);
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WelbeTecService", false);
            if (key is not null) throw new ProvisioningException("service_remove_failed", true);
        }

        public void ArchiveOwnedInstallation() {
            this.Action("backup_service");
            // Archiving proceeds only once the registration is proven absent.
            this.ProveRegistrationAbsent();
            if (Directory.Exists(MachineProvisioning.Root)) {
                // Moves the owned tree into old-machine; the callbacks write ACL and content
                // snapshots of the entries to acl-at-retirement.json and
                // content-at-retirement.json.
                ServiceOwnedInstallationRetirement.Archive(
                    MachineProvisioning.Root,
                    this.archivedRoot!,
                    (file, directory) => MachineProvisioning.VerifyOwnedEntry(MachineProvisioning.Root, file, directory),
                    MachineProvisioning.SecureArchiveEntry,
                    MachineProvisioning.VerifyArchiveEntry,
                    entries => MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "acl-at-retirement.json"),
                        MachineProvisioning.SnapshotAcls(MachineProvisioning.Root, entries)),
                    null,
                    entries => MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "content-at-retirement.json"),
                        new ReplacementContentPreimage(1,
                            "windows-service-retirement-content-preimage",
                            "quiescent-pre-move", this.backup!.OperationId, entries)));
            } else {
                // With no install root there is nothing to move, so an empty secured archive
                // directory is created instead; any existing file or directory at that path is
                // rejected.
                if (Directory.Exists(this.archivedRoot!) || File.Exists(this.archivedRoot!)) throw MachineProvisioning.InvalidReplacement();
                WindowsServiceStorageAcl.SecureArchiveDirectory(this.archivedRoot!);
            }
            var expectedServiceImage = Path.Combine(this.operationRoot!, "service-before.json");
            // When an executable was backed up, the archived copy under service must match the
            // recorded length and hash; case is ignored because the record is lowercase, and a
            // missing archived file makes the FileStream throw.
            if (File.Exists(expectedServiceImage)) {
                var expected = MachineProvisioning.ReadReplacementJson<ReplacementImageData>(expectedServiceImage);
                using var archivedExecutable = new FileStream(Path.Combine(this.archivedRoot!, "service", ServiceFileName),
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                if (archivedExecutable.Length != expected.Bytes ||
                    !Convert.ToHexString(SHA256.HashData(archivedExecutable)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw MachineProvisioning.InvalidReplacement();
            }
            // Runs only after the archived executable has passed the check above.
            this.SelectOptionalMigration();
        }

        public void DeleteOwnedTasksAndRoutes() {
            // The service executable is deleted only if still present; otherwise the
            // delete_payload action is not begun.
            if (File.Exists(MachineProvisioning.ServicePath)) {
                this.Action("delete_payload");
                MachineProvisioning.EnsureCanonicalFileOrAbsent(MachineProvisioning.ServicePath);
                WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile(MachineProvisioning.ServicePath);
            }
            this.Action("image_task_delete");
            // Removes the task definitions captured in the backup, using the platform built
            // earlier.
            this.imagePlatform!.DeleteDefinitions(this.backup!.Tasks);
            this.Action("configure_service");
            MachineProvisioning.RemoveOwnedUrlReservations();
            this.Action("restore_hosts");
            // The hosts file is reread with the same 1 MiB bound and rewritten without the owned
            // block.
            MachineProvisioning.WriteHostsRemovalDurably(MachineProvisioning.ReadBoundedFile(MachineProvisioning.HostsPath, 1048576));
        }

        public void InstallNewTarget() {
            this.Action("replace_service");
            this.ProveRegistrationAbsent();
            this.RequireSelectedPayload();
            // Collects every client SID in the registry plus the caller, without duplicates; e.g.
            // references for S-A and S-B with caller S-A give [S-A, S-B].
            var serviceApplicationSids = this.backup!.Registry.References.Select(reference => reference.UserSid)
                .Append(this.caller.UserSid).Distinct().ToArray();
            MachineProvisioning.SecureDirectory(MachineProvisioning.Root, serviceApplicationSids, false);
            // The service directory grants only Builtin Users; the runtime directory gets no extra
            // SIDs.
            MachineProvisioning.SecureDirectory(MachineProvisioning.ServiceDirectory, [BuiltinUsersSid], false);
            MachineProvisioning.SecureDirectory(MachineProvisioning.CredentialDirectory, serviceApplicationSids, false);
            MachineProvisioning.SecureDirectory(MachineProvisioning.RuntimeDirectory, [], true);
            MachineProvisioning.SecureDirectory(MachineProvisioning.LogDirectory, serviceApplicationSids, true, true);
            // From here on, each diagnostic save is also written to the canonical store.
            this.mirrorCanonicalDiagnostics = true;
            // Migrated clients get fresh credential files, except the one whose id equals the
            // request's credential id, which is written below; this comparison is ordinal and
            // case-sensitive.
            foreach (var migratedClient in this.backup.Registry.References.Where(reference =>
                reference.CredentialId != this.request.CredentialId.ToString("D")))
                WriteFreshReplacementCredential(this.migrationCredentials[migratedClient.CredentialId], migratedClient.UserSid,
                    Path.Combine(MachineProvisioning.CredentialDirectory, migratedClient.CredentialId + ".json"));
            // Studio state is written only if migration produced some, by an atomic write whose
            // temporary file is secured first.
            if (this.migratedStudioState is not null)
                ProvisioningAtomicFile.WriteAllBytes(MachineProvisioning.StudioStatePath, this.migratedStudioState,
                    temporary => MachineProvisioning.SecureFile(temporary, [], true));
            MachineProvisioning.ReferenceStore().Save(this.backup.Registry);
            // The registry is saved before the new executable is copied in and secured.
            MachineProvisioning.AtomicCopy(this.sourceServicePath, MachineProvisioning.ServicePath);
            MachineProvisioning.SecureServiceFile(MachineProvisioning.ServicePath);
            // Confirms the installed file is the selected payload before credentials and
            // registration are written.
            this.RequireInstalledSelectedPayload();
            this.Action("write_credential");
            var credentialId = this.request.CredentialId.ToString("D");
            // The key version carries over from a migrated credential with the same id, otherwise
            // it is 0.
            var previousKeyVersion = this.migrationCredentials.TryGetValue(credentialId, out var previousCredential)
                ? previousCredential.KeyVersion : 0;
            var credential = new ServiceCredential(["app", "provisioner"], this.request.Channel, credentialId,
                this.request.InstallationId.ToString("D"), previousKeyVersion, "",
                [this.caller.SignerThumbprint.ToLowerInvariant()], this.caller.UserSid);
            WriteFreshReplacementCredential(credential, this.caller.UserSid,
                Path.Combine(MachineProvisioning.CredentialDirectory, credentialId + ".json"));
            this.Action("configure_service");
            // Registration and URL reservations are applied only after the payload and credentials
            // are in place.
            MachineProvisioning.ConfigureServiceRegistration();
            MachineProvisioning.EnsureUrlReservations();
            this.Action("write_hosts");
            // The owned hosts block is written into the current hosts content, read with the 1 MiB
            // bound.
            MachineProvisioning.WriteOwnedHostsBlock(MachineProvisioning.ReadBoundedFile(MachineProvisioning.HostsPath, 1048576));
        }

        public async Task VerifyNewTargetAsync() {
            this.Action("start_service");
            await MachineProvisioning.RestartServiceAsync(CancellationToken.None);
            this.Action("verify_health");
            await MachineProvisioning.VerifyHealthAsync();
            this.RequireInstalledSelectedPayload();
            // Besides the health check, the service must be Running and report the manifest
            // version; only then is verified set.
            if (WindowsServiceStateProbe.Read(ServiceName, "health_check_failed") != WindowsServiceRuntimeState.Running ||
                MachineProvisioning.ReadInstalledServiceVersion() != this.manifest.Version) throw new ProvisioningException("health_check_failed", true);
            this.verified = true;
        }

        public void RestoreOwnedTasks() {
            // Restoring tasks is refused until the new target has been verified.
            if (!this.verified) throw MachineProvisioning.InvalidReplacement();
            this.Action("image_task_restore");
            // Without migrated studio state, the method returns without restoring any task.
            if (this.migratedStudioState is null) return;
            var restored = new List<WindowsServiceImagePlatform.TaskDefinition>();
            var enabled = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Only backed-up tasks with an application path are considered, and each needs one
            // client reference whose launch task name matches.
            foreach (var before in this.backup!.Tasks.Where(task => task.AppPath is not null)) {
                var reference = this.backup.Registry.References.SingleOrDefault(candidate =>
                    before.Name == WindowsServiceImagePlatform.LaunchTaskName(candidate));
                if (reference is null) continue;
                try {
                    var migratedApp = this.ResolveMigratedLaunchPath(before);
                    // A task whose XML does not validate against the reference, service path,
                    // migrated app path and prior enabled state is dropped.
                    if (!WindowsServiceImagePlatform.ValidateLaunchXml(before.Xml, reference, MachineProvisioning.ServicePath, migratedApp, before.WasEnabled))
                        continue;
                    // Each restored task points at the migrated application path, and its enabled
                    // state is chosen at the same time.
                    restored.Add(before with { AppPath = migratedApp });
                    enabled.Add(before.Name, MachineProvisioning.SelectTaskRestoreEnabled(before.WasEnabled,
                        WindowsServiceImagePlatform.IsFailedRestoreDefinition(before), reference, this.request, this.caller,
                        this.migratedStudioState, migratedApp, this.VerifyCurrentLaunchPayload));
                } catch (Exception failure) when (failure is InvalidOperationException or KeyNotFoundException or JsonException) {
                    continue;
                }
            }
            // A separate platform over the backup registry with TrustedExecution authority
            // performs the restore; its stop callback does nothing.
            using var final = new WindowsServiceImagePlatform(MachineProvisioning.ServicePath, this.backup.Registry,
                this.manifest.PublisherThumbprints, _ => Task.CompletedTask, false, this.diagnostics!.Begin,
                WindowsServiceImagePlatform.ImageAuthority.TrustedExecution);
            // Every restored task was added to enabled together with its definition, so this
            // lookup cannot miss.
            final.RestoreDefinitions(restored.ToArray(), task => enabled[task.Name]);
        }

        private bool VerifyCurrentLaunchPayload(string path) {
            try {
                MachineProvisioning.EnsureCanonicalFileOrAbsent(path);
                using var applicationExecutable = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Size must be 1 to 536870912 bytes (512 MiB), the trusted signer must equal the
                // caller's thumbprint and the hash must match; && means the later checks run only
                // if earlier ones pass.
                return applicationExecutable.Length is > 0 and <= 536870912 &&
                    SecurityVerifier.RequireTrusted(path, this.manifest.PublisherThumbprints).Equals(this.caller.SignerThumbprint, StringComparison.OrdinalIgnoreCase) &&
                    Convert.ToHexString(SHA256.HashData(applicationExecutable)).Equals(this.caller.ExecutableSha256, StringComparison.OrdinalIgnoreCase);
            } catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or ProvisioningException) {
                return false;
            }
        }

        public ServiceReferenceMutation Commit() {
            if (!this.verified) throw MachineProvisioning.InvalidReplacement();
            this.Action("save_reference");
            // The new reference is registered into the registry now on disk, not the backup copy,
            // using the current time.
            this.mutation = ServiceClientReferenceRegistryPolicy.Register(MachineProvisioning.ReferenceStore().Load(MachineProvisioning.UtcNowMs()),
                ServiceClientReferenceRegistryPolicy.Create(this.request, this.manifest, this.caller, MachineProvisioning.UtcNowMs()), MachineProvisioning.UtcNowMs());
            MachineProvisioning.ReferenceStore().Save(this.mutation.Registry);
            // completed.json is written before the pending file is deleted, so the operation
            // directory records completion even if that deletion throws.
            MachineProvisioning.WriteReplacementJson(Path.Combine(this.operationRoot!, "completed.json"),
                new {
                    SchemaVersion = 1,
                    OperationId = this.backup!.OperationId,
                    Version = this.manifest.Version,
                    Sha256 = this.manifest.Service.Sha256,
                    CompletedAtMs = MachineProvisioning.UtcNowMs()
                });
            WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile(MachineProvisioning.ReplacementPendingPath);
            // Releases the image platform once the replacement is committed.
            this.imagePlatform?.Dispose();
            return this.mutation;
        }

        /// <summary>
        /// Captures the failure in diagnostics, if any exist, and releases the image platform.
        /// </summary>
        public void RecordFailure(Exception failure) {
            this.diagnostics?.Capture(failure);
            this.imagePlatform?.Dispose();
        }

        /// <summary>
        /// The platform's stop callback stops the service for final removal, and its actions go to
        /// diagnostics.
        /// </summary>
        private WindowsServiceImagePlatform CreateImagePlatform() => WindowsServiceImagePlatform.ForOwnedRetirement(
            MachineProvisioning.ServicePath, this.manifest.PublisherThumbprints, _ => MachineProvisioning.EnsureServiceStoppedForFinalRemovalAsync(),
            action => this.diagnostics?.Begin(action));

        /// <summary>
        /// Any failure except out-of-memory is rethrown as replacement_failed, with the original as
        /// the inner exception.
        /// </summary>
        private static void RequirePrivateMigrationFile(string file) {
            try { WindowsServiceStorageAcl.VerifyArchiveFile(file); } catch (Exception e) when (e is not OutOfMemoryException) { throw new ProvisioningException("replacement_failed", false, innerException: e); }
        }
    }

}
