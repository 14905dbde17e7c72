/*
 * Prepares and checks the machine-wide storage that a Windows service keeps across installs, and
 * serializes administrative operations on that storage. AcquireMachineOperationLock builds a lock
 * file under the parent of Root and then holds an exclusive write handle on it.
 * PrepareRepairStorage calls ReconcileRetainedStorage. That method reads the client registry and
 * the final-removal records to derive a set of user SIDs, sets each directory's ACL against that
 * set, then passes the set to ReconcileRetainedFiles to secure, delete or validate individual
 * files. Most steps run inside RunRetainedStage with their own retained_* code, which
 * IsRetainedStorageFailureCode recognizes. The name predicates at the end decide which crash
 * leftovers may be deleted.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Pipes;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    internal const string ServiceName = "WelbeTecService";
    internal const string ServiceDisplayName = "WelbeTec Service";
    internal const string ServiceFileName = "WelbeTec.Service.exe";
    internal const string HealthPath = "/__welbetec_service/health/v1";
    internal const string OwnershipHeader = "X-WelbeTec-Service";
    internal const string OwnershipHeaderValue = "WelbeTecService/v1";
    /// <summary>
    /// Names of the lock directory and lock file below the product parent, which is the directory
    /// containing Root. AcquireMachineOperationLock rejects any other entry in that directory.
    /// </summary>
    private const string OperationLockDirectoryName = "Service-machine-operation-v1";
    private const string OperationLockFileName = "machine-operation-v1.lock";
    private const string MarkerStart = "# BEGIN WELBETEC SERVICE";
    private const string MarkerEnd = "# END WELBETEC SERVICE";
    /// <summary>
    /// Per-directory bounds passed to the bounded enumerators: 64 log files, 32 Root entries and 8
    /// service-directory entries.
    /// </summary>
    private const int MaximumRetainedLogFiles = 64;
    private const int MaximumRootEntries = 32;
    private const int MaximumServiceEntries = 8;
    private const int MaximumRuntimeEntries = 8;
    /// <summary>
    /// The credential-directory bound is 136 (64 + 64 + 8). It is used both when deleting
    /// credential temporaries and when validating every credential file.
    /// </summary>
    private const int MaximumCredentialArtifacts = 64 + 64 + 8;
    /// <summary>
    /// Failure codes, one per storage stage, passed to RunRetainedStage.
    /// IsRetainedStorageFailureCode matches exactly these ten strings.
    /// </summary>
    private const string RetainedProductParentInvalid = "retained_product_parent_invalid";
    private const string RetainedServiceRootInvalid = "retained_service_root_invalid";
    private const string RetainedClientRegistryInvalid = "retained_client_registry_invalid";
    private const string RetainedFinalRemovalCheckpointInvalid = "retained_final_removal_checkpoint_invalid";
    private const string RetainedRepairJournalInvalid = "retained_repair_journal_invalid";
    private const string RetainedServiceStorageInvalid = "retained_service_storage_invalid";
    private const string RetainedCredentialStorageInvalid = "retained_credential_storage_invalid";
    private const string RetainedRuntimeStorageInvalid = "retained_runtime_storage_invalid";
    private const string RetainedLogStorageInvalid = "retained_log_storage_invalid";
    private const string RetainedTemporaryInvalid = "retained_temporary_invalid";
    /// <summary>
    /// Well-known SID of the built-in Users group. The service directory is secured with it in
    /// place of the registered user set.
    /// </summary>
    private const string BuiltinUsersSid = "S-1-5-32-545";

    /// <summary>
    /// True only when three things exist: the service executable, this credential's file (the GUID
    /// in lowercase hyphenated form plus .json), and the service registration. Because &amp;&amp;
    /// short-circuits, ServiceExists is queried only after both files are found.
    /// </summary>
    internal static bool IsInstalled(Guid credentialId) =>
        (
            File.Exists(ServicePath)
            && File.Exists(Path.Combine(CredentialDirectory, credentialId.ToString("D") + ".json"))
            && ServiceExists()
        );

    /// <summary>
    /// Ensures a trusted product parent and lock file exist, then blocks until it holds the
    /// machine-wide operation lock; the caller disposes the returned handle to release it. The
    /// three stages run in this order because each one validates the directory that the next one
    /// writes into.
    /// </summary>
    internal static IDisposable AcquireMachineOperationLock()
    {
        RequireAdministrator();
        // The product parent is Root's containing directory. A Root with no parent makes
        // GetDirectoryName return null, which fails with the product-parent code.
        var productRoot = Path.GetDirectoryName(Root)
            ?? throw new ProvisioningException(RetainedProductParentInvalid, false);
        // The mutable data root is fail-closed retained storage.  Its
        // immutable signed product parent is created only as an absent leaf.
        RunRetainedStage(
            RetainedProductParentInvalid,
            () =>
            {
                // Machine host repair may run before WelbeTecService exists.
                // Create only an absent canonical directory that immediately
                // receives an immutable trusted-client ACL.  An existing,
                // symlinked, or malformed parent remains fail-closed below.
                if (!Directory.Exists(productRoot))
                {
                    // A ProvisioningException from creation is swallowed only when the directory
                    // exists afterward; any other failure propagates out of the stage.
                    try
                    {
                        WindowsServiceStorageAcl.CreateTrustedProductParentDirectory(productRoot);
                    }
                    catch (ProvisioningException) when (Directory.Exists(productRoot))
                    {
                        // Another administrative operation won the absent-leaf
                        // race.  Treat it as an existing parent and verify it
                        // below before issuing the lock under it.
                    }
                }
                // Runs whether the directory was just created, was created by a racing operation,
                // or already existed, so all three paths are validated the same way.
                EnsureCanonicalDirectory(productRoot);
                WindowsServiceStorageAcl.VerifyTrustedParentDirectory(productRoot);
            }
        );
        // The lock directory sits directly under the product parent, beside Root, so Root's
        // contents never include the lock.
        var lockDirectory = Path.Combine(productRoot, OperationLockDirectoryName);
        RunRetainedStage(
            RetainedProductParentInvalid,
            () =>
            {
                // The ACL is applied before the canonical check and the inventory. An enumeration
                // bound of 1 admits at most the single lock file.
                SecureDirectory(lockDirectory);
                EnsureCanonicalDirectory(lockDirectory);
                foreach (var path in EnumerateBoundedEntries(lockDirectory, 1))
                {
                    // The name comparison ignores case, like Windows file names do; any other
                    // entry aborts with the product-parent code.
                    if (!Path.GetFileName(path).Equals(
                        OperationLockFileName,
                        StringComparison.OrdinalIgnoreCase
                    ))
                    {
                        throw new ProvisioningException(RetainedProductParentInvalid, false);
                    }
                    // A lock file that is already present must still pass the canonical-file check
                    // before anything opens it.
                    EnsureCanonicalFileOrAbsent(path);
                }
            }
        );
        var lockPath = Path.Combine(lockDirectory, OperationLockFileName);
        // This issue-once primitive cannot be truncated or replaced by another
        // local process.  The first Administrator creates it under the system
        // DACL; all later administrative operations serialize by contending on
        // the same exclusive handle.
        RunRetainedStage(
            RetainedProductParentInvalid,
            () =>
            {
                try
                {
                    // CreateNew lets only one of several concurrent callers create the file.
                    // WriteThrough and the explicit flush to disk commit the empty file, and the
                    // handle closes at the end of the try block, before locking starts.
                    using var issue = new FileStream(
                        lockPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read,
                        1,
                        FileOptions.WriteThrough
                    );
                    issue.Flush(flushToDisk: true);
                }
                catch (IOException) when (File.Exists(lockPath))
                {
                    // A concurrent Administrator issued this stable leaf.
                    // Revalidate and ACL-secure it below before locking.
                }
                // Runs for both the creator and the loser of the creation race; an IOException
                // with no file afterward propagates. allowWriters is needed because the lock is
                // taken by opening the file for write.
                EnsureCanonicalFileOrAbsent(lockPath);
                SecureFile(lockPath, allowWriters: true);
            }
        );
        // Waits up to MachineOperationLockTimeout, retrying every 100 ms.
        return AcquireExclusiveOperationFile(
            lockPath,
            MachineOperationLockTimeout,
            TimeSpan.FromMilliseconds(100)
        );
    }

    /// <summary>
    /// Polls until it can open an existing file for write while other writers are denied, and
    /// returns that FileStream as the lock; disposing it releases the lock. FileMode.Open never
    /// creates the file, so the path must already exist. Only IOException is retried; access-denied
    /// and other exceptions propagate at once. Once the elapsed time reaches the timeout, the next
    /// sharing failure becomes service_install_failed at stage operation_lock. Example: a 2 s
    /// timeout with a 100 ms delay allows about 20 further attempts.
    /// </summary>
    internal static IDisposable AcquireExclusiveOperationFile(
        string path,
        TimeSpan timeout,
        TimeSpan retryDelay
    )
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // Denying shared writes yields a single atomic winner.  No lock
                // record is removed after release, eliminating the unlink race class.
                return new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Write,
                    FileShare.Read,
                    1,
                    FileOptions.WriteThrough
                );
            }
            catch (IOException) when (clock.Elapsed < timeout)
            {
                // The sleep is unconditional, so it can carry the last attempt past the deadline
                // before the final failure is raised.
                Thread.Sleep(retryDelay);
            }
            catch (IOException)
            {
                throw new ProvisioningException(
                    "service_install_failed",
                    true,
                    failureStage: "operation_lock"
                );
            }
        }
    }

    /// <summary>
    /// Reconciles all retained storage in the repair-approval preflight scope. It then returns a
    /// journal store whose file-securing callback grants the reconciled user SIDs, but only after
    /// proving that the existing journal loads.
    /// </summary>
    internal static FileServiceRepairJournalStore PrepareRepairStorage(
        ProvisioningRequest request,
        CallerIdentity caller
    )
    {
        RequireAdministrator();
        // In this scope the plan reconciles no service files. It secures the service directory
        // only when that directory is absent.
        var registeredUserSids = ReconcileRetainedStorage(
            request,
            caller,
            RetainedStorageReconciliationScope.RepairApprovalPreflight
        );
        // Every file the store later writes is secured with the same sorted SID set computed here.
        var journals = FileServiceRepairJournalStore.Production(path =>
            SecureFile(path, registeredUserSids)
        );
        // Loading once here makes an unreadable journal fail under the repair-journal code before
        // the store is handed out.
        ValidateRetainedRepairJournal(journals);
        return journals;
    }

    /// <summary>
    /// Runs store.Load as a retained stage under the repair-journal code; the loaded value is not
    /// used here.
    /// </summary>
    internal static void ValidateRetainedRepairJournal(IServiceRepairJournalStore store)
    {
        RunRetainedStage(RetainedRepairJournalInvalid, store.Load);
    }

    /// <summary>
    /// Ordinal, case-sensitive match against the ten retained_* codes. Codes such as
    /// journal_invalid or final_removal_checkpoint_invalid, thrown inside stages, are not in the
    /// set.
    /// </summary>
    internal static bool IsRetainedStorageFailureCode(string code) =>
        code is
            RetainedProductParentInvalid
                or RetainedRepairJournalInvalid
                or RetainedServiceRootInvalid
                or RetainedClientRegistryInvalid
                or RetainedServiceStorageInvalid
                or RetainedRuntimeStorageInvalid
                or RetainedFinalRemovalCheckpointInvalid
                or RetainedCredentialStorageInvalid
                or RetainedLogStorageInvalid
                or RetainedTemporaryInvalid;

    /// <summary>
    /// Maps a scope to four reconciliation switches. MachineMutation secures the service directory,
    /// reconciles service files and preserves temporaries. OwnedReplacement secures, reconciles and
    /// deletes service temporaries. Any other scope, such as RepairApprovalPreflight, reconciles no
    /// service files and secures the service directory only when serviceDirectoryExists is false.
    /// Preserving and removing service temporaries are never both true.
    /// </summary>
    internal static RetainedStorageReconciliationPlan PlanRetainedStorageReconciliation(
        RetainedStorageReconciliationScope scope,
        bool serviceDirectoryExists
    )
    {
        var owned = scope == RetainedStorageReconciliationScope.MachineMutation;
        var replacement = scope
            == RetainedStorageReconciliationScope.OwnedReplacement;
        return new RetainedStorageReconciliationPlan(
            SecureServiceDirectory: owned || replacement || !serviceDirectoryExists,
            ReconcileServiceFiles: owned || replacement,
            PreserveAtomicTemporaries: owned,
            RemoveServiceTemporaries: replacement
        );
    }

    // First reconcile the registered user set, then secure each retained
    // directory and file against it.
    private static string[] ReconcileRetainedStorage(
        ProvisioningRequest request,
        CallerIdentity caller,
        RetainedStorageReconciliationScope scope
    )
    {
        var productRoot = Path.GetDirectoryName(Root)
            ?? throw new ProvisioningException(RetainedProductParentInvalid, false);
        RunRetainedStage(
            RetainedProductParentInvalid,
            () =>
            {
                // Create only an absent parent.
                // Tampering with an existing parent remains fail-closed.
                if (!Directory.Exists(productRoot))
                {
                    WindowsServiceStorageAcl.CreateTrustedProductParentDirectory(productRoot);
                }
                EnsureCanonicalDirectory(productRoot);
                WindowsServiceStorageAcl.VerifyTrustedParentDirectory(productRoot);
            }
        );
        RunRetainedStage(
            RetainedServiceRootInvalid,
            () =>
            {
                // This first pass uses SecureDirectory's default grants. The user SIDs are unknown
                // until the registry under Root has been read; the second pass below reapplies the
                // ACL with them.
                SecureDirectory(Root);
                EnsureCanonicalDirectory(Root);
            }
        );

        var registryPath = Path.Combine(Root, "clients-v1.json");
        // The registry is secured without readers before it is parsed, then loaded against the
        // current UTC time in milliseconds.
        var retainedRegistry = RunRetainedStage(
            RetainedClientRegistryInvalid,
            () =>
            {
                EnsureCanonicalFileOrAbsent(registryPath);
                if (File.Exists(registryPath))
                    SecureFile(registryPath, allowReaders: false);
                // Tell the production loader never to self heal: this preflight
                // must fail closed instead of rewriting the registry.
                return FileServiceClientReferenceStore.Production(
                    Root,
                    _ => throw new ProvisioningException("journal_invalid", false)
                ).Load(UtcNowMs());
            }
        );
        // The checkpoint and the completion receipt follow the registry's pattern: canonical
        // check, a reader-less ACL if the file is present, then load. Either result may be null,
        // and the SID set below handles that.
        var retainedFinalRemovalCheckpoint = RunRetainedStage(
            RetainedFinalRemovalCheckpointInvalid,
            () =>
            {
                var checkpointPath = Path.Combine(Root, "final-removal-v1.json");
                EnsureCanonicalFileOrAbsent(checkpointPath);
                if (File.Exists(checkpointPath))
                {
                    SecureFile(checkpointPath, allowReaders: false);
                }
                return FinalRemovalCheckpointStore().Load();
            }
        );
        var retainedFinalRemovalCompletionReceipt = RunRetainedStage(
            RetainedFinalRemovalCheckpointInvalid,
            () =>
            {
                var receiptPath = Path.Combine(
                    Root,
                    "final-removal-completion-v1.json"
                );
                EnsureCanonicalFileOrAbsent(receiptPath);
                if (File.Exists(receiptPath))
                {
                    SecureFile(receiptPath, allowReaders: false);
                }
                return FinalRemovalCheckpointStore().LoadCompletionReceipt();
            }
        );
        // The SID set is built from each registry reference's SID, the caller, the checkpoint
        // user, the checkpoint's credential owners, and the receipt's owners (only while the
        // registry is empty). Case-insensitive duplicates collapse to their first occurrence, then
        // the set is sorted ordinally. Example: registry [S-1-5-21-1-1001], caller s-1-5-21-1-1001
        // and no checkpoint yields just S-1-5-21-1-1001.
        var registeredUserSids = retainedRegistry
            .References.Select(reference => reference.UserSid)
            .Append(caller.UserSid)
            .Concat(
                retainedFinalRemovalCheckpoint is null
                    ? Array.Empty<string>()
                    : [retainedFinalRemovalCheckpoint.UserSid]
            )
            .Concat(retainedFinalRemovalCheckpoint?.CredentialOwners.Select(
                owner => owner.UserSid
            ) ?? Array.Empty<string>())
            .Concat(
                retainedRegistry.References.Length == 0
                    ? retainedFinalRemovalCompletionReceipt?.CredentialOwners.Select(
                        owner => owner.UserSid
                    ) ?? Array.Empty<string>()
                    : Array.Empty<string>()
            )
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        RunRetainedStage(
            RetainedServiceRootInvalid,
            () =>
            {
                // Second pass on Root, now granting the registered users.
                SecureDirectory(Root, registeredUserSids);
                EnsureCanonicalDirectory(Root);
            }
        );
        var serviceDirectoryExists = RunRetainedStage(
            RetainedServiceStorageInvalid,
            () => IsCanonicalDirectoryPresent(ServiceDirectory)
        );
        // Existence is sampled before planning, so in preflight scope an absent service directory
        // is still secured and checked.
        var reconciliationPlan =
            PlanRetainedStorageReconciliation(scope, serviceDirectoryExists);
        if (reconciliationPlan.SecureServiceDirectory)
        {
            RunRetainedStage(
                RetainedServiceStorageInvalid,
                () =>
                {
                    // The service directory grants BUILTIN\Users rather than individual registered
                    // users.
                    SecureDirectory(ServiceDirectory, [BuiltinUsersSid]);
                    EnsureCanonicalDirectory(ServiceDirectory);
                }
            );
        }
        RunRetainedStage(
            RetainedCredentialStorageInvalid,
            () =>
            {
                // The credential directory grants every registered user; each credential file is
                // later narrowed to its single owner.
                SecureDirectory(CredentialDirectory, registeredUserSids);
                EnsureCanonicalDirectory(CredentialDirectory);
            }
        );
        RunRetainedStage(
            RetainedRuntimeStorageInvalid,
            () =>
            {
                // The runtime directory gets an empty SID list, with readers allowed and writers
                // not.
                SecureDirectory(
                    RuntimeDirectory,
                    Array.Empty<string>(),
                    allowReaders: true,
                    allowWriters: false
                );
                EnsureCanonicalDirectory(RuntimeDirectory);
            }
        );
        RunRetainedStage(
            RetainedLogStorageInvalid,
            () =>
            {
                // Registered users may read and write the log directory, while the log files
                // themselves are later secured without writers.
                SecureDirectory(
                    LogDirectory,
                    registeredUserSids,
                    allowReaders: true,
                    allowWriters: true
                );
                EnsureCanonicalDirectory(LogDirectory);
            }
        );
        // Inventories are checked only after every directory ACL is in place and before any file
        // is touched.
        ValidateRetainedDirectoryInventories();
        ReconcileRetainedFiles(
            request,
            caller,
            retainedRegistry,
            retainedFinalRemovalCheckpoint,
            retainedFinalRemovalCompletionReceipt,
            registeredUserSids,
            reconciliationPlan
        );
        // Re-checks that the parent and Root are still canonical and trusted after all the file
        // work, before returning the SID set.
        RunRetainedStage(
            RetainedServiceRootInvalid,
            () =>
            {
                EnsureCanonicalDirectory(productRoot);
                WindowsServiceStorageAcl.VerifyTrustedParentDirectory(productRoot);
                EnsureCanonicalDirectory(Root);
            }
        );
        return registeredUserSids;
    }

    /// <summary>
    /// Secures, deletes or validates each file under the retained directories, using the loaded
    /// records and the plan. The stages run in a fixed order: shared Root files, temporaries,
    /// service files, control files, repair journal, credentials, logs. The credential stage builds
    /// a map from credential id to (user, installation, channel) and fails on any conflict or
    /// unknown file.
    /// </summary>
    private static void ReconcileRetainedFiles(
        ProvisioningRequest request,
        CallerIdentity caller,
        ServiceClientReferenceRegistry retainedRegistry,
        ServiceFinalRemovalCheckpoint? retainedFinalRemovalCheckpoint,
        ServiceFinalRemovalCompletionReceipt? retainedFinalRemovalCompletionReceipt,
        IReadOnlyCollection<string> registeredUserSids,
        RetainedStorageReconciliationPlan reconciliationPlan
    )
    {
        // Eight shared Root files. Entries 0 and 1 feed the deterministic temporaries below, so
        // their order matters.
        var sharedFiles = new[]
        {
            Path.Combine(Root, "clients-v1.json"),
            Path.Combine(Root, "lifecycle-v1.json"),
            Path.Combine(Root, "lifecycle-diagnostics-v1.json"),
            Path.Combine(Root, "service-image-quiescence-v1.json"),
            Path.Combine(Root, "service-upgrade-fallback-v1.json"),
            Path.Combine(Root, "final-removal-v1.json"),
            Path.Combine(Root, "final-removal-completion-v1.json"),
            Path.Combine(Root, "final-removal-hosts-v1.rollback"),
        };
        var repairJournal = Path.Combine(Root, "repair-journal-v1.json");
        var serviceFiles = new[] { ServicePath, ServicePath + ".rollback" };
        var controlFiles = new[] { ControlStatePath, StudioStatePath };
        // Delete only guessable deterministic temporaries here; the randomized
        // temporary enumeration below handles the rest.
        var retiredDeterministicTemporaries = new[]
        {
            sharedFiles[0] + ".new",
            sharedFiles[1] + ".new",
        };

        RunRetainedStage(
            RetainedServiceRootInvalid,
            () =>
            {
                // Every shared path is canonical-checked before any ACL in this stage changes, so
                // one bad entry aborts the stage first.
                foreach (var path in sharedFiles)
                    EnsureCanonicalFileOrAbsent(path);
                // Archives recognized by ServiceLifecycleRetirement.IsArchiveName among up to 32
                // Root files get the same reader-less ACL as the shared files.
                foreach (var archive in EnumerateBoundedFiles(
                    Root,
                    MaximumRootEntries
                ).Where(path => ServiceLifecycleRetirement.IsArchiveName(
                    Path.GetFileName(path)
                )))
                {
                    EnsureCanonicalFileOrAbsent(archive);
                    SecureFile(archive, allowReaders: false);
                }
                foreach (var path in sharedFiles.Where(File.Exists))
                    SecureFile(path, allowReaders: false);
            }
        );
        RunRetainedStage(
            RetainedTemporaryInvalid,
            () =>
            {
                if (reconciliationPlan.PreserveAtomicTemporaries)
                {
                    // Machine repair owns every random sibling in the shared
                    // root.  Interruption between create and replace must not
                    // strand a credential or identity registry at
                    // root-inherited rights.
                    foreach (var path in EnumerateBoundedFiles(Root, MaximumRootEntries))
                    {
                        // This covers every Root file, shared files included, not only
                        // temporaries.
                        EnsureCanonicalFileOrAbsent(path);
                        SecureFile(path, allowReaders: false);
                    }
                }
                else
                {
                    // Only clients-v1.json.new and lifecycle-v1.json.new are deleted by exact name
                    // here.
                    foreach (var path in retiredDeterministicTemporaries.Where(File.Exists))
                    {
                        EnsureCanonicalFileOrAbsent(path);
                        WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile(path);
                    }
                    // Deletes randomized temporaries of the eight shared files and the repair
                    // journal, for example lifecycle-v1.json.<32 hex digits>.tmp. Files with other
                    // names in Root stay untouched.
                    RemoveRetiredAtomicTemporaries(
                        Root,
                        MaximumRootEntries,
                        name => IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "clients-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "lifecycle-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "lifecycle-diagnostics-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "service-image-quiescence-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "service-upgrade-fallback-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "final-removal-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "final-removal-completion-v1.json"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "final-removal-hosts-v1.rollback"
                        ) || IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                            name,
                            "repair-journal-v1.json"
                        )
                    );
                    if (reconciliationPlan.RemoveServiceTemporaries)
                    {
                        // Only under OwnedReplacement: ServicePath plus .new is deleted after a
                        // canonical check, then randomized temporaries of the service executable
                        // within the 8-entry bound.
                        var serviceRollback = ServicePath + ".new";
                        if (File.Exists(serviceRollback))
                        {
                            EnsureCanonicalFileOrAbsent(serviceRollback);
                            WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile(
                                serviceRollback
                            );
                        }
                        RemoveRetiredAtomicTemporaries(
                            ServiceDirectory,
                            MaximumServiceEntries,
                            name => IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
                                name,
                                ServiceFileName
                            )
                        );
                    }
                    // Credential temporaries are deleted in every scope that does not preserve
                    // them, so the credential stage below never sees them.
                    RemoveRetiredAtomicTemporaries(
                        CredentialDirectory,
                        MaximumCredentialArtifacts,
                        IsRetiredCredentialTemporary
                    );
                }
            }
        );
        if (reconciliationPlan.ReconcileServiceFiles)
        {
            RunRetainedStage(
                RetainedServiceStorageInvalid,
                () =>
                {
                    // The executable and its .rollback copy are all canonical-checked first; then
                    // each one present is secured with the service-file ACL.
                    foreach (var path in serviceFiles)
                        EnsureCanonicalFileOrAbsent(path);
                    foreach (var path in serviceFiles.Where(File.Exists))
                        SecureServiceFile(path);
                    if (reconciliationPlan.PreserveAtomicTemporaries)
                    {
                        // Under MachineMutation, every file in the service directory, temporaries
                        // included, is secured as a service file.
                        foreach (
                            var path in EnumerateBoundedFiles(
                                ServiceDirectory,
                                MaximumServiceEntries
                            )
                        )
                        {
                            SecureServiceFile(path);
                        }
                    }
                }
            );
        }
        RunRetainedStage(
            RetainedRuntimeStorageInvalid,
            () =>
            {
                // Secure real control files only instead of recursively
                // changing unrelated subtrees.
                foreach (var path in controlFiles)
                    EnsureCanonicalFileOrAbsent(path);
                // Control files are readable but not writable by the granted principals.
                foreach (var path in controlFiles.Where(File.Exists))
                    SecureFile(path, allowReaders: true, allowWriters: false);
            }
        );

        RunRetainedStage(
            RetainedRepairJournalInvalid,
            () =>
        {
            // The journal ACL grants the registered users, matching the callback
            // PrepareRepairStorage installs on its store.
            EnsureCanonicalFileOrAbsent(repairJournal);
            if (File.Exists(repairJournal))
                SecureFile(repairJournal, registeredUserSids);
        }
        );

        RunRetainedStage(
            RetainedCredentialStorageInvalid,
            () =>
            {
                // Keys are normalized to lowercase hyphenated GUIDs. Inside this stage, a
                // malformed id throws from ParseExact, and two references for one id throw from
                // ToDictionary.
                var registeredCredentials = retainedRegistry.References.ToDictionary(
                    reference => Guid.ParseExact(reference.CredentialId, "D").ToString("D"),
                    reference => (
                        reference.UserSid,
                        reference.InstallationId,
                        reference.Channel
                    ),
                    StringComparer.OrdinalIgnoreCase
                );
                if (retainedFinalRemovalCheckpoint is not null)
                {
                    // The checkpoint overwrites any registry entry for its credential, while the
                    // receipt only fills a missing one. Their ids are used as stored, and the
                    // case-insensitive comparer still matches them to the normalized keys.
                    registeredCredentials[retainedFinalRemovalCheckpoint.CredentialId] = (
                        retainedFinalRemovalCheckpoint.UserSid,
                        retainedFinalRemovalCheckpoint.InstallationId,
                        retainedFinalRemovalCheckpoint.Channel
                    );
                }
                if (retainedFinalRemovalCompletionReceipt is not null
                    && !registeredCredentials.ContainsKey(
                        retainedFinalRemovalCompletionReceipt.CredentialId
                    ))
                {
                    registeredCredentials[
                        retainedFinalRemovalCompletionReceipt.CredentialId
                    ] = (
                        retainedFinalRemovalCompletionReceipt.UserSid,
                        retainedFinalRemovalCompletionReceipt.InstallationId,
                        retainedFinalRemovalCompletionReceipt.Channel
                    );
                }
                // Owners from the checkpoint must match any entry already held for their
                // credential exactly, using ordinal case-sensitive comparison. The receipt's
                // owners are included too, but only while the registry is empty.
                foreach (var owner in (
                    retainedFinalRemovalCheckpoint?.CredentialOwners
                        ?? Array.Empty<ServiceRemovalCredentialOwner>()
                ).Concat(
                    retainedRegistry.References.Length == 0
                        ? retainedFinalRemovalCompletionReceipt?.CredentialOwners
                            ?? Array.Empty<ServiceRemovalCredentialOwner>()
                        : Array.Empty<ServiceRemovalCredentialOwner>()
                ))
                {
                    var tuple = (owner.UserSid, owner.InstallationId, owner.Channel);
                    if (registeredCredentials.TryGetValue(
                        owner.CredentialId,
                        out var existing
                    ))
                    {
                        // A conflicting owner for the same credential
                        // identifier fails closed.
                        if (
                            !string.Equals(
                                existing.UserSid,
                                tuple.UserSid,
                                StringComparison.Ordinal
                            )
                            || !string.Equals(
                                existing.InstallationId,
                                tuple.InstallationId,
                                StringComparison.Ordinal
                            )
                            || !string.Equals(
                                existing.Channel,
                                tuple.Channel,
                                StringComparison.Ordinal
                            )
                        )
                        {
                            throw new ProvisioningException(
                                "final_removal_checkpoint_invalid",
                                false
                            );
                        }
                    }
                    registeredCredentials[owner.CredentialId] = tuple;
                }
                // The requested credential is checked against the checkpoint, then the receipt,
                // then the merged map, each with its own failure code. SID and installation id
                // comparisons ignore case; channel is compared exactly. Example: a checkpoint for
                // this id with channel stable and a request with Stable fails with
                // final_removal_checkpoint_invalid.
                var requestedCredentialId = request.CredentialId.ToString("D");
                if (
                    retainedFinalRemovalCheckpoint is not null
                    && string.Equals(
                        retainedFinalRemovalCheckpoint.CredentialId,
                        requestedCredentialId,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && (
                        !string.Equals(
                            retainedFinalRemovalCheckpoint.UserSid,
                            caller.UserSid,
                            StringComparison.OrdinalIgnoreCase
                        )
                        || !string.Equals(
                            retainedFinalRemovalCheckpoint.InstallationId,
                            request.InstallationId.ToString("D"),
                            StringComparison.OrdinalIgnoreCase
                        )
                        || !string.Equals(
                            retainedFinalRemovalCheckpoint.Channel,
                            request.Channel,
                            StringComparison.Ordinal
                        )
                    )
                )
                {
                    throw new ProvisioningException(
                        "final_removal_checkpoint_invalid",
                        false
                    );
                }
                // The receipt needs its own check because it entered the map only when no entry
                // for its id existed.
                if (
                    retainedFinalRemovalCompletionReceipt is not null
                    && string.Equals(
                        retainedFinalRemovalCompletionReceipt.CredentialId,
                        requestedCredentialId,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && (
                        !string.Equals(
                            retainedFinalRemovalCompletionReceipt.UserSid,
                            caller.UserSid,
                            StringComparison.OrdinalIgnoreCase
                        )
                        || !string.Equals(
                            retainedFinalRemovalCompletionReceipt.InstallationId,
                            request.InstallationId.ToString("D"),
                            StringComparison.OrdinalIgnoreCase
                        )
                        || !string.Equals(
                            retainedFinalRemovalCompletionReceipt.Channel,
                            request.Channel,
                            StringComparison.Ordinal
                        )
                    )
                )
                {
                    throw new ProvisioningException(
                        "final_removal_completion_receipt_invalid",
                        false
                    );
                }
                // Any remaining mismatch, including one from a registry reference, fails as
                // journal_invalid. On success the caller's tuple is recorded, so the caller's own
                // credential file is accepted below.
                if (registeredCredentials.TryGetValue(
                    requestedCredentialId,
                    out var existingCredential
                ) && (
                    !string.Equals(
                        existingCredential.UserSid,
                        caller.UserSid,
                        StringComparison.OrdinalIgnoreCase
                    )
                    || !string.Equals(
                        existingCredential.InstallationId,
                        request.InstallationId.ToString("D"),
                        StringComparison.OrdinalIgnoreCase
                    )
                    || !string.Equals(
                        existingCredential.Channel,
                        request.Channel,
                        StringComparison.Ordinal
                    )
                ))
                {
                    throw new ProvisioningException("journal_invalid", false);
                }
                registeredCredentials[requestedCredentialId] = (
                    UserSid: caller.UserSid,
                    InstallationId: request.InstallationId.ToString("D"),
                    Channel: request.Channel
                );
                // Every credential file must belong to a known owner; an
                // unknown one fails closed.
                foreach (
                    var path in EnumerateBoundedFiles(
                        CredentialDirectory,
                        MaximumCredentialArtifacts
                    )
                )
                {
                    EnsureCanonicalFileOrAbsent(path);
                    // Only under MachineMutation do credential temporaries survive to this loop;
                    // in other scopes the temporary stage already deleted them.
                    if (
                        reconciliationPlan.PreserveAtomicTemporaries
                        && IsRetiredCredentialTemporary(Path.GetFileName(path))
                    )
                    {
                        // Preserve the staging sibling and secure it instead
                        // of aborting.
                        SecureFile(path, allowReaders: false);
                        continue;
                    }
                    // Every other file name must yield a credential id present in the map. The
                    // file is then restricted to its owner's SID, and its contents are checked
                    // against that owner's installation and channel.
                    var id = ParseCredentialArtifactName(Path.GetFileName(path));
                    if (!registeredCredentials.TryGetValue(id, out var owner))
                    {
                        throw new ProvisioningException("journal_invalid", false);
                    }
                    SecureFile(path, [owner.UserSid]);
                    ValidateRetainedCredential(
                        path,
                        id,
                        owner.UserSid,
                        owner.InstallationId,
                        owner.Channel
                    );
                }
            }
        );
        RunRetainedStage(
            RetainedLogStorageInvalid,
            () =>
            {
                // Accept only service-owned diagnostic files.
                var exactLogFiles = EnumerateBoundedFiles(
                    LogDirectory,
                    MaximumRetainedLogFiles
                )
                .Select(
                    path =>
                    {
                        var name = Path.GetFileName(path);
                        if (
                            !name.StartsWith("service-", StringComparison.Ordinal)
                            || !name.EndsWith(".jsonl", StringComparison.Ordinal)
                        )
                        {
                            throw new ProvisioningException("journal_invalid", false);
                        }
                        return path;
                    }
                )
                .OrderByDescending(path => Path.GetFileName(path), StringComparer.Ordinal)
                .ToArray();
                foreach (var path in exactLogFiles)
                {
                    EnsureCanonicalFileOrAbsent(path);
                    // Log files grant the registered users read access but not write access.
                    SecureFile(
                        path,
                        registeredUserSids,
                        allowReaders: true,
                        allowWriters: false
                    );
                }
            }
        );
    }

    // Remove crash residue from atomic publication only after the path cannot
    // cross a cycle or reparse point.  Unrelated files remain untouched.
    internal static void RemoveRetiredAtomicTemporaries(
        string directory,
        int maximum,
        Func<string, bool> isRetiredTemporary
    )
    {
        // Filters by file name only. A matching entry is deleted only after
        // EnsureCanonicalFileOrAbsent returns for it.
        foreach (var path in EnumerateBoundedEntries(directory, maximum))
        {
            if (!isRetiredTemporary(Path.GetFileName(path)))
                continue;
            EnsureCanonicalFileOrAbsent(path);
            WindowsServiceStorageAcl.DeleteRetiredOrdinaryFile(path);
        }
    }

    /// <summary>
    /// Accepts three credential staging names, ignoring case: &lt;id&gt;.json.new,
    /// &lt;id&gt;.json.final-removal-rollback.&lt;32 hex&gt;.tmp, and &lt;id&gt;.json.&lt;32
    /// hex&gt;.tmp, where &lt;id&gt; is a hyphenated GUID. Example:
    /// 1b4e28ba-2fa1-11d2-883f-0016d3cca427.json.1b4e28ba2fa111d2883f0016d3cca427.tmp matches the
    /// third form: the separator sits at index 36, which gives the destination &lt;id&gt;.json.
    /// </summary>
    internal static bool IsRetiredCredentialTemporary(string fileName) =>
        (
            fileName.EndsWith(".json.new", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(
                fileName[..^".json.new".Length],
                "D",
                out _
            )
        )
        || (
            fileName.Length > 36
            && Guid.TryParseExact(fileName[..36], "D", out var id)
            && IsRandomizedAtomicTemporary(
                fileName,
                id.ToString("D") + ".json.final-removal-rollback"
            )
        )
        || (
            fileName.IndexOf(".json.", StringComparison.OrdinalIgnoreCase) is var separator
            && separator > 0
            && Guid.TryParseExact(fileName[..separator], "D", out _)
            && IsRandomizedAtomicTemporary(fileName, fileName[..(separator + ".json.".Length - 1)])
        );

    /// <summary>
    /// Matches destinationName, a dot, 32 hex digits and .tmp, ignoring case. The length check
    /// guards overlapping affixes: for destination a, the name a.tmp starts with a. and ends with
    /// .tmp, but 5 &lt; 2 + 4, so it is rejected before the slice would throw.
    /// </summary>
    internal static bool IsRandomizedAtomicTemporary(
        string fileName,
        string destinationName
    )
    {
        // `filename.json.<.NET-GUID-N>.tmp`
        var prefix = destinationName + ".";
        return fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            && fileName.Length >= prefix.Length + ".tmp".Length
            && Guid.TryParseExact(
                fileName[prefix.Length..^".tmp".Length],
                "N",
                out _
            );
    }

    // Control state stays nonreplaceable here even if a valid randomized
    // staging sibling exists for it.
    internal static bool IsSafeProvisionerAtomicTemporaryForPreflightRemoval(
        string fileName,
        string destinationName
    ) =>
        !destinationName.Equals(
            "control-state-v1.json",
            StringComparison.OrdinalIgnoreCase
        )
        && IsRandomizedAtomicTemporary(fileName, destinationName);
}
