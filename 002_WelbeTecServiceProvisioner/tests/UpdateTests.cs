/*
 * Tests cover the update and recovery paths. They check the order of replacement steps and that a
 * failure is recorded and rethrown. They check the wait for a pending service deletion, and
 * recovery of an interrupted lifecycle journal, which rolls back or forward depending on its
 * phase. They also check fallback checkpoint replay and the start-mode-only configuration check.
 * Fakes append step names to lists that the assertions compare, and file-backed stores write into
 * a per-instance temporary directory.
 */
namespace WelbeTec.Service.Provisioner.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory and
    /// journal or checkpoint files never leak between tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("welbetec-update-").FullName;

    /// <summary>
    /// Recursive delete also removes any journal or checkpoint files a test left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// failAt names one step that throws after it is recorded; with null, no step fails.
    /// </summary>
    private sealed class RecordingReplacement(string? failAt = null) : IServiceUpgradeReplacementPlatform
    {
        internal readonly List<string> Steps = [];
        internal Exception? Recorded;
        /// <summary>
        /// The name is added before the throw, so the failing step is always the last entry in
        /// Steps.
        /// </summary>
        private void Step(string name) { Steps.Add(name); if (name == failAt) throw new ProvisioningException("replacement_failed"); }
        public void AdmitNewTarget() => Step("admit");
        public void PrepareBackup() => Step("backup");
        public Task QuiesceAsync() { Step("quiesce"); return Task.CompletedTask; }
        public Task DeleteRegistrationAsync() { Step("delete_registration"); return Task.CompletedTask; }
        public void ProveRegistrationAbsent() => Step("prove_absent");
        public void ArchiveOwnedInstallation() => Step("archive");
        public void DeleteOwnedTasksAndRoutes() => Step("delete_tasks");
        public void InstallNewTarget() => Step("install");
        public Task VerifyNewTargetAsync() { Step("verify"); return Task.CompletedTask; }
        public void RestoreOwnedTasks() => Step("restore_tasks");
        /// <summary>
        /// The "registered" outcome returned here is what ExecuteAsync's result must carry back to
        /// the caller.
        /// </summary>
        public ServiceReferenceMutation Commit() { Step("commit"); return new(ServiceClientReferenceRegistry.Empty(0), "registered"); }
        /// <summary>
        /// Keeping the exception lets the test prove the same instance is rethrown, not a wrapped
        /// one.
        /// </summary>
        public void RecordFailure(Exception failure) => Recorded = failure;
    }

    [Fact]
    public async Task TheOwnedReplacementRunsItsStepsInOrder_AndAFailureIsRecordedAndRethrown()
    {
        var platform = new RecordingReplacement();
        Assert.Equal("registered", (await ServiceUpgradeReplacement.ExecuteAsync(platform)).Outcome);
        Assert.Equal(["admit", "backup", "quiesce", "delete_registration", "prove_absent", "archive", "delete_tasks", "install", "verify", "restore_tasks", "commit"], platform.Steps);

        // Failing at "archive" must stop the sequence there, so delete_tasks, install and later
        // steps never run.
        var failing = new RecordingReplacement(failAt: "archive");
        var failure = await Assert.ThrowsAsync<ProvisioningException>(() => ServiceUpgradeReplacement.ExecuteAsync(failing));
        Assert.Same(failure, failing.Recorded);
        Assert.Equal("archive", failing.Steps[^1]);
    }

    [Fact]
    public async Task APendingDeletionEndsWhenTheServiceIsGone_AndAForeignClaimOrTimeoutFails()
    {
        // Each call returns the next queued state and then repeats the last one. For example,
        // (DeletePending, DeletePending, Absent) yields DeletePending twice and then Absent on
        // every later call.
        static Func<WindowsServiceRuntimeState> States(params WindowsServiceRuntimeState[] states)
        {
            var next = new Queue<WindowsServiceRuntimeState>(states);
            return () => next.Count > 1 ? next.Dequeue() : next.Peek();
        }
        // Delays finish at once, so the wait loop only advances through the queued states.
        static Task NoDelay(TimeSpan wait, CancellationToken token) => Task.CompletedTask;

        // Elapsed stays at zero, so no timeout can fire and reaching Absent must end the wait
        // normally.
        await ServiceUpgradeReplacement.WaitForPendingDeletionAsync(
            States(WindowsServiceRuntimeState.DeletePending, WindowsServiceRuntimeState.DeletePending, WindowsServiceRuntimeState.Absent),
            elapsed: () => TimeSpan.Zero, delay: NoDelay);

        // A service that is Running after DeletePending means another registration took the name,
        // reported as service_remove_failed.
        var claimed = await Assert.ThrowsAsync<ProvisioningException>(() => ServiceUpgradeReplacement.WaitForPendingDeletionAsync(
            States(WindowsServiceRuntimeState.DeletePending, WindowsServiceRuntimeState.Running), elapsed: () => TimeSpan.Zero, delay: NoDelay));
        Assert.Equal("service_remove_failed", claimed.Code);

        // DeletePending never changes and elapsed reports 20 seconds, so the wait must give up
        // with a failure detail.
        var timedOut = await Assert.ThrowsAsync<ProvisioningException>(() => ServiceUpgradeReplacement.WaitForPendingDeletionAsync(
            States(WindowsServiceRuntimeState.DeletePending), elapsed: () => TimeSpan.FromSeconds(20), delay: NoDelay));
        Assert.NotNull(timedOut.FailureDetail);
    }

    /// <summary>
    /// Every operation records its name, and verification also records the version it expects,
    /// which shows whether recovery checked the old or new build.
    /// </summary>
    private sealed class RecordingLifecycle : IServiceLifecyclePlatform
    {
        internal readonly List<string> Steps = [];
        public bool RollbackAvailable => true;
        public Task DrainLeaseAsync(TimeSpan timeout, CancellationToken cancellationToken) { Steps.Add("drain"); return Task.CompletedTask; }
        public Task StopServiceAsync(CancellationToken cancellationToken) { Steps.Add("stop"); return Task.CompletedTask; }
        public Task BackupServiceAsync(CancellationToken cancellationToken) { Steps.Add("backup"); return Task.CompletedTask; }
        public Task ReplaceServiceAsync(CancellationToken cancellationToken) { Steps.Add("replace"); return Task.CompletedTask; }
        public Task StartServiceAsync(CancellationToken cancellationToken) { Steps.Add("start"); return Task.CompletedTask; }
        public Task VerifyHealthAsync(string expectedVersion, CancellationToken cancellationToken) { Steps.Add("verify:" + expectedVersion); return Task.CompletedTask; }
        public Task RestoreServiceAsync(CancellationToken cancellationToken) { Steps.Add("restore"); return Task.CompletedTask; }
        public Task CommitServiceAsync(CancellationToken cancellationToken) { Steps.Add("commit"); return Task.CompletedTask; }
    }

    [Fact]
    public async Task AnInterruptedUpdateRollsBackBeforeHealth_AndRollsForwardAfterIt()
    {
        // The second argument is a callback that ignores its input here.
        var store = new FileServiceLifecycleJournalStore(Path.Combine(_directory, "lifecycle-v1.json"), _ => { });
        var interrupted = new ServiceLifecycleJournal(1, Guid.NewGuid(), "update", "replaced", "1.0.0", "1.1.0", 3, 0, 1000, null);

        store.Save(interrupted);
        var platform = new RecordingLifecycle();
        // Phase "replaced" precedes health verification, so recovery stops, restores, restarts and
        // verifies the old 1.0.0 build, then clears the journal.
        var rolledBack = await ServiceLifecycleEngine.RecoverAsync(platform, store, () => 2000);
        Assert.Equal(("rolled_back", "1.0.0"), (rolledBack.Outcome, rolledBack.ServiceVersion));
        Assert.Equal(["stop", "restore", "start", "verify:1.0.0"], platform.Steps);
        Assert.Null(store.Load());

        // The same journal past health verification rolls forward: the new build is verified and
        // committed with no restore.
        store.Save(interrupted with { Phase = "health_verified" });
        platform = new RecordingLifecycle();
        var forward = await ServiceLifecycleEngine.RecoverAsync(platform, store, () => 3000);
        Assert.Equal(("recovered", "1.1.0"), (forward.Phase, forward.ServiceVersion));
        Assert.Equal(["verify:1.1.0", "commit"], platform.Steps);
        Assert.Null(store.Load());

        // A committed update whose journal cannot be cleared is rolled back neither by the update
        // nor by the recovery that follows.
        var unclearable = new UnclearableJournalStore(store);
        platform = new RecordingLifecycle();
        // The update runs to commit and then fails only when clearing the journal, leaving the
        // phase at "committed".
        await Assert.ThrowsAsync<ProvisioningException>(() => ServiceLifecycleEngine.UpdateAsync("1.0.0", "1.1.0", 3, platform, unclearable, () => 4000));
        Assert.Equal("committed", store.Load()!.Phase);
        // Recovery of a committed journal also fails at Clear, but must not restore the earlier
        // version.
        await Assert.ThrowsAsync<ProvisioningException>(() => ServiceLifecycleEngine.RecoverAsync(platform, unclearable, () => 5000));
        Assert.Equal("committed", store.Load()!.Phase);
        Assert.DoesNotContain("restore", platform.Steps);
    }

    /// <summary>
    /// Load and Save pass through to the real file store, but Clear always throws a journal write
    /// failure.
    /// </summary>
    private sealed class UnclearableJournalStore(IServiceLifecycleJournalStore inner) : IServiceLifecycleJournalStore
    {
        public ServiceLifecycleJournal? Load() => inner.Load();
        public void Save(ServiceLifecycleJournal journal) => inner.Save(journal);
        public void Clear() => throw new ProvisioningException("lifecycle_journal_write_failed", true);
    }

    [Fact]
    public async Task AnInterruptedFallbackReplaysOnlyItsOwnOperation()
    {
        var deleted = new List<string>();
        // The last callback deletes the checkpoint file and records its path, so the test can
        // count deletions.
        var store = FileServiceUpgradeFallbackCheckpointStore.Production(_directory, _ => { }, _ => { }, path => { deleted.Add(path); File.Delete(path); });
        var checkpoint = new ServiceUpgradeFallbackCheckpoint(1, Guid.NewGuid(), "1.4.2", new string('a', 64), 3, new string('b', 64),
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "S-1-5-21-1-2-3-1001", "windows_direct", "x64", "prepared");
        // The stored checkpoint carries a different phase from the one passed to Run, while the
        // operation id stays the same.
        store.Save(checkpoint with { Phase = "payload_absent" });

        var steps = new List<string>();
        // Each step appends its name and completes at once, so steps shows exactly which callbacks
        // ran and in what order.
        Func<Task> Step(string name) => () => { steps.Add(name); return Task.CompletedTask; };
        Task Run(ServiceUpgradeFallbackCheckpoint operation) => ServiceUpgradeFallback.ExecuteAsync(operation, store,
            Step("remove_service"), Step("prove_service_absent"), Step("remove_payload"), Step("prove_payload_absent"),
            Step("install"), Step("verify"), Step("retire"));

        // A checkpoint whose operation id differs from the stored one is rejected as an invalid
        // journal before any step runs.
        Assert.Equal("lifecycle_journal_invalid", (await Assert.ThrowsAsync<ProvisioningException>(() => Run(checkpoint with { OperationId = Guid.NewGuid() }))).Code);
        Assert.Empty(steps);

        // With a matching id, all seven steps run in order, then the checkpoint is removed through
        // exactly one delete call.
        await Run(checkpoint);
        Assert.Equal(["remove_service", "prove_service_absent", "remove_payload", "prove_payload_absent", "install", "verify", "retire"], steps);
        Assert.Null(store.Load());
        Assert.Single(deleted);
    }

    [Fact]
    public void FencingAndRestoringTheServiceMayChangeOnlyItsStartMode()
    {
        var before = new WindowsServiceImagePlatform.ServiceConfiguration(0x10, 2, 1, @"C:\ProgramData\WelbeTec\Service\service\WelbeTec.Service.exe",
            @"NT AUTHORITY\LocalService", "", 0, "", "WelbeTec Service");
        // Changing only StartMode to the requested value is accepted.
        WindowsServiceImagePlatform.RequireStartOnlyChange(before, before with { StartMode = 4 }, 4);
        // Changing the binary path along with the start mode is rejected.
        Assert.Throws<ProvisioningException>(() => WindowsServiceImagePlatform.RequireStartOnlyChange(before, before with { StartMode = 4, Binary = @"C:\other.exe" }, 4));
        // A start mode that differs from the requested one is rejected.
        Assert.Throws<ProvisioningException>(() => WindowsServiceImagePlatform.RequireStartOnlyChange(before, before with { StartMode = 3 }, 4));
        // A change to 1 is rejected even though it matches the requested value, so not every start
        // mode is allowed.
        Assert.Throws<ProvisioningException>(() => WindowsServiceImagePlatform.RequireStartOnlyChange(before, before with { StartMode = 1 }, 1));
    }
}
