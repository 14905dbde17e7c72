/*
 * Journals and runs a resumable quiescence of the service image. BeginAsync loads the checkpoint,
 * or builds one from discovered broker tasks and the platform's service state, then validates and
 * saves it before fencing tasks and releasing the image. Releasing captures owners, stops tasks
 * and the service, and forces exit once if the graceful wait fails. After BeginAsync,
 * CompleteRemoval deletes the tasks, and Restore brings them back and resumes their sessions. The
 * file store keeps the checkpoint as size-capped, validated JSON, so a rerun reuses the recorded
 * tasks and phase instead of discovering again.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record ServiceImageBrokerTask(
    string Name,string UserSid,string DefinitionHash,bool WasEnabled,int[] RestartSessions);
internal sealed record ServiceImageCheckpoint(
    int SchemaVersion,Guid OperationId,string Phase,ServiceImageBrokerTask[] Tasks,
    bool ServiceWasRunning=false,ServiceClientReferenceRegistry? Registry=null,
    int? ServiceStartMode=null);
internal interface IServiceImagePlatform:IDisposable
{
    ServiceImageBrokerTask[] DiscoverTasks();
    void ValidateTasks(ServiceImageBrokerTask[] tasks);
    void Fence(ServiceImageBrokerTask task);void Stop(ServiceImageBrokerTask task);
    void CaptureOwners(ServiceImageBrokerTask[] tasks);
    Task StopServiceAsync(CancellationToken token);
    Task WaitForExitAsync(CancellationToken token);
    /// <summary>
    /// The default members throw, so a platform that does not implement fencing or forcing fails
    /// the fallback path with replacement_failed.
    /// </summary>
    void FenceOwnedService()=>throw new ProvisioningException("replacement_failed");
    Task ForceExitAsync(ServiceImageBrokerTask[] tasks,CancellationToken token)=>
        Task.FromException(new ProvisioningException("replacement_failed"));
    void Restore(ServiceImageBrokerTask task);void Resume(ServiceImageBrokerTask task,int session);
    void Delete(ServiceImageBrokerTask task)=>throw new ProvisioningException("service_remove_failed");
    bool PayloadExists{get;}
    /// <summary>
    /// With these defaults, a new checkpoint records a stopped service and no start mode, so
    /// RestoreServiceStartMode does nothing.
    /// </summary>
    bool ServiceWasRunning=>false;int? ServiceStartMode=>null;
    void BindServiceStartMode(int? mode){}
    void RestoreServiceStartMode(int mode)=>
        throw new ProvisioningException("replacement_failed");
    ServiceClientReferenceRegistry? Registry=>null;
}
internal sealed partial class ServiceImageQuiescence
{
    private IServiceImagePlatform platform;
    private IServiceImageCheckpointStore store;
    private Guid operationId;
    private Action<Exception>? onGracefulFailure;
    private Action<string>? onAction;
    private bool ownedRetirement;
    private ServiceImageCheckpoint? checkpoint;
    /// <summary>
    /// Set once per instance, so a second failed wait rethrows instead of forcing again.
    /// </summary>
    private bool forceAttempted;
    public ServiceImageQuiescence(
        IServiceImagePlatform platform,IServiceImageCheckpointStore store,Guid operationId
        ,Action<Exception>? onGracefulFailure=null,Action<string>? onAction=null,
        bool ownedRetirement=false)
    {this.platform=platform;this.store=store;this.operationId=operationId;this.onGracefulFailure=onGracefulFailure;this.onAction=onAction;this.ownedRetirement=ownedRetirement;}
    private void Observe(string action)=>ServiceLifecycleDiagnostics.Observe(onAction,action);
    private ServiceImageBrokerTask[] DiscoverTasks()
    {
        Observe("image_discover_tasks");
        return platform.DiscoverTasks();
    }
    /// <summary>
    /// Holds the first wait failure across every ReleaseImageAsync call on this instance.
    /// </summary>
    internal Exception? FirstGracefulFailure{get;private set;}
    internal bool ServiceWasRunning=>checkpoint?.ServiceWasRunning==true;
    internal async Task BeginAsync(CancellationToken token=default)
    {
        Observe("image_checkpoint_load");
        // An existing journal takes precedence, so a resumed run keeps its recorded tasks, service
        // state and registry rather than rediscovering them.
        checkpoint=store.Load()??new ServiceImageCheckpoint(1,operationId,"prepared",DiscoverTasks(),platform.ServiceWasRunning,
            platform.Registry,platform.ServiceStartMode);
        // A freshly built checkpoint is validated too, so discovered tasks are checked before
        // anything is written or fenced.
        Observe("image_checkpoint_validate");Validate(checkpoint);
        Observe("image_validate_tasks");platform.ValidateTasks(checkpoint.Tasks);
        // Saved before any fencing, so an interruption still leaves every fenced task on record.
        Observe("image_checkpoint_write");store.Save(checkpoint);
        Observe("image_bind_start_mode");platform.BindServiceStartMode(checkpoint.ServiceStartMode);
        foreach(var task in checkpoint.Tasks){Observe("image_task_fence");platform.Fence(task);}
        await ReleaseImageAsync(token);
        // Phase advances to quiesced only after the image is released; a failure before this
        // leaves the phase at prepared, and CompleteRemoval then refuses. An interrupted restore
        // keeps its phase, so it is finished by Restore rather than removed.
        checkpoint=checkpoint with{Phase=checkpoint.Phase=="restoring"?"restoring":"quiesced"};
        Observe("image_checkpoint_write");store.Save(checkpoint);
    }
    /// <summary>
    /// Frees the service image: the owners holding it are captured, the checkpointed broker tasks
    /// stopped and the service stopped, then every owner must exit. When they do not, the first
    /// graceful failure is kept and reported, and the owners are forced to exit once per
    /// quiescence (an owned retirement first fences the service's start).
    /// </summary>
    internal async Task ReleaseImageAsync(CancellationToken token=default)
    {
        // Throws when no checkpoint is loaded, since there is no task list to stop or force.
        if(checkpoint is null)throw new ProvisioningException("replacement_failed");
        Observe("image_capture_owners");platform.CaptureOwners(checkpoint.Tasks);
        foreach(var task in checkpoint.Tasks){Observe("image_task_stop");platform.Stop(task);}
        Observe("image_service_stop");await platform.StopServiceAsync(token);
        try{Observe("image_wait_exit");await platform.WaitForExitAsync(token);}
        catch(Exception exception) when(exception is not OutOfMemoryException and not OperationCanceledException)
        {
            FirstGracefulFailure??=exception;onGracefulFailure?.Invoke(exception);
            // The first failure forces; a failure on any later call rethrows, so the force path
            // runs at most once.
            if(forceAttempted)throw;
            forceAttempted=true;
            if(ownedRetirement){Observe("image_service_fence");platform.FenceOwnedService();}
            Observe("image_force_exit");await platform.ForceExitAsync(checkpoint.Tasks,token);
        }
    }
    internal void CompleteRemoval()
    {
        if(checkpoint is null)return;
        // Removal needs a fully released image and an absent payload. For example, a checkpoint
        // still at prepared, or a payload that is still present, throws service_remove_failed.
        if(checkpoint.Phase!="quiesced"||platform.PayloadExists)
            throw new ProvisioningException("service_remove_failed");
        // Tasks are checked again against the platform before the irreversible deletes.
        Observe("image_validate_tasks");platform.ValidateTasks(checkpoint.Tasks);
        foreach(var task in checkpoint.Tasks){Observe("image_task_delete");platform.Delete(task);}
        // The journal is cleared only after every delete succeeds, so a throwing Delete leaves it
        // in place for a retry.
        Observe("image_checkpoint_clear");store.Clear();checkpoint=null;
    }
    internal void RestoreServiceStartMode()
    {if(checkpoint?.ServiceStartMode is int mode){Observe("image_service_restore");platform.RestoreServiceStartMode(mode);}}
    internal void Restore(
        bool clearCheckpoint=true,bool restoreServiceMode=true,bool resumePayload=true)
    {
        if(checkpoint is null)return;
        Observe("image_validate_tasks");platform.ValidateTasks(checkpoint.Tasks);
        if(restoreServiceMode)RestoreServiceStartMode();
        // The restoring phase is saved before any task is restored. A rerun of BeginAsync then
        // keeps it, and CompleteRemoval refuses it.
        checkpoint=checkpoint with{Phase="restoring"};
        Observe("image_checkpoint_write");store.Save(checkpoint);
        foreach(var task in checkpoint.Tasks)
        {
            Observe("image_task_restore");
            platform.Restore(task);
        }
        // For example, an enabled task with sessions [1, 3] gets two Resume calls. A disabled
        // task, or a missing payload, gets none.
        if(resumePayload&&platform.PayloadExists)
            foreach(var task in checkpoint.Tasks.Where(t=>t.WasEnabled))
                foreach(var session in task.RestartSessions)
                {
                    Observe("image_task_resume");
                    platform.Resume(task,session);
                }
        // A caller passing false keeps both the journal and the in-memory checkpoint for a later
        // step.
        if(clearCheckpoint)
        {
            Observe("image_checkpoint_clear");
            store.Clear();checkpoint=null;
        }
    }
    internal static void Validate(ServiceImageCheckpoint value)
    {
        // Rejects another schema, an empty operation id, an unknown phase or start mode, more than
        // 64 tasks, null tasks, and task names repeated under ordinal comparison.
        if(value.SchemaVersion!=1||value.OperationId==Guid.Empty||value.Phase is not("prepared"or"quiesced"or"restoring")||
            value.ServiceStartMode is not null and not(2 or 3 or 4)||value.Tasks is null||
            value.Tasks.Length>64||value.Tasks.Any(t=>t is null)||value.Tasks.Select(t=>t.Name).Distinct(StringComparer.Ordinal).Count()!=value.Tasks.Length)
            throw new ProvisioningException("journal_invalid");
        if(value.Registry is not null)
        {
            ServiceClientReferenceRegistryPolicy.Validate(value.Registry);
            // Each task must match a registry reference with the same SID, named
            // WelbeTec.Studio.Broker.<sid>.<InstallationId>.
            foreach(var task in value.Tasks)
                if(!value.Registry.References.Any(r=>r.UserSid==task.UserSid&&
                        "WelbeTec.Studio.Broker."+r.UserSid+"."+r.InstallationId==task.Name))
                    throw new ProvisioningException("journal_invalid");
        }
        // Per task: a name of 1–256 characters with the broker prefix, a SID of 5–184 characters
        // starting S-1-, and a hash of exactly 64 hex digits.
        foreach(var task in value.Tasks)
            if(task.Name is null||task.UserSid is null||task.DefinitionHash is null||
                task.Name.Length is <1 or>256||!task.Name.StartsWith("WelbeTec.Studio.Broker.",StringComparison.Ordinal)||
                task.UserSid.Length is <5 or>184||!task.UserSid.StartsWith("S-1-",StringComparison.Ordinal)||
                task.DefinitionHash.Length!=64||!task.DefinitionHash.All(Uri.IsHexDigit)||
                task.RestartSessions is null||task.RestartSessions.Length>64||
                task.RestartSessions.Any(s=>s<=0)||task.RestartSessions.Distinct().Count()!=task.RestartSessions.Length)
                throw new ProvisioningException("journal_invalid");
    }
}
internal interface IServiceImageCheckpointStore
{
    ServiceImageCheckpoint? Load();
    void Save(ServiceImageCheckpoint value);
    void Clear();
}
internal sealed partial class FileServiceImageCheckpointStore(
    string path,Action<string> secureFile):IServiceImageCheckpointStore
{
    internal const string FileName="service-image-quiescence-v1.json";
    public void Save(ServiceImageCheckpoint value)
    {
        // Validation before serialization means an invalid checkpoint is never written. The 64 KiB
        // byte cap matches the one Load applies.
        ServiceImageQuiescence.Validate(value);
        var data=System.Text.Json.JsonSerializer.Serialize(value,Json);
        if(System.Text.Encoding.UTF8.GetByteCount(data)>65_536)
            throw new ProvisioningException("journal_invalid");
        // Written as UTF-8 without a byte-order mark, through ProvisioningAtomicFile with the
        // secureFile callback.
        ProvisioningAtomicFile.WriteAllText(path,data,
            new System.Text.UTF8Encoding(false),secureFile);
    }
    /// <summary>
    /// No file means no interrupted quiescence; a link, a directory, more than 64 KiB or a journal
    /// that Validate refuses is journal_invalid.
    /// </summary>
    public ServiceImageCheckpoint? Load()
    {
        // No file returns null, which makes BeginAsync build a new checkpoint.
        if(!File.Exists(path))return null;
        if((File.GetAttributes(path)&(FileAttributes.ReparsePoint|FileAttributes.Directory))!=0||
            new FileInfo(path).Length>65_536)
            throw new ProvisioningException("journal_invalid");
        ServiceImageCheckpoint? value;
        // Malformed JSON and unknown properties both surface as journal_invalid, and Validate then
        // checks the decoded content.
        try{value=System.Text.Json.JsonSerializer.Deserialize<ServiceImageCheckpoint>(File.ReadAllBytes(path),Json);}
        catch(System.Text.Json.JsonException){throw new ProvisioningException("journal_invalid");}
        if(value is null)throw new ProvisioningException("journal_invalid");
        ServiceImageQuiescence.Validate(value);
        return value;
    }
    public void Clear()
    {
        if(!File.Exists(path))return;
        // Preserve a replacement reparse point at our destructive path.
        if((File.GetAttributes(path)&(FileAttributes.ReparsePoint|FileAttributes.Directory))!=0)
            throw new ProvisioningException("journal_invalid");
        // Deletes only a plain file; links and directories were refused above.
        File.Delete(path);
    }
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Disallowing unmapped
    /// members makes any extra JSON property fail to load.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json=new(
        System.Text.Json.JsonSerializerDefaults.Web){UnmappedMemberHandling=
            System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
}
