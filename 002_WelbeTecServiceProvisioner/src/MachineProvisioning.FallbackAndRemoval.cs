/*
 * Machine-level removal of the shared service and its replacement through an upgrade fallback,
 * both built as checkpointed sequences that can be resumed or recovered after a failure.
 * RemoveAsync checks the caller and registry, first recognizes a removal that already finished,
 * and otherwise runs RemoveFinalSharedReferenceAsync inside service image quiescence. That method
 * snapshots the hosts file and credential into a "prepared" checkpoint, deletes the Windows
 * service, then removes hosts entries, credential files and the registry reference before
 * committing a completion receipt. ApplyUpgradeFallbackAsync binds a checkpoint to the SHA-256 of
 * the new binary and hands ordered delete, replace, verify and retire callbacks to
 * ServiceUpgradeFallback.ExecuteAsync.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex characters, so it can be compared ordinally
    /// with checkpoint.TargetSha256.
    /// </summary>
    private static string HashServiceSource(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Builds a new checkpoint store on Root on each call; files it writes are secured, verified
    /// and retired through the ACL helpers.
    /// </summary>
    private static FileServiceUpgradeFallbackCheckpointStore UpgradeFallbackStore()
        => FileServiceUpgradeFallbackCheckpointStore.Production(Root, path => SecureFile(path), path => WindowsServiceStorageAcl.VerifyFile(path), WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile);
    /// <summary>
    /// A pending checkpoint resumes an earlier attempt; otherwise a new one is created from this
    /// request and the target hash.
    /// </summary>
    private static async Task ApplyUpgradeFallbackAsync(ProvisioningRequest request, BundleManifest manifest, string sourceServicePath, CallerIdentity caller, ServiceClientReferenceRegistry registry, ServiceImageQuiescence image, ServiceLifecycleDiagnosticContext diagnostics, ServiceUpgradeFallbackCheckpoint? pending)
    {
        var targetSha256 = HashServiceSource(sourceServicePath);
        // Authority is checked against the installed version only when the service binary exists;
        // with no binary, null is passed.
        ServiceUpgradeFallback.RequireAuthority(
            request,
            manifest,
            caller,
            registry,
            File.Exists(ServicePath) ? ReadInstalledServiceVersion() : null);
        var checkpoint = pending ?? ServiceUpgradeFallback.Create(request, manifest, caller, registry, targetSha256);
        // Validates even a resumed checkpoint, so a pending checkpoint is used only if it still
        // matches this request, manifest, caller, registry and target hash.
        ServiceUpgradeFallback.ValidateBinding(checkpoint, request, manifest, caller, registry, targetSha256);
        var backup = ServicePath + ".rollback";
        if (File.Exists(ServicePath))
        {
            SecurityVerifier.RequireTrustedInstalledServiceImage(ServicePath, manifest.PublisherThumbprints);
        }
        // A backup is made only once: an existing ".rollback" file is kept and never overwritten
        // by a later attempt.
        if (!File.Exists(backup) && File.Exists(ServicePath))
        {
            // The image is released before copying and its trust is checked again, so the copy is
            // taken from a verified file.
            await image.ReleaseImageAsync();
            SecurityVerifier.RequireTrustedInstalledServiceImage(ServicePath, manifest.PublisherThumbprints);
            File.Copy(ServicePath, backup);
            SecureServiceFile(backup);
        }
        // Whether it was just made or left from an earlier attempt, the backup must carry a
        // trusted publisher signature before any deletion starts.
        if (File.Exists(backup))
        {
            SecurityVerifier.RequireTrustedInstalledServiceImage(backup, manifest.PublisherThumbprints);
        }
        // These flags are set only when their steps run in this call and are passed to lifecycle
        // retirement at the end.
        var removed = false;
        var targetVerified = false;
        await ServiceUpgradeFallback.ExecuteAsync(
            checkpoint,
            UpgradeFallbackStore(),
            async () =>
            {
                diagnostics.Begin("delete_service");
                await image.ReleaseImageAsync();
                await EnsureServiceDeletedForFinalRemovalAsync(new FinalSharedRemovalState());
            },
            () =>
            {
                // The delete callback counts as done only when the probe reports the service
                // Absent; a delete-pending service still fails here as retryable.
                if (WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed") != WindowsServiceRuntimeState.Absent)
                {
                    throw new ProvisioningException("service_remove_failed", true);
                }
                return Task.CompletedTask;
            },
            async () =>
            {
                diagnostics.Begin("delete_payload");
                await image.ReleaseImageAsync();
                DeleteOrdinaryFileIfPresent(ServicePath, "service_remove_failed");
            },
            () =>
            {
                if (File.Exists(ServicePath))
                {
                    throw new ProvisioningException("service_remove_failed", true);
                }
                // Records that the old payload was confirmed gone, for the retirement decision
                // below.
                removed = true;
                return Task.CompletedTask;
            },
            async () =>
            {
            diagnostics.Begin("replace_service");
            await image.ReleaseImageAsync();
            // The source is verified and hashed again just before the copy, so a binary changed
            // since the checkpoint was created is rejected as reference_unverified and not
            // retried.
            SecurityVerifier.RequireTrusted(sourceServicePath, manifest.PublisherThumbprints);
            if (!string.Equals(HashServiceSource(sourceServicePath), checkpoint.TargetSha256, StringComparison.Ordinal))
            {
                throw new ProvisioningException("reference_unverified", false);
            }
            // The payload is copied and secured before the service registration and URL
            // reservations are rewritten and the service restarted.
            AtomicCopy(sourceServicePath, ServicePath);
            SecureServiceFile(ServicePath);
            diagnostics.Begin("configure_service");
            ConfigureServiceRegistration();
            EnsureUrlReservations();
            diagnostics.Begin("start_service");
            await RestartServiceAsync(CancellationToken.None);
        },
            async () =>
            {
                diagnostics.Begin("verify_health");
                await VerifyHealthAsync();
                // Health needs three things: the service is Running, its installed version equals
                // the manifest version (comparison 0), and the installed file hash equals the
                // checkpoint target.
                if (WindowsServiceStateProbe.Read(ServiceName, "health_check_failed") != WindowsServiceRuntimeState.Running
                    || ServiceLifecycleEngine.CompareVersions(ReadInstalledServiceVersion(), manifest.Version) != 0
                    || !string.Equals(HashServiceSource(ServicePath), checkpoint.TargetSha256, StringComparison.Ordinal))
                {
                    throw new ProvisioningException("health_check_failed", true);
                }
                targetVerified = true;
            },
            () =>
            {
                // Reloads the registry so retirement happens only if no other caller changed it;
                // both the generation and the content hash must match the snapshot taken before
                // the upgrade.
                var current = ReferenceStore().Load(UtcNowMs());
                var unchanged = current.Generation == registry.Generation
                    && ServiceUpgradeFallback.ComputeRegistrySha256(current) == ServiceUpgradeFallback.ComputeRegistrySha256(registry);
                if (!unchanged) throw new ProvisioningException("reference_registry_stale", false);
                diagnostics.Begin("journal_clear");
                // Retirement gets fixed true plus the unchanged, targetVerified and removed flags
                // gathered during this call.
                new ServiceLifecycleRetirement(
                    Root,
                    LifecycleJournalStore(),
                    path => SecureFile(path),
                    path => WindowsServiceStorageAcl.VerifyFile(path),
                    WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile)
                    .RetireAfterReplacement(new(true, unchanged, targetVerified, removed));
                return Task.CompletedTask;
            },
            CancellationToken.None);
    }
    /// <summary>
    /// Removes only the URL reservations this service owns, through netsh; failures become
    /// service_remove_failed with the retryable flag chosen by the helper.
    /// </summary>
    private static void RemoveOwnedUrlReservations() => WindowsUrlAclReservation.RemoveOwned(UrlReservations, WindowsUrlAclReservation.RunNetsh, retryable => new ProvisioningException("service_remove_failed", retryable));

    internal static async Task<ServiceReferenceMutation> RemoveAsync(ProvisioningRequest request, CallerIdentity caller, IReadOnlyCollection<string> approvedThumbprints)
    {
        RequireAdministrator();
        // A caller with no expected registry generation is rejected as stale and retryable before
        // any state is touched.
        if (!request.ExpectedRegistryGeneration.HasValue) throw new ProvisioningException("reference_registry_stale", true);
        ReconcileRetainedStorage(request, caller, RetainedStorageReconciliationScope.MachineMutation);
        // An interrupted earlier final removal is reconciled before the registry and receipt are
        // read, so the reads below see its result.
        await ReconcileInterruptedFinalRemovalAsync(approvedThumbprints);
        var referenceStore = ReferenceStore();
        var current = referenceStore.Load(UtcNowMs());
        var completionReceipt = FinalRemovalCheckpointStore().LoadCompletionReceipt();
        // The credential file name is the credential GUID in hyphenated "D" form plus ".json".
        var credentialPath = Path.Combine(CredentialDirectory, request.CredentialId.ToString("D") + ".json");
        var hosts = await File.ReadAllBytesAsync(HostsPath);
        // Hosts files larger than 1 MiB (1,048,576 bytes) are refused as non-retryable, before
        // anything is hashed or checkpointed.
        if (hosts.Length > 1024 * 1024) throw new ProvisioningException("hosts_update_failed", false);
        // Recognition of an already completed removal uses the stored receipt, the request
        // identity and generation, and observed state: service Absent, empty service directory, no
        // credential artifacts, no hosts backup or final-removal checkpoint file, and no owned
        // hosts marker.
        var recovered = ServiceFinalRemovalCheckpointPolicy.RecognizeCompletedRemoval(
            completionReceipt, current, request.InstallationId.ToString("D"), request.CredentialId.ToString("D"),
            caller.UserSid, request.Channel, request.ExpectedRegistryGeneration.Value,
            WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed") == WindowsServiceRuntimeState.Absent,
            EnumerateBoundedEntries(ServiceDirectory, 8).Length == 0,
            EnumerateBoundedEntries(CredentialDirectory, MaximumCredentialArtifacts).Length == 0 && !File.Exists(Path.Combine(Root, "final-removal-hosts-v1.rollback")) && !File.Exists(Path.Combine(Root, "final-removal-v1.json")),
            !ContainsOwnedHostsMarker(hosts));
        // A repeated request after a finished removal returns the recovered mutation and only
        // removes URL reservations again.
        if (recovered is not null)
        {
            RemoveOwnedUrlReservations();
            return recovered;
        }
        // The registry mutation is computed before the credential check; the last argument to
        // Remove tells the policy whether the caller is the installation being removed.
        var mutation = ServiceClientReferenceRegistryPolicy.Remove(current, request.InstallationId, request.ExpectedRegistryGeneration.Value, caller.InstallationId == request.InstallationId.ToString("D"), UtcNowMs());
        // The reference must match both installation and credential IDs, compared
        // case-insensitively; otherwise the request fails as reference_unverified before the
        // service is quiesced.
        var targetsCredential = current.References.Any(reference =>
            string.Equals(reference.InstallationId, request.InstallationId.ToString("D"), StringComparison.OrdinalIgnoreCase)
            && string.Equals(reference.CredentialId, request.CredentialId.ToString("D"), StringComparison.OrdinalIgnoreCase));
        if (!targetsCredential) throw new ProvisioningException("reference_unverified", false);
        return await WithServiceImageQuiescenceAsync(
            current,
            approvedThumbprints,
            "remove",
            (image, diagnostics) => RemoveFinalSharedReferenceAsync(current, mutation, credentialPath, caller, referenceStore, approvedThumbprints, image, diagnostics));
    }
    private static async Task<ServiceReferenceMutation> RemoveFinalSharedReferenceAsync(
        ServiceClientReferenceRegistry current,
        ServiceReferenceMutation mutation,
        string credentialPath,
        CallerIdentity caller,
        IServiceClientReferenceStore referenceStore,
        IReadOnlyCollection<string> approvedThumbprints,
        ServiceImageQuiescence image,
        ServiceLifecycleDiagnosticContext diagnostics)
    {
        // Read every irreversible input before Windows can enter DELETE_PENDING.
        var hosts = await File.ReadAllBytesAsync(HostsPath);
        // Same 1 MiB cap as in RemoveAsync, applied to this fresh read, which is the one hashed
        // and checkpointed.
        if (hosts.Length > 1024 * 1024)
            throw new ProvisioningException("hosts_update_failed", false);
        // Returns the credential bytes in memory, restoring the live file from a backup first if
        // needed; these bytes are what the checkpoint can restore.
        var credential = ReadFinalRemovalCredentialSnapshot(credentialPath, caller);
        var checkpointStore = FinalRemovalCheckpointStore();
        // Single needs exactly one registry reference whose CredentialId equals the credential
        // file name without ".json".
        var reference = current.References.Single(reference => string.Equals(reference.CredentialId, Path.GetFileNameWithoutExtension(credentialPath), StringComparison.OrdinalIgnoreCase));
        // Version 1 checkpoint in phase "prepared", with a new random ID, the reference identity,
        // lowercase hex SHA-256 of credential and hosts bytes, the registry generation, and the
        // credential owner of every current reference.
        var checkpoint = new ServiceFinalRemovalCheckpoint(
            1,
            Guid.NewGuid(),
            "prepared",
            reference.InstallationId,
            reference.CredentialId,
            reference.UserSid,
            reference.Channel,
            Convert.ToHexString(SHA256.HashData(credential)).ToLowerInvariant(),
            Convert.ToHexString(SHA256.HashData(hosts)).ToLowerInvariant(),
            current.Generation,
            UtcNowMs(),
            current.References.Select(ServiceRemovalCredentialOwner.FromReference).ToArray());
        var state = new FinalSharedRemovalState();
        try
        {
            diagnostics.Begin("prepare_removal");
            // The checkpoint and both byte snapshots are persisted before any destructive step, so
            // rollback and recovery have something to restore from.
            checkpointStore.Prepare(checkpoint, credential, hosts);
            EnsureUrlReservations();
            // A missing service binary at this point fails as retryable before the service is
            // stopped or deleted.
            if (!File.Exists(ServicePath)) throw new ProvisioningException("service_remove_failed", true);
            diagnostics.Begin("delete_service");
            await image.ReleaseImageAsync();
            await EnsureServiceStoppedForFinalRemovalAsync();
            await EnsureServiceDeletedForFinalRemovalAsync(state);
            // Saving "service_absent" only after deletion converges records that rollback of the
            // service is no longer possible.
            checkpoint = checkpoint with { Phase = "service_absent", UpdatedAtMs = UtcNowMs() };
            checkpointStore.Save(checkpoint);
            // Hosts, credential files, registry and clients-v1.json are removed in this order; a
            // failure anywhere here still leaves the stage before LogicalStateRemoved.
            WriteHostsRemovalDurably(hosts);
            DeleteFinalCredentialArtifacts(credentialPath);
            referenceStore.Save(mutation.Registry);
            DeleteOrdinaryFileIfPresent(Path.Combine(Root, "clients-v1.json"), "service_remove_failed");
            // After this mark, any failure is finished forward by the catch blocks instead of
            // rolled back.
            state.MarkLogicalStateRemoved();
            checkpoint = checkpoint with { Phase = "logical_state_removed", UpdatedAtMs = UtcNowMs() };
            checkpointStore.Save(checkpoint);
            // The completion receipt is saved before payload deletion so RemoveAsync can recognize
            // the removal even if the rest is interrupted.
            var committedReceipt = ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(checkpoint, UtcNowMs());
            checkpointStore.SaveCompletionReceipt(committedReceipt);
            diagnostics.Begin("delete_payload");
            // Deletes every credential artifact in the directory, not only this caller's, since
            // the last reference is gone.
            DeleteAllServiceCredentials();
            await image.ReleaseImageAsync();
            DeleteOrdinaryFileIfPresent(ServicePath + ".rollback", "service_remove_failed");
            DeleteOrdinaryFileIfPresent(ServicePath, "service_remove_failed");
            RemoveOwnedUrlReservations();
            RetireLifecycleAfterCommittedRemoval();
            UpgradeFallbackStore().Clear();
            image.CompleteRemoval();
            // The checkpoint is cleared last, after the payload, reservations, lifecycle journal
            // and upgrade fallback state are gone.
            checkpointStore.Clear(checkpoint);
            return mutation;
        }
        catch (ProvisioningException exception)
        {
            diagnostics.Capture(exception);
            diagnostics.SetPhase("removal_recovery", 0);
            // Once logical state is removed, the catch completes the removal from a fresh receipt
            // and reports success with the mutation.
            if (state.Stage == FinalSharedRemovalStage.LogicalStateRemoved)
            {
                await CompleteCommittedFinalRemovalAsync(ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(checkpoint, UtcNowMs()), checkpointStore, approvedThumbprints, image);
                return mutation;
            }
            try
            {
                // Restores hosts, credential, registry snapshot and a running service, then clears
                // the checkpoint; the helper skips all of it when Windows already accepted
                // deletion.
                await RollBackFinalRemovalWhenSafeAsync(state, async () =>
                {
                    diagnostics.Begin("restore_hosts");
                    checkpointStore.RestoreHosts(HostsPath, checkpoint);
                    diagnostics.Begin("restore_credential");
                    checkpointStore.RestoreCredential(credentialPath, checkpoint);
                    diagnostics.Begin("restore_registry");
                    referenceStore.Save(current);
                    diagnostics.Begin("restore_service_running");
                    await RestoreSharedServiceAfterRemovalPreparationAsync();
                    diagnostics.Begin("journal_clear");
                    checkpointStore.Clear(checkpoint);
                });
            }
            catch (Exception rollbackException) when (rollbackException is not OutOfMemoryException)
            {
                diagnostics.Capture(rollbackException);
                throw;
            }
            // A ProvisioningException from the forward path is rethrown unchanged after a rollback
            // that succeeded or was skipped.
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            diagnostics.Capture(exception);
            diagnostics.SetPhase("removal_recovery", 0);
            if (state.Stage == FinalSharedRemovalStage.LogicalStateRemoved)
            {
                await CompleteCommittedFinalRemovalAsync(ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(checkpoint, UtcNowMs()), checkpointStore, approvedThumbprints, image);
                return mutation;
            }
            // Rollback is only valid before Windows accepts deletion.
            try
            {
                await RollBackFinalRemovalWhenSafeAsync(state, async () =>
                {
                    diagnostics.Begin("restore_hosts");
                    checkpointStore.RestoreHosts(HostsPath, checkpoint);
                    diagnostics.Begin("restore_credential");
                    checkpointStore.RestoreCredential(credentialPath, checkpoint);
                    diagnostics.Begin("restore_registry");
                    referenceStore.Save(current);
                    diagnostics.Begin("restore_service_running");
                    await RestoreSharedServiceAfterRemovalPreparationAsync();
                    diagnostics.Begin("journal_clear");
                    checkpointStore.Clear(checkpoint);
                });
            }
            catch (Exception rollbackException) when (rollbackException is not OutOfMemoryException)
            {
                diagnostics.Capture(rollbackException);
                throw;
            }
            // Any other failure is reported as retryable service_remove_failed after the same
            // rollback.
            throw new ProvisioningException("service_remove_failed", true);
        }
        finally
        {
            // Both buffers are zeroed whatever the outcome; the hosts buffer is one from this
            // method's own read.
            CryptographicOperations.ZeroMemory(credential);
            CryptographicOperations.ZeroMemory(hosts);
        }
    }
    private static void WriteHostsRemovalDurably(byte[] current)
    {
        // The returned array is always a new array, so zeroing it in finally never wipes the
        // caller's hosts snapshot.
        var updated = RemoveOwnedHostsBlockBytes(current);
        try
        {
            // The file is written only when bytes changed; with no owned block present the hosts
            // file is not touched.
            if (!current.AsSpan().SequenceEqual(updated))
            {
                FileServiceFinalRemovalCheckpointStore.WriteExistingFileDurably(HostsPath, updated);
            }
        }
        catch (ProvisioningException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Non-provisioning I/O failures become retryable hosts_update_failed;
            // ProvisioningException passes through unchanged.
            throw new ProvisioningException("hosts_update_failed", true);
        }
        finally { CryptographicOperations.ZeroMemory(updated); }
    }
    /// <summary>
    /// Removes exactly one owned block spanning from the start marker line through the end marker
    /// line and its line break; malformed layouts throw non-retryable hosts_update_failed.
    /// </summary>
    internal static byte[] RemoveOwnedHostsBlockBytes(byte[] value)
    {
        var startMarker = System.Text.Encoding.ASCII.GetBytes(MarkerStart);
        var endMarker = System.Text.Encoding.ASCII.GetBytes(MarkerEnd);
        var start = value.AsSpan().IndexOf(startMarker);
        if (start < 0)
        {
            // With no start marker, a stray end marker is malformed; otherwise an unchanged copy
            // is returned.
            if (value.AsSpan().IndexOf(endMarker) >= 0) throw new ProvisioningException("hosts_update_failed", false);
            return value.ToArray();
        }
        // Both searches begin after the first start marker; a second start anywhere later, even
        // after the end marker, is rejected.
        var nestedStart = value.AsSpan(start + startMarker.Length).IndexOf(startMarker);
        var nestedEnd = value.AsSpan(start + startMarker.Length).IndexOf(endMarker);
        var startEnd = start + startMarker.Length;
        // The start marker must open a line (at offset 0 or after '\n') and be followed directly
        // by CR or LF.
        if (nestedStart >= 0
            || nestedEnd < 0
            || (start > 0 && value[start - 1] != '\n')
            || startEnd >= value.Length
            || value[startEnd] is not ((byte)'\r' or (byte)'\n'))
        {
            throw new ProvisioningException("hosts_update_failed", false);
        }
        // Example: a 3-byte start marker at 10 with the end marker found 20 bytes after its end
        // gives end = 10 + 3 + 20 = 33.
        var end = start + startMarker.Length + nestedEnd;
        // The end marker must also open a line, appear only once, and be followed by CR, LF or end
        // of file.
        if ((end > 0 && value[end - 1] != '\n')
            || value.AsSpan(end + endMarker.Length).IndexOf(endMarker) >= 0
            || (end + endMarker.Length < value.Length && value[end + endMarker.Length] is not ((byte)'\r' or (byte)'\n')))
        {
            throw new ProvisioningException("hosts_update_failed", false);
        }
        // Continuing the example with a 3-byte end marker, blockEnd = 36, becoming 38 for a
        // following "\r\n" or 37 for a lone '\n'.
        var blockEnd = end + endMarker.Length;
        if (blockEnd < value.Length && value[blockEnd] == '\r')
        {
            blockEnd++;
            if (blockEnd < value.Length && value[blockEnd] == '\n') blockEnd++;
        }
        else if (blockEnd < value.Length && value[blockEnd] == '\n')
        {
            blockEnd++;
        }
        // In the example a file of length L keeps L - (38 - 10) = L - 28 bytes: everything before
        // 10 plus everything from 38.
        var remaining = new byte[value.Length - (blockEnd - start)];
        value.AsSpan(0, start).CopyTo(remaining);
        value.AsSpan(blockEnd).CopyTo(remaining.AsSpan(start));
        return remaining;
    }
    /// <summary>
    /// Reports either marker alone, so a half-removed block still counts as present for recognizing
    /// a completed removal.
    /// </summary>
    private static bool ContainsOwnedHostsMarker(byte[] value)
    {
        var startMarker = System.Text.Encoding.ASCII.GetBytes(MarkerStart);
        var endMarker = System.Text.Encoding.ASCII.GetBytes(MarkerEnd);
        return value.AsSpan().IndexOf(startMarker) >= 0 || value.AsSpan().IndexOf(endMarker) >= 0;
    }
    private static async Task RollBackFinalRemovalWhenSafeAsync(FinalSharedRemovalState state, Func<Task> rollback)
    {
        // When the stage is exactly ServiceDeleteAccepted, nothing is restored, and the caller
        // then rethrows its original error.
        if (state.Stage == FinalSharedRemovalStage.ServiceDeleteAccepted) return;
        try { await rollback(); }
        catch (ProvisioningException exception) when (exception.Code is "final_removal_checkpoint_invalid" or "reference_registry_invalid") { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { throw new ProvisioningException("service_remove_failed", true, null, exception); }
    }
    private static byte[] ReadFinalRemovalCredentialSnapshot(string credentialPath, CallerIdentity caller)
    {
        // Backups are tried in this order; the first that exists replaces a missing live
        // credential and is secured for the caller's SID only.
        var backups = new[] { credentialPath + ".rollback", credentialPath + ".remove-rollback" };
        if (!File.Exists(credentialPath))
        {
            var backup = backups.FirstOrDefault(File.Exists) ?? throw new ProvisioningException("reference_unverified", false);
            EnsureCanonicalFileOrAbsent(backup);
            File.Move(backup, credentialPath, true);
            SecureFile(credentialPath, [caller.UserSid]);
        }
        EnsureCanonicalFileOrAbsent(credentialPath);
        byte[]? credential = null;
        try
        {
            credential = File.ReadAllBytes(credentialPath);
            // Accepted sizes are 1 to 32,768 bytes; an empty or larger file is non-retryable
            // reference_unverified.
            if (credential.Length > 32 * 1024 || credential.Length == 0) throw new ProvisioningException("reference_unverified", false);
            // Backups are deleted only after the live file has been read into memory, so one full
            // copy always exists.
            foreach (var backup in backups) DeleteOrdinaryFileIfPresent(backup, "service_remove_failed");
            return credential;
        }
        catch
        {
            // On any failure after the read, the partly used buffer is zeroed before rethrowing.
            if (credential is not null) CryptographicOperations.ZeroMemory(credential);
            throw;
        }
    }
    private static void DeleteAllServiceCredentials()
    {
        // Enumeration is capped at MaximumCredentialArtifacts entries.
        foreach (var artifact in EnumerateBoundedFiles(CredentialDirectory, MaximumCredentialArtifacts))
        {
            // The parsed result is not used; if parsing throws for a name, deletion stops before
            // that file.
            ParseCredentialArtifactName(Path.GetFileName(artifact));
            DeleteOrdinaryFileIfPresent(artifact, "service_remove_failed");
        }
    }
    private static void DeleteFinalCredentialArtifacts(string credentialPath)
    {
        foreach (var artifact in new[] { credentialPath, credentialPath + ".rollback", credentialPath + ".remove-rollback" })
        {
            DeleteOrdinaryFileIfPresent(artifact, "service_remove_failed");
        }
    }
    private static void DeleteOrdinaryFileIfPresent(string path, string failureCode)
    {
        try
        {
            // The path is checked before deleting, then existence is checked again so a delete
            // that left the file behind still fails.
            EnsureCanonicalFileOrAbsent(path);
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path)) throw new IOException("The owned file still exists after deletion.");
        }
        catch (ProvisioningException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Non-provisioning failures map to the caller's code as retryable;
            // ProvisioningException keeps its own code.
            throw new ProvisioningException(failureCode, true);
        }
    }
    private static async Task EnsureServiceStoppedForFinalRemovalAsync()
    {
        var state = WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed");
        // Absent and delete-pending services need no stop.
        if (state is WindowsServiceRuntimeState.Absent or WindowsServiceRuntimeState.DeletePending) return;
        // Sends sc stop and polls the service state for up to 20 seconds.
        await ServiceStopConvergence.StopAndWaitAsync(
            () => RunSc(true, "stop", ServiceName),
            () => WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed"),
            TimeSpan.FromSeconds(20),
            "service_remove_failed",
            CancellationToken.None);
    }
    private static async Task EnsureServiceDeletedForFinalRemovalAsync(FinalSharedRemovalState state)
    {
        var before = WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed");
        // An already absent service counts as both delete-accepted and absent, so rollback is
        // skipped from here on.
        if (before == WindowsServiceRuntimeState.Absent)
        {
            state.MarkServiceDeleteAccepted();
            state.MarkServiceAbsent();
            return;
        }
        // A delete-pending service is not stopped again; sc delete is issued and the state is
        // polled for up to 20 seconds.
        if (before is not WindowsServiceRuntimeState.DeletePending) await EnsureServiceStoppedForFinalRemovalAsync();
        await ServiceDeleteConvergence.DeleteAndWaitAsync(
            () => RunSc(true, "delete", ServiceName),
            () => WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed"),
            TimeSpan.FromSeconds(20),
            "service_remove_failed",
            CancellationToken.None,
            deletionAccepted: state.MarkServiceDeleteAccepted);
        state.MarkServiceAbsent();
    }
    private static async Task RestoreSharedServiceAfterRemovalPreparationAsync()
    {
        // URL reservations are recreated before the registration is restored and the service
        // started, with up to 30 seconds to reach running.
        EnsureUrlReservations();
        await ServiceRunningRecovery.RestoreAsync(
            () => WindowsServiceStateProbe.Read(ServiceName, "rollback_failed"),
            ConfigureServiceRegistration,
            () => RunSc(true, "start", ServiceName),
            TimeSpan.FromSeconds(30),
            "rollback_failed",
            CancellationToken.None);
    }
    /// <summary>
    /// Quiescence checkpoints are kept in service-image-quiescence-v1.json under Root.
    /// </summary>
    private static FileServiceImageCheckpointStore ImageCheckpointStore()
        => new(Path.Combine(Root, "service-image-quiescence-v1.json"), path => SecureFile(path));
    private static IServiceLifecycleDiagnosticStore LifecycleDiagnosticStore()
        => FileServiceLifecycleDiagnosticStore.Production(Root, path => SecureFile(path));
    private static void RetireLifecycleAfterCommittedRemoval()
    {
        // The registry and receipt are reloaded so retirement sees the state already committed by
        // the removal.
        var registry = ReferenceStore().Load(UtcNowMs());
        var completionReceipt = FinalRemovalCheckpointStore().LoadCompletionReceipt();
        // Compatibility is false when no completion receipt exists.
        var recoveryRegistryCompatible = completionReceipt is not null && ServiceFinalRemovalCheckpointPolicy.IsRecoveryRegistryCompatible(completionReceipt, registry);
        // Retirement receives four conditions: receipt-compatible registry, no references left,
        // service Absent, and neither the service binary nor its backup present.
        new ServiceLifecycleRetirement(
            Root,
            LifecycleJournalStore(),
            path => SecureFile(path),
            path => WindowsServiceStorageAcl.VerifyFile(path),
            WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile).Retire(new(
            recoveryRegistryCompatible,
            registry.References.Length == 0,
            WindowsServiceStateProbe.Read(ServiceName, "service_remove_failed") == WindowsServiceRuntimeState.Absent,
            !File.Exists(ServicePath) && !File.Exists(ServicePath + ".rollback")));
    }
    private static IServiceClientReferenceStore ReferenceStore()
        => FileServiceClientReferenceStore.Production(Root, path => SecureFile(path));
    private static IServiceLifecycleJournalStore LifecycleJournalStore()
        => FileServiceLifecycleJournalStore.Production(Root, path => SecureFile(path));
    /// <summary>
    /// Restored credentials are secured for the single user SID given, while other checkpoint files
    /// use default securing.
    /// </summary>
    private static FileServiceFinalRemovalCheckpointStore FinalRemovalCheckpointStore()
        => FileServiceFinalRemovalCheckpointStore.Production(Root, CredentialDirectory, path => SecureFile(path), (path, userSid) => SecureFile(path, [userSid]));
    /// <summary>
    /// Unix time in milliseconds, used for registry loads, checkpoint timestamps and receipts.
    /// </summary>
    private static long UtcNowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
