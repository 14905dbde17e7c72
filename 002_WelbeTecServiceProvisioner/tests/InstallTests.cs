namespace WelbeTec.Service.Provisioner.Tests;

/// <summary>
/// Each test gets its own temporary directory, deleted recursively on dispose, so checkpoint files
/// from one test never reach another.
/// </summary>
public sealed class InstallTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("welbetec-install-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Records every platform call in order so tests can assert the exact sequence quiescence
    /// follows. It always reports one enabled broker task in session 2.
    /// </summary>
    private sealed class RecordingImagePlatform(bool failFirstWait = false) : IServiceImagePlatform
    {
        internal static readonly ServiceImageBrokerTask Broker = new(
            "WelbeTec.Studio.Broker.S-1-5-21-1-2-3-1001." + Guid.Empty.ToString("D").Replace('0', '7'),
            "S-1-5-21-1-2-3-1001", new string('a', 64), true, [2]);
        internal readonly List<string> Calls = [];
        private bool waitFailed;

        public ServiceImageBrokerTask[] DiscoverTasks() { Calls.Add("discover"); return [Broker]; }
        public void ValidateTasks(ServiceImageBrokerTask[] tasks) => Calls.Add("validate");
        public void Fence(ServiceImageBrokerTask task) => Calls.Add("fence");
        public void Stop(ServiceImageBrokerTask task) => Calls.Add("stop");
        public void CaptureOwners(ServiceImageBrokerTask[] tasks) => Calls.Add("owners");
        public Task StopServiceAsync(CancellationToken token) { Calls.Add("stop_service"); return Task.CompletedTask; }
        public Task WaitForExitAsync(CancellationToken token)
        {
            Calls.Add("wait");
            // The flag lets only the first wait throw a retryable failure; every later wait on
            // this instance succeeds.
            if (failFirstWait && !waitFailed) { waitFailed = true; throw new ProvisioningException("replacement_failed", true); }
            return Task.CompletedTask;
        }
        public Task ForceExitAsync(ServiceImageBrokerTask[] tasks, CancellationToken token) { Calls.Add("force"); return Task.CompletedTask; }
        public void Restore(ServiceImageBrokerTask task) => Calls.Add("restore");
        public void Resume(ServiceImageBrokerTask task, int session) => Calls.Add("resume:" + session);
        public bool PayloadExists => true;
        public bool ServiceWasRunning => true;
        public void Dispose() { }
    }

    [Fact]
    public async Task QuiescenceCheckpointsFencesAndReleases_ForcesOnce_AndRecoversFromItsCheckpoint()
    {
        var path = Path.Combine(_directory, FileServiceImageCheckpointStore.FileName);
        var store = new FileServiceImageCheckpointStore(path, _ => { });
        var platform = new RecordingImagePlatform(failFirstWait: true);
        var operation = Guid.NewGuid();
        var quiescence = new ServiceImageQuiescence(platform, store, operation);

        await quiescence.BeginAsync();
        // One failed graceful wait leads to exactly one force. BeginAsync keeps the failure in
        // FirstGracefulFailure instead of throwing it.
        Assert.Equal(["discover", "validate", "fence", "owners", "stop", "stop_service", "wait", "force"], platform.Calls);
        Assert.IsType<ProvisioningException>(quiescence.FirstGracefulFailure);
        var saved = store.Load()!;
        Assert.Equal(("quiesced", operation, true), (saved.Phase, saved.OperationId, saved.ServiceWasRunning));

        platform.Calls.Clear();
        await quiescence.ReleaseImageAsync();
        // Release repeats the stop steps without discovering, validating or fencing again, and
        // does not force because the wait now succeeds.
        Assert.Equal(["owners", "stop", "stop_service", "wait"], platform.Calls);

        // A later run after a crash resumes from the saved checkpoint instead of rediscovering,
        // and its restore resumes the enabled task in its recorded session.
        var resumed = new RecordingImagePlatform();
        var recovery = new ServiceImageQuiescence(resumed, store, Guid.NewGuid());
        await recovery.BeginAsync();
        Assert.DoesNotContain("discover", resumed.Calls);
        Assert.Equal(operation, store.Load()!.OperationId);
        recovery.Restore();
        Assert.Contains("resume:2", resumed.Calls);
        // A finished restore deletes the checkpoint file.
        Assert.Null(store.Load());

        // A rerun after an interrupted restore quiesces again but keeps the restoring phase, so
        // removal refuses it and Restore finishes it.
        store.Save(saved with { Phase = "restoring" });
        await new ServiceImageQuiescence(new RecordingImagePlatform(), store, Guid.NewGuid()).BeginAsync();
        Assert.Equal("restoring", store.Load()!.Phase);
    }

    [Fact]
    public void TheClientRegistryRoundTrips_AndAMalformedFileIsRefused()
    {
        var store = FileServiceClientReferenceStore.Production(_directory, _ => { });
        Assert.Empty(store.Load(1000).References);
        var reference = new ServiceClientReference(1, Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "windows_direct", "x64", "1.4.2", [1],
            new string('a', 64), new string('b', 40), "S-1-5-21-1-2-3-1001", 1000, 1000);
        var registry = ServiceClientReferenceRegistryPolicy.Register(ServiceClientReferenceRegistry.Empty(1000), reference, 1000).Registry;
        store.Save(registry);
        var loaded = store.Load(2000);
        Assert.Equal((registry.Generation, registry.UpdatedAtMs), (loaded.Generation, loaded.UpdatedAtMs));
        Assert.Equal(reference with { SupportedProtocolVersions = [] }, Assert.Single(loaded.References) with { SupportedProtocolVersions = [] });

        File.WriteAllText(Path.Combine(_directory, FileServiceClientReferenceStore.FileName), """{"schemaVersion":1,"generation":1,"updatedAtMs":1,"references":[],"extra":true}""");
        Assert.Equal("reference_registry_invalid", Assert.Throws<ProvisioningException>(() => store.Load(3000)).Code);
    }
}
