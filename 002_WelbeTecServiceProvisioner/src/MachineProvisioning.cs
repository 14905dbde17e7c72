/*
 * Checks and repairs the machine-wide provisioning storage before an install, repair, update or
 * removal changes it, and then applies the change. Each retained directory is checked against a
 * fixed allowlist of names inside RunRetainedStage, so any failure reaches the caller as that
 * stage's own error code. ReconcileLifecycleAsync and ReconcileInterruptedFinalRemovalAsync finish
 * or undo work left by an interrupted earlier run, using the final-removal checkpoint, its
 * completion receipt and the upgrade fallback checkpoint. ApplyAsync sends updates and installs
 * onto existing state to ApplyOwnedReplacementAsync. Other requests run ApplyQuiescedAsync under
 * the service-image quiescence guard, which backs up, installs, starts, health-checks and commits
 * the client reference, and rolls back on any failure.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    /// <summary>
    /// Runs five independent stages, for the root, service, credential, runtime and log
    /// directories. Each stage enumerates one directory under a cap and throws its own stage code
    /// for any name it does not expect. Accepted entries are then passed to the canonical-entry
    /// checks.
    /// </summary>
    static void ValidateRetainedDirectoryInventories()
    {
        RunRetainedStage(RetainedServiceRootInvalid, () =>
        {
            // These subdirectory names are the only root entries checked as directories. Every
            // other accepted root entry is checked as a file.
            var machine = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "service", "credentials", "runtime", "logs" };
            // Fixed state-file names allowed directly under Root, including the two .new staging
            // names.
            var global = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "clients-v1.json", "lifecycle-v1.json", "repair-journal-v1.json", "control-state-v1.json",
                "lifecycle-diagnostics-v1.json", "service-image-quiescence-v1.json", "service-upgrade-fallback-v1.json",
                "final-removal-v1.json", "final-removal-completion-v1.json", "final-removal-hosts-v1.rollback",
                "clients-v1.json.new", "lifecycle-v1.json.new"
            };
            // If there are more than MaximumRootEntries entries, EnumerateBoundedEntries throws
            // "journal_invalid", and RunRetainedStage reports it as RetainedServiceRootInvalid.
            foreach (var entry in EnumerateBoundedEntries(Root, MaximumRootEntries))
            {
                var name = Path.GetFileName(entry);
                if (machine.Contains(name))
                {
                    EnsureCanonicalDirectory(entry);
                    continue;
                }
                // A name outside both sets passes only if it is a lifecycle archive name or a
                // randomized atomic temporary of one of the ten listed state files. Anything else
                // fails the whole root stage.
                if (!global.Contains(name) && !ServiceLifecycleRetirement.IsArchiveName(name)
                    && !IsRandomizedAtomicTemporary(name, "clients-v1.json") && !IsRandomizedAtomicTemporary(name, "lifecycle-v1.json")
                    && !IsRandomizedAtomicTemporary(name, "lifecycle-diagnostics-v1.json") && !IsRandomizedAtomicTemporary(name, "service-image-quiescence-v1.json")
                    && !IsRandomizedAtomicTemporary(name, "service-upgrade-fallback-v1.json") && !IsRandomizedAtomicTemporary(name, "final-removal-v1.json")
                    && !IsRandomizedAtomicTemporary(name, "final-removal-completion-v1.json") && !IsRandomizedAtomicTemporary(name, "final-removal-hosts-v1.rollback")
                    && !IsRandomizedAtomicTemporary(name, "repair-journal-v1.json") && !IsRandomizedAtomicTemporary(name, "control-state-v1.json"))
                {
                    throw new ProvisioningException(RetainedServiceRootInvalid);
                }
                EnsureCanonicalFileOrAbsent(entry);
            }
        });
        RunRetainedStage(RetainedServiceStorageInvalid, () =>
        {
            // The service directory is the only directory here allowed to be missing. In the other
            // stages a missing directory makes the enumeration throw, and RunRetainedStage turns
            // that into the stage's error code.
            if (!Directory.Exists(ServiceDirectory)) { return; }
            foreach (var entry in EnumerateBoundedEntries(ServiceDirectory, 8))
            {
                var name = Path.GetFileName(entry);
                // Accepts the service executable, the .rollback backup that ApplyQuiescedAsync
                // writes, a .new staging copy, and randomized temporaries of the executable. Names
                // are compared case-insensitively.
                if (!name.Equals(ServiceFileName, StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(ServiceFileName + ".rollback", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(ServiceFileName + ".new", StringComparison.OrdinalIgnoreCase)
                    && !IsRandomizedAtomicTemporary(name, ServiceFileName))
                {
                    throw new ProvisioningException(RetainedServiceStorageInvalid);
                }
                EnsureCanonicalFileOrAbsent(entry);
            }
        });
        RunRetainedStage(RetainedCredentialStorageInvalid, () =>
        {
            foreach (var entry in EnumerateBoundedEntries(CredentialDirectory, MaximumCredentialArtifacts))
            {
                var name = Path.GetFileName(entry);
                // Retired credential temporaries are skipped entirely, so they get no
                // canonical-file check.
                if (IsRetiredCredentialTemporary(name)) { continue; }
                // Used only for validation; the parsed id is discarded. Any name that is not a
                // GUID plus a known credential suffix throws here and fails the stage.
                ParseCredentialArtifactName(name);
                EnsureCanonicalFileOrAbsent(entry);
            }
        });
        RunRetainedStage(RetainedRuntimeStorageInvalid, () =>
        {
            foreach (var entry in EnumerateBoundedEntries(RuntimeDirectory, 8))
            {
                var name = Path.GetFileName(entry);
                // Only the control and studio state files, plus randomized temporaries of each,
                // may live in the runtime directory.
                if (!name.Equals("control-state-v1.json", StringComparison.OrdinalIgnoreCase)
                    && !IsRandomizedAtomicTemporary(name, "control-state-v1.json")
                    && !name.Equals("studio-state-v1.json", StringComparison.OrdinalIgnoreCase)
                    && !IsRandomizedAtomicTemporary(name, "studio-state-v1.json"))
                {
                    throw new ProvisioningException(RetainedRuntimeStorageInvalid);
                }
                EnsureCanonicalFileOrAbsent(entry);
            }
        });
        RunRetainedStage(RetainedLogStorageInvalid, () =>
        {
            foreach (var entry in EnumerateBoundedEntries(LogDirectory, MaximumRetainedLogFiles))
            {
                var name = Path.GetFileName(entry);
                // Unlike the other stages, log names are matched case-sensitively (ordinal). For
                // example, "Service-1.jsonl" is rejected.
                if (!name.StartsWith("service-", StringComparison.Ordinal) || !name.EndsWith(".jsonl", StringComparison.Ordinal))
                {
                    throw new ProvisioningException(RetainedLogStorageInvalid);
                }
                EnsureCanonicalFileOrAbsent(entry);
            }
        });
    }

    /// <summary>
    /// Adapts an Action to the generic overload by returning a null object, so both forms share one
    /// error-mapping path.
    /// </summary>
    internal static void RunRetainedStage(string errorCode, Action action)
        => RunRetainedStage(errorCode, () => { action(); return (object?)null; });

    /// <summary>
    /// Normalises every failure inside a stage to errorCode. A ProvisioningException that already
    /// carries errorCode passes through unchanged, because neither filter matches it.
    /// OutOfMemoryException is never mapped. The replacement exception does not carry the original
    /// one.
    /// </summary>
    internal static T RunRetainedStage<T>(string errorCode, Func<T> action)
    {
        // For example, a "journal_invalid" from ParseCredentialArtifactName inside the credential
        // stage reaches the caller as RetainedCredentialStorageInvalid.
        try { return action(); }
        catch (ProvisioningException exception) when (!string.Equals(exception.Code, errorCode, StringComparison.Ordinal))
        {
            throw new ProvisioningException(errorCode);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ProvisioningException)
        {
            throw new ProvisioningException(errorCode);
        }
    }

    internal static string[] EnumerateBoundedFiles(string directory, int maximum)
    {
        // Reads at most maximum + 1 entries, so an oversized directory is detected without
        // enumerating all of it. With maximum 8, nine entries throw and eight are returned.
        var values = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).Take(maximum + 1).ToArray();
        if (values.Length > maximum) { throw new ProvisioningException("journal_invalid"); }
        return values;
    }

    internal static string[] EnumerateBoundedEntries(string directory, int maximum)
    {
        // Same bound as EnumerateBoundedFiles, but subdirectories count toward the limit too.
        var values = Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly).Take(maximum + 1).ToArray();
        if (values.Length > maximum) { throw new ProvisioningException("journal_invalid"); }
        return values;
    }

    internal static string ParseCredentialArtifactName(string fileName)
    {
        // The first suffix the name ends with, ignoring case, is stripped. A name with none of
        // these endings is rejected.
        var suffix = new[] { ".json.final-removal-rollback", ".json.remove-rollback", ".json.rollback", ".json" }
            .FirstOrDefault(value => fileName.EndsWith(value, StringComparison.OrdinalIgnoreCase));
        // The rest must be a hyphenated 36-character GUID ("D" format), with no braces and no
        // extra text. Otherwise "journal_invalid" is thrown.
        if (suffix is null || !Guid.TryParseExact(fileName[..^suffix.Length], "D", out var credentialId))
        {
            throw new ProvisioningException("journal_invalid");
        }
        // Returns the id in lowercase "D" form, whatever the case of the file name. This lets
        // callers rebuild paths such as "<id>.json" from a backup's name.
        return credentialId.ToString("D");
    }

    /// <summary>
    /// Reads and deserialises one credential file, then rejects it with "journal_invalid" unless
    /// every field matches the expected binding and stays within fixed limits.
    /// </summary>
    static ServiceCredential ValidateRetainedCredential(
        string path,
        string credentialId,
        string userSid,
        string? expectedInstallationId,
        string channel)
    {
        var bytes = File.ReadAllBytes(path);
        // Empty files and files over 32 KiB are rejected before deserialisation. A JSON parse
        // error is not caught here and propagates as it is.
        if (bytes.Length is > 32 * 1024 or 0)
        {
            throw new ProvisioningException("journal_invalid");
        }
        var credential = JsonSerializer.Deserialize<ServiceCredential>(bytes, RetainedCredentialJsonOptions);
        // Rules enforced: the credential id and user SID match ignoring case, and the channel
        // matches exactly. The installation id must be a "D" GUID, equal to expectedInstallationId
        // when one is given. KeyVersion must be at least 1. There must be one or two roles, each
        // "app" or "provisioner", so ["app","app"] passes. There must be one to four signer
        // thumbprints, each 40–64 hex characters. The secret must be 43–86 characters of letters,
        // digits, '-' or '_'.
        if (credential is null
            || !string.Equals(credential.CredentialId, credentialId, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(credential.InstallationId, "D", out _)
            || expectedInstallationId is not null
                && !string.Equals(credential.InstallationId, expectedInstallationId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(credential.UserSid, userSid, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(credential.Channel, channel, StringComparison.Ordinal)
            || credential.KeyVersion < 1
            || credential.AllowedRoles is not { Length: 1 or 2 }
            || credential.AllowedRoles.Any(role => role is not ("app" or "provisioner"))
            || credential.SignerThumbprints is not { Length: >= 1 and <= 4 }
            || credential.SignerThumbprints.Any(value => value is null
                || value.Length is < 40 or > 64
                || !value.All(character => Uri.IsHexDigit(character)))
            || credential.Secret is null
            || credential.Secret.Length is < 43 or > 86
            || credential.Secret.Any(value => !char.IsAsciiLetterOrDigit(value)
                && value is not '-' and not '_'))
        {
            throw new ProvisioningException("journal_invalid");
        }
        return credential;
    }

    /// <summary>
    /// Finishes interrupted lifecycle work before a new request proceeds. It returns null whenever
    /// there is nothing to recover here, or when the request is left for ApplyAsync to handle.
    /// </summary>
    internal static async Task<ServiceLifecycleOutcome?> ReconcileLifecycleAsync(
        ProvisioningRequest request,
        BundleManifest manifest,
        string sourceServicePath,
        CallerIdentity caller)
    {
        RequireAdministrator();
        // This is the same condition ApplyAsync uses to route to ApplyOwnedReplacementAsync, so
        // those requests skip recovery here.
        if (request.Command == "update" || (request.Command == "install" && (Directory.Exists(Root) || HasPendingOwnedReplacement() || File.Exists(ServicePath) || ServiceExists())))
        {
            return null;
        }
        ReconcileRetainedStorage(request, caller, RetainedStorageReconciliationScope.MachineMutation);
        // A remove request skips finishing an interrupted final removal at this point. Every other
        // command completes or undoes one first.
        if (request.Command != "remove") { await ReconcileInterruptedFinalRemovalAsync(manifest.PublisherThumbprints); }
        var journalStore = LifecycleJournalStore();
        var journal = ServiceLifecycleEngine.LoadRecoveryJournalForCommand(request.Command, journalStore);
        var checkpoint = UpgradeFallbackStore().Load();
        // With a fallback checkpoint present, an install or update is validated against it as an
        // update. The method then returns null and leaves the checkpoint in place for the apply
        // path.
        if (checkpoint is not null && request.Command is "install" or "update")
        {
            ServiceUpgradeFallback.ValidateBinding(
                checkpoint,
                request with { Command = "update" },
                manifest,
                caller,
                ReferenceStore().Load(UtcNowMs()),
                HashServiceSource(sourceServicePath));
            return null;
        }
        if (journal is null || request.Command == "update")
        {
            return null;
        }
        // Journal recovery runs only while the shared service image is quiesced. Diagnostics are
        // recorded under the "reconcile" phase.
        return await WithServiceImageQuiescenceAsync(
            ReferenceStore().Load(UtcNowMs()),
            manifest.PublisherThumbprints,
            "recover",
            async (image, diagnostics) =>
            {
                diagnostics.Begin("reconcile");
                return await ServiceLifecycleEngine.RecoverAsync(
                    new WindowsServiceLifecyclePlatform(sourceServicePath, true, image),
                    journalStore,
                    UtcNowMs,
                    CancellationToken.None,
                    LifecycleDiagnosticStore());
            });
    }

    /// <summary>
    /// Resolves a final removal that a crash interrupted. It returns the completion receipt when
    /// the removal was finished now, and null when nothing was pending or the prepared removal was
    /// undone.
    /// </summary>
    static async Task<ServiceFinalRemovalCompletionReceipt?> ReconcileInterruptedFinalRemovalAsync(
        IReadOnlyCollection<string> approvedThumbprints)
    {
        var checkpointStore = FinalRemovalCheckpointStore();
        var checkpoint = checkpointStore.Load();
        var completionReceipt = checkpointStore.LoadCompletionReceipt();
        var registry = ReferenceStore().Load(UtcNowMs());
        // With no checkpoint, a leftover receipt is honoured only if no client references remain
        // and the registry is compatible with it. Otherwise only orphaned backups are checked and
        // cleaned.
        if (checkpoint is null)
        {
            if (completionReceipt is not null
                && registry.References.Length == 0
                && ServiceFinalRemovalCheckpointPolicy.IsRecoveryRegistryCompatible(
                    completionReceipt,
                    registry))
            {
                await CompleteCommittedFinalRemovalAsync(
                    completionReceipt,
                    checkpointStore,
                    approvedThumbprints);
                return completionReceipt;
            }
            ReconcileOrphanedFinalRemovalBackups();
            return null;
        }
        // A receipt matching the checkpoint means the removal had already committed. An
        // incompatible registry is then treated as corruption rather than as grounds to undo.
        if (completionReceipt is not null
            && ServiceFinalRemovalCheckpointPolicy.CompletionReceiptMatchesCheckpoint(
                completionReceipt,
                checkpoint))
        {
            if (!ServiceFinalRemovalCheckpointPolicy.IsRecoveryRegistryCompatible(
                    completionReceipt,
                    registry))
            {
                throw new ProvisioningException("final_removal_completion_receipt_invalid");
            }
            await CompleteCommittedFinalRemovalAsync(
                completionReceipt,
                checkpointStore,
                approvedThumbprints);
            return completionReceipt;
        }

        var recovery = ServiceFinalRemovalCheckpointPolicy.DecideRecovery(checkpoint, registry);
        // Undoes the preparation: credential, then URL reservations, hosts, and the shared
        // service. The checkpoint is cleared last, so if any earlier step throws, the checkpoint
        // remains for the next run.
        if (recovery == ServiceFinalRemovalRecoveryAction.RestorePreparedRemoval)
        {
            var credentialPath = Path.Combine(CredentialDirectory, checkpoint.CredentialId + ".json");
            checkpointStore.RestoreCredential(credentialPath, checkpoint);
            // The service executable must still be on disk for the restore to finish. If it is
            // missing, "rollback_failed" is thrown.
            if (!File.Exists(ServicePath)) { throw new ProvisioningException("rollback_failed"); }
            EnsureUrlReservations();
            checkpointStore.RestoreHosts(HostsPath, checkpoint);
            await RestoreSharedServiceAfterRemovalPreparationAsync();
            checkpointStore.Clear(checkpoint);
            return null;
        }
        // Any other decision is treated as committed. A new receipt stamped with the current time
        // is created and the removal is carried through.
        completionReceipt = ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(
            checkpoint,
            UtcNowMs());
        await CompleteCommittedFinalRemovalAsync(completionReceipt, checkpointStore, approvedThumbprints);
        return completionReceipt;
    }

    /// <summary>
    /// With no checkpoint present, any leftover final-removal backups must be byte-identical to the
    /// live files they copied. Matching backups are deleted; a mismatch or a missing live file
    /// throws "final_removal_checkpoint_invalid".
    /// </summary>
    static void ReconcileOrphanedFinalRemovalBackups()
    {
        foreach (var backup in EnumerateBoundedFiles(CredentialDirectory, MaximumCredentialArtifacts)
            .Where(path => Path.GetFileName(path).EndsWith(".json.final-removal-rollback", StringComparison.OrdinalIgnoreCase)))
        {
            EnsureCanonicalFileOrAbsent(backup);
            var credentialId = ParseCredentialArtifactName(Path.GetFileName(backup));
            var credential = Path.Combine(CredentialDirectory, credentialId + ".json");
            if (!File.Exists(credential)) { throw new ProvisioningException("final_removal_checkpoint_invalid"); }
            byte[]? backupBytes = null;
            byte[]? credentialBytes = null;
            try
            {
                backupBytes = File.ReadAllBytes(backup);
                credentialBytes = File.ReadAllBytes(credential);
                // Compares with FixedTimeEquals over buffers that hold credential contents. Both
                // buffers are zeroed in the finally block whether the check passes or throws.
                if (backupBytes.Length != credentialBytes.Length || !CryptographicOperations.FixedTimeEquals(backupBytes, credentialBytes))
                {
                    throw new ProvisioningException("final_removal_checkpoint_invalid");
                }
                DeleteOrdinaryFileIfPresent(backup, "final_removal_checkpoint_write_failed");
            }
            finally
            {
                if (backupBytes is not null) { CryptographicOperations.ZeroMemory(backupBytes); }
                if (credentialBytes is not null) { CryptographicOperations.ZeroMemory(credentialBytes); }
            }
        }
        var hosts = Path.Combine(Root, "final-removal-hosts-v1.rollback");
        if (!File.Exists(hosts)) { return; }
        EnsureCanonicalFileOrAbsent(hosts);
        byte[]? hostsBackup = null;
        byte[]? liveHosts = null;
        try
        {
            var backupLength = new FileInfo(hosts).Length;
            var liveLength = new FileInfo(HostsPath).Length;
            // Sizes are checked through FileInfo before reading, so a hosts backup over 1 MiB, or
            // one whose length differs from the live file, is rejected without being loaded.
            if (backupLength > 1024 * 1024 || liveLength != backupLength)
            {
                throw new ProvisioningException("final_removal_checkpoint_invalid");
            }
            hostsBackup = File.ReadAllBytes(hosts);
            liveHosts = File.ReadAllBytes(HostsPath);
            if (hostsBackup.Length != liveHosts.Length || !CryptographicOperations.FixedTimeEquals(hostsBackup, liveHosts))
            {
                throw new ProvisioningException("final_removal_checkpoint_invalid");
            }
            DeleteOrdinaryFileIfPresent(hosts, "final_removal_checkpoint_write_failed");
        }
        finally
        {
            if (hostsBackup is not null) { CryptographicOperations.ZeroMemory(hostsBackup); }
            if (liveHosts is not null) { CryptographicOperations.ZeroMemory(liveHosts); }
        }
    }

    /// <summary>
    /// Without a quiescence guard, this method calls itself again inside
    /// WithServiceImageQuiescenceAsync for "remove", and the guarded call does the work. The same
    /// receipt and store are passed through unchanged.
    /// </summary>
    static async Task CompleteCommittedFinalRemovalAsync(
        ServiceFinalRemovalCompletionReceipt receipt,
        FileServiceFinalRemovalCheckpointStore checkpointStore,
        IReadOnlyCollection<string> approvedThumbprints,
        ServiceImageQuiescence? image = null)
    {
        if (image is null)
        {
            await WithServiceImageQuiescenceAsync(
                ReferenceStore().Load(UtcNowMs()),
                approvedThumbprints,
                "remove",
                async (guard, diagnostics) =>
                {
                    diagnostics.Begin("complete_removal");
                    await CompleteCommittedFinalRemovalAsync(receipt, checkpointStore, approvedThumbprints, guard);
                    return true;
                },
                true);
            return;
        }

        // Unlike ordinary removal, this completion path must never consult
        // the currently installed shared image. Repeated/idempotent removal
        // may have legitimately retained that image before a crash, and the
        // only authority for now finishing credential removal is the durable
        // completion receipt proving every client, including the target, had
        // committed before that shared-input removal.
        await image.ReleaseImageAsync(CancellationToken.None);
        // The receipt is persisted before any destructive step. A crash after this point lets
        // ReconcileInterruptedFinalRemovalAsync take its receipt path and finish the removal.
        checkpointStore.SaveCompletionReceipt(receipt);
        await EnsureServiceDeletedForFinalRemovalAsync(new FinalSharedRemovalState());
        // The whole hosts file is read first. More than 1 MiB fails with "hosts_update_failed"
        // before any host entries are removed.
        var currentHosts = await File.ReadAllBytesAsync(HostsPath);
        if (currentHosts.Length > 1024 * 1024)
        {
            throw new ProvisioningException("hosts_update_failed");
        }
        WriteHostsRemovalDurably(currentHosts);
        DeleteAllServiceCredentials();
        DeleteOrdinaryFileIfPresent(Path.Combine(Root, "clients-v1.json"), "service_remove_failed");
        // The image is released a second time right before the executable and its .rollback backup
        // are deleted.
        await image.ReleaseImageAsync(CancellationToken.None);
        DeleteOrdinaryFileIfPresent(ServicePath + ".rollback", "service_remove_failed");
        DeleteOrdinaryFileIfPresent(ServicePath, "service_remove_failed");
        RemoveOwnedUrlReservations();
        RetireLifecycleAfterCommittedRemoval();
        UpgradeFallbackStore().Clear();
        image.CompleteRemoval();
        // Recovery artifacts for the target credential are cleared only after every step has
        // succeeded. Any earlier throw leaves them for the next reconciliation.
        checkpointStore.ClearRecoveryArtifacts(receipt.CredentialId);
    }

    /// <summary>
    /// Entry point for a mutating request. It routes replacements elsewhere, checks retained
    /// storage, applies checkpoint and update preconditions, and then runs the change inside the
    /// quiescence guard.
    /// </summary>
    internal static async Task<ServiceReferenceMutation> ApplyAsync(
        ProvisioningRequest request,
        BundleManifest manifest,
        string sourceServicePath,
        CallerIdentity caller)
    {
        RequireAdministrator();
        if (request.Command == "update" || (request.Command == "install" && (Directory.Exists(Root) || HasPendingOwnedReplacement() || File.Exists(ServicePath) || ServiceExists())))
        {
            return await ApplyOwnedReplacementAsync(request, manifest, sourceServicePath, caller);
        }
        ReconcileRetainedStorage(request, caller, RetainedStorageReconciliationScope.MachineMutation);
        var registry = ReferenceStore().Load(UtcNowMs());
        var checkpoint = UpgradeFallbackStore().Load();
        // A pending upgrade fallback allows only install or update. Repair or remove fails with
        // "lifecycle_journal_invalid", and an install is rewritten as an update bound to the
        // checkpoint.
        if (checkpoint is not null)
        {
            if (request.Command is not ("install" or "update"))
            {
                throw new ProvisioningException("lifecycle_journal_invalid");
            }
            request = request with { Command = "update" };
            ServiceUpgradeFallback.ValidateBinding(
                checkpoint,
                request,
                manifest,
                caller,
                registry,
                HashServiceSource(sourceServicePath));
        }
        if (request.Command == "update")
        {
            // The installed version is passed as null when the service executable is absent.
            ServiceUpgradeFallback.ValidateTargetForClients(
                manifest,
                registry,
                File.Exists(ServicePath) ? ReadInstalledServiceVersion() : null);
            // The checkpoint is loaded again here. Without one, an update needs both the
            // executable and the service registration, or it fails with a retryable
            // "service_install_failed".
            var activeUpgradeCheckpoint = UpgradeFallbackStore().Load();
            if (activeUpgradeCheckpoint is not null)
            {
                ServiceUpgradeFallback.ValidateBinding(
                    activeUpgradeCheckpoint,
                    request,
                    manifest,
                    caller,
                    registry,
                    HashServiceSource(sourceServicePath));
            }
            else if (!File.Exists(ServicePath) || !ServiceExists())
            {
                throw new ProvisioningException("service_install_failed", true);
            }
        }
        return await WithServiceImageQuiescenceAsync(
            registry,
            manifest.PublisherThumbprints,
            request.Command == "update" ? "update" : "install",
            (image, diagnostics) => ApplyQuiescedAsync(
                request,
                manifest,
                sourceServicePath,
                caller,
                image,
                diagnostics));
    }

    /// <summary>
    /// Performs the mutation while the service image is quiesced. failureStage tracks the current
    /// step, so the outer catch can tag the error with where it happened.
    /// </summary>
    static async Task<ServiceReferenceMutation> ApplyQuiescedAsync(
        ProvisioningRequest request,
        BundleManifest manifest,
        string sourceServicePath,
        CallerIdentity caller,
        ServiceImageQuiescence image,
        ServiceLifecycleDiagnosticContext diagnostics)
    {
        RequireAdministrator();
        var failureStage = "retained_storage";
        // Storage checks and state reads are repeated after the guard is taken, so everything
        // below uses values read under quiescence.
        ReconcileRetainedStorage(request, caller, RetainedStorageReconciliationScope.MachineMutation);
        failureStage = "read_existing_state";
        var referenceStore = ReferenceStore();
        var registry = referenceStore.Load(UtcNowMs());
        var upgradeCheckpoint = UpgradeFallbackStore().Load();
        if (upgradeCheckpoint is not null && request.Command == "update")
        {
            ServiceUpgradeFallback.ValidateBinding(
                upgradeCheckpoint,
                request,
                manifest,
                caller,
                registry,
                HashServiceSource(sourceServicePath));
        }
        // The original hosts text is captured for WriteHostsAsync and for RollbackAsync.
        var hostsBefore = await File.ReadAllTextAsync(HostsPath, Encoding.UTF8);
        var serviceBackupPath = ServicePath + ".rollback";
        // Under an update with a fallback checkpoint, a surviving .rollback file counts as an
        // existing service. Rollback then restores from it even if the executable itself is gone.
        var serviceFileExisted = File.Exists(ServicePath)
            || (request.Command == "update" && upgradeCheckpoint is not null && File.Exists(serviceBackupPath));
        // The service is likewise treated as registered whenever an update resumes a fallback
        // checkpoint, even if the probe says otherwise.
        var serviceWasRegistered = RunProvisioningValueStage("read_existing_state", ServiceExists)
            || (request.Command == "update" && upgradeCheckpoint is not null);
        // The service counts as running if the guard saw it running, or if the state probe reports
        // it active. This is checked only when it is registered.
        var serviceWasRunning = serviceWasRegistered && (image.ServiceWasRunning || RunProvisioningValueStage(
            "read_existing_state",
            () =>
            {
                var state = WindowsServiceStateProbe.Read(ServiceName, "service_install_failed");
                return WasServiceActiveBeforeMutation(state);
            }
        ));
        // The credential and backup names use the "D" id form with the ".json" and
        // ".json.rollback" suffixes that ParseCredentialArtifactName accepts.
        var credentialPath = Path.Combine(CredentialDirectory, request.CredentialId.ToString("D") + ".json");
        var credentialBackupPath = credentialPath + ".rollback";
        var credentialExisted = File.Exists(credentialPath);

        try
        {
            // Repair stops a registered service before its payload is replaced.
            if (request.Command == "repair" && serviceWasRegistered)
            {
                failureStage = "backup_service";
                await StopRegisteredServiceForPayloadReplacementAsync();
            }
            if (request.Command == "update")
            {
                failureStage = "prepare_update";
                ServiceUpgradeFallback.ValidateTargetForClients(
                    manifest,
                    registry,
                    File.Exists(ServicePath) ? ReadInstalledServiceVersion() : null);
                if (upgradeCheckpoint is not null)
                {
                    await ApplyUpgradeFallbackAsync(
                        request,
                        manifest,
                        sourceServicePath,
                        caller,
                        registry,
                        image,
                        diagnostics,
                        upgradeCheckpoint);
                }
                else
                {
                    if (!File.Exists(ServicePath) || !ServiceExists())
                    {
                        throw new ProvisioningException("service_install_failed", true);
                    }
                    var installedVersion = ReadInstalledServiceVersion();
                    // A positive comparison, meaning the manifest is newer than the installed
                    // version, runs UpdateAsync. Otherwise a pending lifecycle journal is
                    // recovered. If neither applies, outcome stays null and no replacement runs
                    // here.
                    var comparison = ServiceLifecycleEngine.CompareVersions(manifest.Version, installedVersion);
                    try
                    {
                        ServiceLifecycleOutcome? outcome = null;
                        if (comparison > 0)
                        {
                            outcome = await ServiceLifecycleEngine.UpdateAsync(
                                installedVersion,
                                manifest.Version,
                                registry.Generation,
                                new WindowsServiceLifecyclePlatform(sourceServicePath, false, image),
                                LifecycleJournalStore(),
                                UtcNowMs,
                                CancellationToken.None,
                                LifecycleDiagnosticStore());
                        }
                        else if (LifecycleJournalStore().Load() is not null)
                        {
                            outcome = await ServiceLifecycleEngine.RecoverAsync(
                                new WindowsServiceLifecyclePlatform(sourceServicePath, false, image),
                                LifecycleJournalStore(),
                                UtcNowMs,
                                CancellationToken.None,
                                LifecycleDiagnosticStore());
                        }
                        // A result counts only if it is "complete" and the installed version now
                        // equals the manifest version. Otherwise it fails as retryable, using the
                        // outcome's code or "replacement_failed".
                        if (outcome is not null &&
                            (outcome.Outcome != "complete" || ServiceLifecycleEngine.CompareVersions(ReadInstalledServiceVersion(), manifest.Version) != 0))
                        {
                            throw new ProvisioningException(outcome.ErrorCode ?? "replacement_failed", true);
                        }
                    }
                    catch (ProvisioningException normalFailure) when (IsUpgradeFallbackFailure(normalFailure.Code))
                    {
                        // Only codes listed in IsUpgradeFallbackFailure switch to the fallback
                        // path, with no checkpoint. Other failures propagate to the outer catch
                        // and are rolled back.
                        diagnostics.Capture(normalFailure);
                        await ApplyUpgradeFallbackAsync(
                            request,
                            manifest,
                            sourceServicePath,
                            caller,
                            registry,
                            image,
                            diagnostics,
                            null);
                    }
                }
            }
            else if (serviceFileExisted)
            {
                failureStage = "backup_service";
                diagnostics.Begin("backup_service");
                // For install and repair, the image is released before the existing executable is
                // copied to .rollback and locked down.
                await image.ReleaseImageAsync(CancellationToken.None);
                File.Copy(ServicePath, serviceBackupPath, overwrite: true);
                SecureServiceFile(serviceBackupPath);
            }
            if (credentialExisted)
            {
                failureStage = "backup_credential";
                diagnostics.Begin("backup_credential");
                File.Copy(credentialPath, credentialBackupPath, overwrite: true);
                // The credential backup is restricted to the caller's SID, without inheritance.
                SecureFile(credentialBackupPath, [caller.UserSid], broad: false, inheritable: false);
            }
            failureStage = "install_service_payload";
            // Update skips AtomicCopy here, but SecureServiceFile below still runs for every
            // command.
            if (request.Command != "update")
            {
                diagnostics.Begin("replace_service");
                // AtomicCopy may safely overwrite a STOPPED old executable once.
                // Release every inherited lease and stale retained snapshot only
                // after all fallible preparation above is complete.
                await image.ReleaseImageAsync(CancellationToken.None);
                AtomicCopy(sourceServicePath, ServicePath);
            }
            SecureServiceFile(ServicePath);
            failureStage = "install_credential";
            diagnostics.Begin("write_credential");
            WriteCredential(request, manifest, caller);
            failureStage = "service_config";
            diagnostics.Begin("configure_service");
            ConfigureServiceRegistration();
            failureStage = "url_reservation";
            diagnostics.Begin("configure_service");
            EnsureUrlReservations();
            failureStage = "write_hosts";
            diagnostics.Begin("write_hosts");
            await WriteHostsAsync(hostsBefore);
            failureStage = "service_start";
            diagnostics.Begin("start_service");
            await RestartServiceAsync(CancellationToken.None);
            failureStage = "verify_health";
            diagnostics.Begin("verify_health");
            await VerifyHealthAsync();
            // A passing health check is not enough; the installed version must also equal the
            // manifest version, or a retryable "health_check_failed" is thrown.
            if (ServiceLifecycleEngine.CompareVersions(ReadInstalledServiceVersion(), manifest.Version) != 0)
            {
                throw new ProvisioningException("health_check_failed", true);
            }
            // The client reference is saved only after health is verified. Backups are deleted
            // after the save, so any failure before this point still has them for rollback.
            failureStage = "commit_reference";
            diagnostics.Begin("save_reference");
            var registration = ServiceClientReferenceRegistryPolicy.Create(request, manifest, caller, UtcNowMs());
            var mutation = ServiceClientReferenceRegistryPolicy.Register(registry, registration, UtcNowMs());
            referenceStore.Save(mutation.Registry);
            if (File.Exists(serviceBackupPath)) { File.Delete(serviceBackupPath); }
            if (File.Exists(credentialBackupPath)) { File.Delete(credentialBackupPath); }
            return mutation;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Rolls back to the state captured before the try. If rollback itself fails, the
            // result is a non-retryable "rollback_failed" tagged with the "rollback" stage.
            diagnostics.Capture(exception);
            diagnostics.SetPhase("outer_rollback", 0);
            try
            {
                await RollbackAsync(hostsBefore, serviceBackupPath, serviceFileExisted, serviceWasRegistered, serviceWasRunning, credentialPath, credentialBackupPath, credentialExisted, image, diagnostics);
            }
            catch (Exception rollbackException) when (rollbackException is not OutOfMemoryException)
            {
                diagnostics.Capture(rollbackException);
                throw new ProvisioningException("rollback_failed", false, "rollback", rollbackException);
            }
            if (exception is ProvisioningException provisioning)
            {
                // The original ProvisioningException is kept, gaining the current stage only if it
                // had none. Any other exception becomes a retryable "service_install_failed". For
                // example, an IOException from WriteHostsAsync is tagged "write_hosts".
                throw provisioning.FailureStage is null
                    ? new ProvisioningException(provisioning.Code, provisioning.Retryable, failureStage, provisioning)
                    : provisioning;
            }
            throw new ProvisioningException("service_install_failed", true, failureStage, exception);
        }
    }

    /// <summary>
    /// Failure codes from a normal update that trigger the upgrade fallback path instead of an
    /// immediate rollback.
    /// </summary>
    private static bool IsUpgradeFallbackFailure(string code) => code is
        "rollback_failed" or
        "recovery_exhausted" or
        "replacement_failed" or
        "lease_drain_timeout" or
        "health_check_failed" or
        "service_install_failed" or
        "service_start_failed";
}
