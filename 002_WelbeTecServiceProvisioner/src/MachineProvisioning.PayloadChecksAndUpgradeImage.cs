/*
 * Validates a replacement service payload and its backup against a manifest, resolves a task's
 * migrated launch path, writes a rekeyed credential, and runs a service-image operation inside a
 * broker quiescence scope. The payload checks pair a signer check with an exact length and SHA-256
 * match. WithServiceUpgradeImageAsync builds the image platform, diagnostics and quiescence, runs
 * the supplied body, and then always attempts rollback in its finally block. That rollback
 * restores the start mode, restarts a previously running service after a failure, and resumes the
 * broker unless a removal has finished cleaning the registry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    private sealed partial class OwnedReplacementPlatform :
        IServiceUpgradeReplacementPlatform
    {
        /// <summary>
        /// Each Single call throws unless exactly one match exists: one registry reference whose
        /// launch task name equals the task name, then one "preferences" entry matching all six
        /// identity fields. Only the signer thumbprint is compared case-insensitively. A missing
        /// property makes GetProperty throw, and a null executablePath becomes InvalidReplacement.
        /// </summary>
        private string ResolveMigratedLaunchPath(
            WindowsServiceImagePlatform.TaskDefinition task)
        {
            // The document is disposed when the method returns, so the path is read out as a
            // string before then.
            using var document = JsonDocument.Parse(migratedStudioState);
            var reference = backup.Registry.References.Single(reference =>
                task.Name == WindowsServiceImagePlatform.LaunchTaskName(reference));
            var path = document.RootElement
                .GetProperty("preferences")
                .EnumerateArray()
                .Single(value =>
                    value.GetProperty("credentialId").GetString() == reference.CredentialId &&
                    value.GetProperty("installationId").GetString() ==
                        reference.InstallationId &&
                    value.GetProperty("userSid").GetString() == reference.UserSid &&
                    value.GetProperty("channel").GetString() == reference.Channel &&
                    value.GetProperty("executableSha256").GetString() ==
                        reference.ExecutableSha256 &&
                    string.Equals(
                        value.GetProperty("signerThumbprint").GetString(),
                        reference.SignerThumbprint,
                        StringComparison.OrdinalIgnoreCase))
                .GetProperty("executablePath")
                .GetString();
            return path ?? throw InvalidReplacement();
        }

        /// <summary>
        /// The credential is rekeyed from the original, serialized with a trailing newline, and
        /// written as UTF-8 without a byte order mark. The callback sets a non-inheritable ACL for
        /// the given SID on the temporary path used by the atomic write.
        /// </summary>
        internal static void WriteFreshReplacementCredential(
            ServiceCredential original,
            string sid,
            string destination)
        {
            var replacement = ServiceOwnedInstallationRetirement.Rekey(original);
            ProvisioningAtomicFile.WriteAllText(
                destination,
                JsonSerializer.Serialize(replacement, JsonOptions) +
                    Environment.NewLine,
                new UTF8Encoding(false),
                temporary => SecureFile(temporary, [sid], inheritable: false));
        }

        /// <summary>
        /// Checks the source payload before it is installed; RequireInstalledSelectedPayload
        /// repeats the same checks on the installed ServicePath.
        /// </summary>
        private void RequireSelectedPayload()
        {
            SecurityVerifier.RequireTrusted(
                sourceServicePath,
                manifest.PublisherThumbprints);
            RequirePayloadHash(sourceServicePath);
        }

        private void RequireInstalledSelectedPayload()
        {
            SecurityVerifier.RequireTrusted(
                ServicePath,
                manifest.PublisherThumbprints);
            RequirePayloadHash(ServicePath);
        }

        /// <summary>
        /// The length is compared first, so a file of the wrong size fails without being hashed.
        /// FileShare.Read lets other readers open the file but keeps writers out while it is
        /// hashed. ToHexString yields uppercase, so the manifest hash may be in either case.
        /// </summary>
        private void RequirePayloadHash(string path)
        {
            using var payload = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            if (payload.Length != manifest.Service.Bytes ||
                !Convert.ToHexString(SHA256.HashData(payload))
                    .Equals(manifest.Service.Sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new ProvisioningException(
                    "payload_hash_mismatch",
                    false);
            }
        }

        private void ValidateBackup()
        {
            // Rejects an unknown schema, an empty operation id, an installation id that is not a
            // hyphenated GUID, a different caller SID, and a task list that is null, too long,
            // holds a null, or repeats a name. For example, tasks named A and A give one distinct
            // name against a length of 2, so validation fails.
            if (backup.SchemaVersion != 1 ||
                backup.OperationId == Guid.Empty ||
                !Guid.TryParseExact(
                    backup.InstallationId,
                    "D",
                    out _) ||
                backup.UserSid != caller.UserSid ||
                backup.Tasks is null ||
                backup.Tasks.Length > MaximumRetainedLogFiles ||
                backup.Tasks.Any(task => task is null) ||
                backup.Tasks.Select(task => task.Name)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != backup.Tasks.Length) {
                throw InvalidReplacement();
            }
            ServiceClientReferenceRegistryPolicy.Validate(backup.Registry);
            foreach (var task in backup.Tasks) {
                // The null-forgiving operator relies on the null-task check above. XML must be 1
                // to 32768 characters and SDDL 1 to 4096.
                if (task!.Xml is null or { Length: < 1 or > 32768 } ||
                    task.Sddl is null or { Length: < 1 or > 4096 }) {
                    throw InvalidReplacement();
                }
            }
        }

        /// <summary>
        /// Inventories the tree under Root, verifying each file or directory as an owned entry, and
        /// then snapshots the ACLs of the listed entries.
        /// </summary>
        private ReplacementFileAcl[] SnapshotOwnedTreeAcls() =>
            SnapshotAcls(
                Root,
                ServiceOwnedInstallationRetirement.Inventory(
                    Root,
                    (file, directory) => VerifyOwnedEntry(
                        Root,
                        file,
                        directory),
                    8));
    }

    private static async Task<T> WithServiceUpgradeImageAsync<T>(
        bool allowRetiredRegistry,
        ServiceClientReferenceRegistry registry,
        IReadOnlyCollection<string> approvedThumbprints,
        string operation,
        Func<ServiceImageQuiescence, ServiceLifecycleDiagnosticContext, Task<T>> body)
    {
        var store = ImageCheckpointStore();
        var checkpoint = store.Load();
        // When a retired registry is allowed and the caller passes an empty one, the registry
        // saved in the image checkpoint is used instead.
        if (allowRetiredRegistry &&
            registry.References.Length == 0 &&
            checkpoint?.Registry is not null) {
            registry = checkpoint.Registry;
        }
        var finalRemovalReceipt = allowRetiredRegistry
            ? FinalRemovalCheckpointStore().LoadCompletionReceipt()
            : null;
        // True only when a final-removal receipt exists and matches the current reference store.
        var finalRemovalRecovery = finalRemovalReceipt is not null &&
            ServiceFinalRemovalCheckpointPolicy.IsRecoveryRegistryCompatible(
                finalRemovalReceipt,
                ReferenceStore().Load(UtcNowMs()));
        // The platform's begin callback reads this variable through ?., so calls made before it is
        // assigned below are ignored.
        var imageDiagnostics = (ServiceLifecycleDiagnosticContext?)null;
        // Stopping runs "sc stop", polls the service state, and gives up after 20 seconds with
        // "replacement_failed".
        using var restoredPlatform = new WindowsServiceImagePlatform(
            ServicePath,
            registry,
            approvedThumbprints,
            async token => await ServiceStopConvergence.StopAndWaitAsync(
                () => RunSc(true, "stop", ServiceName),
                () => WindowsServiceStateProbe.Read(
                    ServiceName,
                    "replacement_failed"),
                TimeSpan.FromSeconds(20),
                "replacement_failed",
                token),
            finalRemovalRecovery,
            action => imageDiagnostics?.Begin(action),
            WindowsServiceImagePlatform.ImageAuthority.TrustedExecution);
        // Reusing the checkpoint's operation id lets a resumed operation share its diagnostics and
        // reservation.
        var reservation = checkpoint?.OperationId ?? Guid.NewGuid();
        var diagnosticStore = LifecycleDiagnosticStore();
        ServiceLifecycleDiagnosticReport? persistedDiagnostics = null;
        // A failure to load earlier diagnostics is ignored (out-of-memory aside), and the new
        // context then takes the current operation name.
        try {
            persistedDiagnostics = diagnosticStore.Load(reservation);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
        }
        imageDiagnostics = new ServiceLifecycleDiagnosticContext(
            reservation,
            persistedDiagnostics?.Operation ?? operation,
            operation == "recover" ? "recovery" : operation,
            0,
            diagnosticStore,
            UtcNowMs);
        var quiescence = new ServiceImageQuiescence(
            restoredPlatform,
            store,
            reservation,
            imageDiagnostics.Capture,
            imageDiagnostics.Begin);
        Exception? mutationFailure = null;
        try {
            try {
                imageDiagnostics.Begin("quiesce_broker");
                await quiescence.BeginAsync();
                return await body(quiescence, imageDiagnostics);
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                mutationFailure = exception;
                imageDiagnostics.Capture(exception);
                throw;
            }
        } finally {
            // Once set to false, resumeBroker is passed to Restore below.
            var resumeBroker = true;
            imageDiagnostics.SetPhase("rollback", 0);
            try {
                quiescence.RestoreServiceStartMode();
            } catch (Exception exception)
                when (exception is not OutOfMemoryException) {
                resumeBroker = false;
                imageDiagnostics.Capture(exception);
                if (mutationFailure is null) {
                    // This rethrows only when the body succeeded, so the body's own exception is
                    // kept. The throw leaves the finally block, so the later steps do not run.
                    throw;
                }
            }
            // A restart is tried only after a failed body, and only if the service was running
            // before quiescence.
            if (mutationFailure is not null && quiescence.ServiceWasRunning) {
                imageDiagnostics.Begin("restore_service_running");
                try {
                    if (restoredPlatform.PayloadExists) {
                        var runningState = WindowsServiceStateProbe.Read(
                            ServiceName,
                            "rollback_failed");
                        // A stopped service is restarted only after its installed image passes the
                        // trust check, with a 20-second limit. Any other non-running state
                        // prevents the broker resume, except an absent service during "remove".
                        if (runningState == WindowsServiceRuntimeState.Stopped) {
                            SecurityVerifier.RequireTrustedInstalledServiceImage(
                                ServicePath,
                                approvedThumbprints);
                            await ServiceStartConvergence.StartAndWaitAsync(
                                () => RunSc(true, "start", ServiceName),
                                () => WindowsServiceStateProbe.Read(
                                    ServiceName,
                                    "rollback_failed"),
                                TimeSpan.FromSeconds(20),
                                "rollback_failed",
                                CancellationToken.None);
                        } else if (runningState != WindowsServiceRuntimeState.Running &&
                            !(operation == "remove" &&
                              runningState == WindowsServiceRuntimeState.Absent)) {
                            resumeBroker = false;
                        }
                    } else if (operation != "remove") {
                        resumeBroker = false;
                    }
                } catch (Exception exception)
                    when (exception is not OutOfMemoryException) {
                    resumeBroker = false;
                    imageDiagnostics.Capture(exception);
                }
            }
            var registryAfterOutcome = ReferenceStore().Load(UtcNowMs());
            // A removal that emptied the registry and has a compatible completion receipt skips
            // the broker resume entirely.
            var removalRegistryCleaned = operation == "remove" &&
                registryAfterOutcome.References.Length == 0 &&
                FinalRemovalCheckpointStore().LoadCompletionReceipt() is { } completedReceipt &&
                ServiceFinalRemovalCheckpointPolicy.IsRecoveryRegistryCompatible(
                    completedReceipt,
                    registryAfterOutcome);
            if (!removalRegistryCleaned) {
                imageDiagnostics.Begin("resume_broker");
                try {
                    // Restore failures propagate only when the body succeeded, matching the
                    // start-mode handling above.
                    quiescence.Restore(resumeBroker);
                } catch (Exception exception)
                    when (exception is not OutOfMemoryException) {
                    imageDiagnostics.Capture(exception);
                    if (mutationFailure is null) {
                        throw;
                    }
                }
            }
        }
    }

    internal enum RetainedStorageReconciliationScope
    {
        RepairApprovalPreflight,
        MachineMutation,
        OwnedReplacement
    }
}

internal static class ProcessElevationPolicy
{
    /// <summary>
    /// Returns true only when the request is not already marked elevated, so an elevated request
    /// never starts another elevated child.
    /// </summary>
    internal static bool ShouldLaunchElevatedChild(bool requestMarkedElevated) =>
        !requestMarkedElevated;
}
