/*
 * Reads, checks and changes the scheduled tasks and the service behind one installed image through
 * an IBackend. Every task operation follows the same pattern: read the current task, compare its
 * XML and security fingerprint with an expected definition, mutate it through the backend, then
 * read it again and check the result. The class runs in one of two modes. In registry mode,
 * expected tasks come from ServiceClientReferenceRegistry references. In retirement mode, set up
 * by the image-and-backend constructor, a name-keyed snapshot of the tasks is taken once at
 * construction and later definitions must match it. CaptureOwners must succeed before
 * StopServiceAsync will run, and the process owners it first captures stay in held for later
 * comparisons.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    internal const string BrokerArgument = "--studio-presence-broker";
    internal const string StoreArgument = "--studio-activate-store";
    /// <summary>
    /// Upper bound on task lists: the retirement constructor and ValidateTasks both throw when
    /// given more than 64 entries.
    /// </summary>
    internal const int MaximumItems = 64;
    /// <summary>
    /// Task Scheduler XML namespace; ProtectedRestoreDefinition needs it to find RegistrationInfo,
    /// SecurityDescriptor, Settings and Enabled elements.
    /// </summary>
    private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    private readonly string imagePath;
    private readonly ServiceClientReferenceRegistry registry;
    private readonly IBackend backend;
    private readonly Func<CancellationToken, Task> stopService;
    /// <summary>
    /// Owners from the first successful CaptureOwners; later captures may only see processes
    /// already listed here, matched by Pid and Creation.
    /// </summary>
    private WindowsServiceImagePlatform.Owner[] held = [];
    private int admittedServicePid;
    private int? originalServiceStartMode;
    /// <summary>
    /// Filled on the first capture: key is an owner's (Pid, Creation), value is the task name for a
    /// broker owner and null for a service owner.
    /// </summary>
    private Dictionary<(int Pid, ulong Creation), string> admittedTasks = [];
    private readonly bool allowRemovedTasks;
    /// <summary>
    /// Set only by CaptureOwners; StopServiceAsync throws until it is true.
    /// </summary>
    private bool captured;
    private readonly Action<string>? onAction;
    private readonly ImageAuthority imageAuthority;
    /// <summary>
    /// Non-null only in retirement mode; Registry, BackupDefinitions and RequireBoundDefinition
    /// switch their behaviour on it.
    /// </summary>
    private readonly Dictionary<string, (TaskState State, ServiceOwnedInstallationRetirement.TaskIdentity Identity)>? retirementTasks;
    private void Observe(string action) { ServiceLifecycleDiagnostics.Observe(onAction, action); }

    /// <summary>
    /// Builds its own NativeBackend from the same image path, thumbprints, callback and authority,
    /// then delegates to the backend-taking constructor.
    /// </summary>
    internal WindowsServiceImagePlatform(
        string imagePath, ServiceClientReferenceRegistry registry,
        IReadOnlyCollection<string> approvedThumbprints,
        Func<CancellationToken, Task> stopService,
        bool allowRemovedTasks = false,
        Action<string>? onAction = null,
        ImageAuthority imageAuthority = ImageAuthority.TrustedExecution)
        : this(imagePath, registry, new NativeBackend(imagePath, approvedThumbprints, onAction, imageAuthority),
            stopService, allowRemovedTasks, onAction, imageAuthority)
    {
    }

    /// <summary>
    /// The backend is created here, so if the retirement constructor throws (for example on more
    /// than MaximumItems tasks), this method disposes it before rethrowing.
    /// </summary>
    internal static WindowsServiceImagePlatform ForOwnedRetirement(
        string imagePath, IReadOnlyCollection<string> approvedThumbprints,
        Func<CancellationToken, Task> stopService, Action<string>? onAction = null)
    {
        var backend = new NativeBackend(imagePath, approvedThumbprints, onAction, ImageAuthority.OwnedRetirement);
        try { return new WindowsServiceImagePlatform(imagePath, backend, stopService, onAction); }
        catch { backend.Dispose(); throw; }
    }

    internal WindowsServiceImagePlatform(
        string imagePath, ServiceClientReferenceRegistry registry, IBackend backend,
        Func<CancellationToken, Task> stopService, bool allowRemovedTasks = false,
        Action<string>? onAction = null, ImageAuthority imageAuthority = ImageAuthority.TrustedExecution)
    {
        // Validation happens before any field is assigned, so a rejected registry leaves no partly
        // built instance.
        ServiceClientReferenceRegistryPolicy.Validate(registry);
        this.imagePath = imagePath; this.registry = registry; this.backend = backend; this.stopService = stopService;
        this.allowRemovedTasks = allowRemovedTasks;
        this.onAction = onAction;
        this.imageAuthority = imageAuthority;
    }

    /// <summary>
    /// Retirement mode: empty registry, removed tasks tolerated and OwnedRetirement authority.
    /// ToDictionary throws on duplicate task names under ordinal comparison, and each task must
    /// pass AdmitTask before the snapshot exists.
    /// </summary>
    internal WindowsServiceImagePlatform(string imagePath, IBackend backend, Func<CancellationToken, Task> stopService,
        Action<string>? onAction = null)
        : this(imagePath, ServiceClientReferenceRegistry.Empty(0), backend, stopService, true, onAction, ImageAuthority.OwnedRetirement)
    {
        var tasks = backend.ReadRetirementTasks();
        if (tasks.Length > MaximumItems) throw Failure();
        retirementTasks = tasks.ToDictionary(
            task => task.Name,
            task => (task, ServiceOwnedInstallationRetirement.AdmitTask(task, imagePath, backend.ResolveSid)),
            StringComparer.Ordinal);
        // The image only has to be trusted while its payload is still present.
        if (backend.PayloadExists) RequireTrustedImage();
        ReadServicePid(); ReadRetirementTasks();
    }

    /// <summary>
    /// The with-copy makes record equality check every field except StartMode. Example: before has
    /// StartMode 2 and after has StartMode 4; with mode 4 the copy equals after and passes, but
    /// with mode 3 it does not and throws.
    /// </summary>
    internal static void RequireStartOnlyChange(ServiceConfiguration before, ServiceConfiguration after, int mode)
    {
        if (mode is not (2 or 3 or 4) || before with { StartMode = mode } != after) throw Failure();
    }
    public bool PayloadExists => Guard(() => backend.PayloadExists);
    public bool ServiceWasRunning => Guard(() => { Observe("image_scm_status"); return backend.ServiceWasRunning; });
    public int? ServiceStartMode => Guard(() => { Observe("image_scm_config"); return backend.ServiceStartMode; });
    /// <summary>
    /// Null is accepted here, unlike RestoreServiceStartMode, which only takes 2, 3 or 4.
    /// </summary>
    public void BindServiceStartMode(int? mode)
    {
        if (mode is not (null or 2 or 3 or 4)) throw Failure();
        originalServiceStartMode = mode;
    }
    public void RestoreServiceStartMode(int mode) => Guard(() =>
    {
        if (mode is not (2 or 3 or 4)) throw Failure();
        Observe("image_service_restore"); backend.RestoreServiceStartMode(mode);
    });
    /// <summary>
    /// Retirement mode exposes no registry, because its expected tasks come from the snapshot.
    /// </summary>
    public ServiceClientReferenceRegistry? Registry => retirementTasks is null ? registry : null;
    internal TaskDefinition[] BackupDefinitions() => Guard(() =>
    {
        // Retirement branch: each task currently read gets its AppPath from the snapshot identity;
        // a name missing from the snapshot makes the indexer throw.
        if (retirementTasks is not null) return ReadRetirementTasks().Select(task => new TaskDefinition(task.Name, task.Xml, task.Sddl ?? throw Failure(), task.Enabled, retirementTasks[task.Name].Identity.AppPath)).ToArray();
        var definitions = new List<TaskDefinition>();
        // Registry branch: both the broker name and the launch name are tried for every reference.
        // Missing tasks are skipped, and only launch tasks get a path from the backend.
        foreach (var reference in registry.References)
            foreach (var name in new[] { TaskName(reference), LaunchTaskName(reference) })
            {
                var task = ReadTask(name);
                if (task is not null)
                {
                    var path = name == TaskName(reference) ? null : backend.ReadLaunchPath(reference);
                    // A task with no SDDL cannot be backed up, so it throws instead of producing a
                    // definition.
                    var definition = new TaskDefinition(name, task.Xml, task.Sddl ?? throw Failure(), task.Enabled, path);
                    RequireDefinition(definition, reference);
                    definitions.Add(definition);
                }
            }
        return [.. definitions];
    });
    /// <summary>
    /// Tasks already gone are skipped. Each present task is checked before fencing and again after,
    /// and it must end up disabled.
    /// </summary>
    internal void FenceDefinitions(TaskDefinition[] definitions) => Guard(() =>
    {
        foreach (var original in definitions)
        {
            RequireBoundDefinition(original);
            var task = ReadTask(original.Name);
            if (task is null) continue;
            RequireSameDefinition(original, task, imageAuthority);
            backend.MutateTask(original.Name, Fingerprint(task.Xml, task.Security), TaskMutation.Fence, false, 0);
            var fenced = ReadTask(original.Name) ?? throw Failure();
            RequireSameDefinition(original, fenced, imageAuthority);
            if (fenced.Enabled) throw Failure();
        }
    });
    internal void DeleteDefinitions(TaskDefinition[] definitions) => Guard(() =>
    {
        // Deletion requires the payload to be gone, no service process and no service
        // configuration left (null start mode).
        if (PayloadExists || ReadServicePid() != 0 || backend.ServiceStartMode is not null) throw Failure();
        foreach (var original in definitions)
        {
            RequireBoundDefinition(original);
            var task = ReadTask(original.Name);
            if (task is null) continue;
            RequireSameDefinition(original, task, imageAuthority);
            // An enabled task is never deleted. A broker task (null AppPath) also must have no
            // running instances, while a launch task may still have some.
            if (task.Enabled || original.AppPath is null && task.Instances.Length != 0) throw Failure();
            backend.DeleteDefinition(original);
            if (ReadTask(original.Name) is not null) throw Failure();
        }
    });
    internal void RestoreDefinitions(TaskDefinition[] definitions, Func<TaskDefinition, bool>? selectEnabled = null) => Guard(() =>
    {
        // Restoring recreates the tasks for the verified new installation, so it runs only with
        // trusted-execution authority (the backend's RestoreDefinition requires the same) and only
        // against a trusted image.
        if (imageAuthority != ImageAuthority.TrustedExecution) throw Failure();
        RequireTrustedImage();
        foreach (var original in definitions)
        {
            // Each original must belong to exactly one registry reference and match it before a
            // protected copy is built.
            var reference = DefinitionReference(original);
            var admittedAcl = NativeBackend.ParseRetirementAcl(original.Sddl);
            RequireRestoreOriginal(original, admittedAcl, reference, imagePath, backend.ResolveSid);
            // A null selectEnabled result keeps the original WasEnabled; otherwise the selected
            // value is written into the XML.
            var restore = ProtectedRestoreDefinition(original, admittedAcl, selectEnabled?.Invoke(original));
            RequireBoundDefinition(restore);
            var task = ReadTask(restore.Name);
            // A task that already exists must already equal the protected definition; a definition
            // that differs is rejected.
            if (task is not null) RequireSameDefinition(restore, task);
            backend.RestoreDefinition(restore);
            task = ReadTask(restore.Name) ?? throw Failure();
            RequireSameDefinition(restore, task);
            if (task.Enabled != restore.WasEnabled) throw Failure();
        }
    });
    /// <summary>
    /// Re-admits the original from its own XML and ACL, then requires the identity to match the
    /// reference. The expected AppPath is null for a broker, the image path for the windows_store
    /// channel, and the original AppPath otherwise.
    /// </summary>
    internal static void RequireRestoreOriginal(
        TaskDefinition original, Acl originalAcl, ServiceClientReference reference,
        string image, Func<string, string?>? resolveSid = null)
    {
        var identity = ServiceOwnedInstallationRetirement.AdmitTask(new TaskState(
            original.Name, original.Xml, originalAcl, original.WasEnabled,
            [], original.Sddl), image, resolveSid);
        var appPath = identity.Broker ? null : reference.Channel == "windows_store" ? image : original.AppPath;
        if (identity.UserSid != reference.UserSid
            || identity.InstallationId != reference.InstallationId
            || identity.Channel != reference.Channel || identity.AppPath != appPath
            || (identity.Broker
            ? original.AppPath is not null
            : original.AppPath is null
                || !ValidateLaunchXml(original.Xml, reference, image, original.AppPath, original.WasEnabled, resolveSid)))
            throw Failure();
    }
    /// <summary>
    /// Registry mode checks the definition against its reference. Retirement mode requires a
    /// snapshot entry with the same name, the same AppPath and the same XML-plus-ACL fingerprint,
    /// then re-admits it.
    /// </summary>
    private void RequireBoundDefinition(TaskDefinition definition)
    {
        if (retirementTasks is null) { RequireDefinition(definition, DefinitionReference(definition)); return; }
        if (!retirementTasks.TryGetValue(definition.Name, out var bound) || definition.AppPath != bound.Identity.AppPath
            || Fingerprint(definition.Xml, NativeBackend.ParseRetirementAcl(definition.Sddl)) != Fingerprint(bound.State.Xml, bound.State.Security))
            throw Failure();
        ServiceOwnedInstallationRetirement.AdmitTask(
            new TaskState(definition.Name, definition.Xml,
                NativeBackend.ParseRetirementAcl(definition.Sddl), definition.WasEnabled, [],
                definition.Sddl), imagePath, backend.ResolveSid);
    }
    /// <summary>
    /// SingleOrDefault throws if two references match the name; no match throws the exception from
    /// Failure().
    /// </summary>
    private ServiceClientReference DefinitionReference(TaskDefinition definition) =>
        registry.References.SingleOrDefault(reference =>
            definition.Name == TaskName(reference) || definition.Name == LaunchTaskName(reference))
        ?? throw Failure();
    /// <summary>
    /// Example: UserSid "S-1-5-21-1-2-3-1001" and InstallationId "abc" give
    /// "WelbeTec.Studio.S-1-5-21-1-2-3-1001.abc".
    /// </summary>
    internal static string LaunchTaskName(ServiceClientReference reference) =>
        "WelbeTec.Studio." + reference.UserSid + "." + reference.InstallationId;
    /// <summary>
    /// Both task kinds need an ACL valid for the reference's user. The TaskName task must have no
    /// AppPath and valid XML. Any other name must be the launch name, with an AppPath and valid
    /// launch XML.
    /// </summary>
    private void RequireDefinition(TaskDefinition definition, ServiceClientReference reference)
    {
        var acl = NativeBackend.ParseAcl(definition.Sddl);
        if (!ValidateAcl(acl, reference.UserSid) ||
            (definition.Name == TaskName(reference)
                ? definition.AppPath is not null || !ValidateXml(definition.Xml, reference, imagePath, definition.WasEnabled, backend.ResolveSid)
                : definition.Name != LaunchTaskName(reference) || definition.AppPath is null
                    || !ValidateLaunchXml(definition.Xml, reference, imagePath, definition.AppPath,
                        definition.WasEnabled, backend.ResolveSid)))
            throw Failure();
    }
    /// <summary>
    /// Identity is the task name plus a fingerprint of XML and parsed ACL. Retirement authority
    /// uses the retirement ACL parser and also applies the enabled-state rule.
    /// </summary>
    private static void RequireSameDefinition(
        TaskDefinition definition, TaskState state, ImageAuthority authority = ImageAuthority.TrustedExecution)
    {
        if (authority == ImageAuthority.OwnedRetirement)
            RequireRetirementEnabledState(state.Security, state.Enabled);
        var acl = authority == ImageAuthority.OwnedRetirement
            ? NativeBackend.ParseRetirementAcl(definition.Sddl)
            : NativeBackend.ParseAcl(definition.Sddl);
        if (definition.Name != state.Name || Fingerprint(definition.Xml, acl) != Fingerprint(state.Xml, state.Security)) throw Failure();
    }

    internal static void RequireRetirementEnabledState(Acl acl, bool enabled)
    {
        // When Entries is null the comparison is false, so only an enabled task with exactly eight
        // entries is rejected.
        if (enabled && acl.Entries?.Count == 8) throw Failure();
    }

    /// <summary>
    /// A null owner is passed on as an empty string.
    /// </summary>
    internal static bool IsFailedRestoreDefinition(TaskDefinition definition) =>
        !definition.WasEnabled && ServiceOwnedInstallationRetirement.IsFailedRestoreAcl(NativeBackend.ParseRetirementAcl(definition.Sddl), NativeBackend.ParseRetirementAcl(definition.Sddl).Owner ?? "");

    /// <summary>
    /// Replaces the task's security with a protected DACL. SY, BA and the owner get full access and
    /// LS gets the listed mask, with the owner and optional group copied from the admitted ACL.
    /// Example: owner "S-1-5-21-1-2-3-1001" and no group give "O:S-1-5-21-1-2-3-1001D:P(...)".
    /// </summary>
    internal static TaskDefinition ProtectedRestoreDefinition(
        TaskDefinition original, Acl admitted, bool? selectedEnabled = null)
    {
        var owner = admitted.Owner ?? throw Failure();
        if (!ValidateAcl(admitted, owner) && !ServiceOwnedInstallationRetirement.IsFailedRestoreAcl(admitted, owner)) throw Failure();
        var sddl = "O:" + owner + (admitted.Group is null ? "" : "G:" + admitted.Group)
            + "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;" + owner + ")(A;;0x1200a9;;;LS)";
        var document = ParseXml(original.Xml);
        XNamespace task = TaskNamespace;
        var info = document.Element(task + "RegistrationInfo") ?? throw Failure();
        var descriptor = info.Element(task + "SecurityDescriptor");
        // A SecurityDescriptor holding child elements is rejected rather than overwritten; a
        // text-only one is replaced, and a missing one is inserted as the first child.
        if (descriptor?.HasElements == true) throw Failure();
        if (descriptor is null) info.AddFirst(new XElement(task + "SecurityDescriptor", sddl));
        else descriptor.Value = sddl;
        if (selectedEnabled is { } enabled)
        {
            // Settings must exist only when an enabled state is being forced; otherwise the XML's
            // own Enabled value is kept.
            var settings = document.Element(task + "Settings") ?? throw Failure();
            var state = settings.Element(task + "Enabled");
            if (state is null) settings.Add(new XElement(task + "Enabled", enabled ? "true" : "false"));
            else state.Value = enabled ? "true" : "false";
        }
        return original with
        {
            Xml = document.ToString(SaveOptions.DisableFormatting),
            Sddl = sddl,
            WasEnabled = selectedEnabled ?? original.WasEnabled
        };
    }
    /// <summary>
    /// Owners are disposed in finally on every path. The image must be trusted only when some owner
    /// process was found, and the session lists are returned sorted.
    /// </summary>
    public ServiceImageBrokerTask[] DiscoverTasks() => Guard(() =>
    {
        Observe("image_discover_tasks");
        var states = ReadAllTasks();
        var owners = ScanOwners();
        try
        {
            if (owners.Length != 0) RequireTrustedImage();
            var sessions = MatchOwners(states, owners, ReadServicePid());
            return states.Select(t => new ServiceImageBrokerTask(t.Name,
                TaskUserSid(t.Name), Fingerprint(t.Xml, t.Security), t.Enabled,
                [.. sessions.GetValueOrDefault(t.Name, Array.Empty<int>()).Order()])).ToArray();
        }
        finally { DisposeOwners(owners); }
    });
    /// <summary>
    /// Ordinal name sets are compared. Normally the task list must equal the tasks present; with
    /// removed tasks allowed, the list may name tasks that are gone. Example: list {A,B} against
    /// present {A} passes only in that mode, but every present task must still be listed.
    /// </summary>
    public void ValidateTasks(ServiceImageBrokerTask[] tasks) => Guard(() =>
    {
        if (tasks.Length > MaximumItems) throw Failure();
        var states = ReadAllTasks();
        var stateNames = states.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        var taskNames = tasks.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        if (allowRemovedTasks ? !stateNames.IsSubsetOf(taskNames) : !stateNames.SetEquals(taskNames)) throw Failure();
        foreach (var task in tasks)
        {
            var state = states.SingleOrDefault(s => s.Name == task.Name);
            if (state is not null) RequireSame(task, state);
            else if (!allowRemovedTasks) throw Failure();
        }
    });
    /// <summary>
    /// Fence and Stop always ask for disabled; Restore asks for the task's recorded WasEnabled.
    /// </summary>
    public void Fence(ServiceImageBrokerTask task) => Apply(task, TaskMutation.Fence, false);
    public void Restore(ServiceImageBrokerTask task) => Apply(task, TaskMutation.Restore, task.WasEnabled);
    public void Stop(ServiceImageBrokerTask task) => Apply(task, TaskMutation.Stop, false);
    /// <summary>
    /// Requires the payload gone, a matching task state, the task disabled and no running
    /// instances, and the task must be gone afterwards. A missing task is fine only when removed
    /// tasks are allowed.
    /// </summary>
    public void Delete(ServiceImageBrokerTask task) => Guard(() =>
    {
        if (backend.PayloadExists) throw Failure();
        var state = ReadTask(task.Name);
        if (state is null) { if (allowRemovedTasks) return; throw Failure(); }
        RequireTaskState(state); RequireSame(task, state);
        if (state.Enabled || state.Instances.Length != 0) throw Failure();
        Observe("image_task_delete");
        backend.MutateTask(task.Name, task.DefinitionHash, TaskMutation.Delete, false, 0);
        if (ReadTask(task.Name) is not null) throw Failure();
    });
    /// <summary>
    /// Resume is refused under retirement authority and is never skipped for a missing task. Stop
    /// requires the task to be disabled already. After Resume or Restore, the enabled state must
    /// equal the one requested.
    /// </summary>
    private void Apply(ServiceImageBrokerTask task, TaskMutation mutation, bool enabled, int session = 0) => Guard(() =>
    {
        if (mutation == TaskMutation.Resume && imageAuthority == ImageAuthority.OwnedRetirement) throw Failure();
        if (ReadTask(task.Name) is null && allowRemovedTasks && mutation != TaskMutation.Resume) return;
        if (mutation == TaskMutation.Resume || backend.PayloadExists) RequireTrustedImage();
        var before = ReadRequired(task.Name); RequireSame(task, before);
        if (mutation == TaskMutation.Stop && before.Enabled) throw Failure();
        Observe(TaskAction(mutation));
        backend.MutateTask(task.Name, task.DefinitionHash, mutation, enabled, session);
        var after = ReadRequired(task.Name); RequireSame(task, after);
        if (mutation is TaskMutation.Resume or TaskMutation.Restore && after.Enabled != enabled) throw Failure();
    });
    /// <summary>
    /// Validates the list first, then checks that every session found for a task is among its
    /// RestartSessions. The first call keeps the owners and service pid. Later calls only verify
    /// that each current owner was held before, then dispose the new scan.
    /// </summary>
    public void CaptureOwners(ServiceImageBrokerTask[] tasks) => Guard(() =>
    {
        ValidateTasks(tasks);
        var owners = ScanOwners();
        try
        {
            if (owners.Length != 0) RequireTrustedImage();
            // With removed tasks allowed, tasks that no longer exist are left out before reading,
            // so ReadRequired only sees present ones.
            var states = tasks
                .Where(t => !allowRemovedTasks || ReadTask(t.Name) is not null)
                .Select(t => ReadRequired(t.Name)).ToArray();
            var servicePid = ReadServicePid();
            var sessions = MatchOwners(states, owners, servicePid);
            foreach (var task in tasks)
                if (sessions.GetValueOrDefault(task.Name, Array.Empty<int>())
                    .Except(task.RestartSessions).Any()) throw Failure();
            if (held.Length != 0)
            {
                if (owners.Any(owner => !held.Any(original =>
                    original.Pid == owner.Pid && original.Creation == owner.Creation))) throw Failure();
                DisposeOwners(owners);
            }
            else
            {
                held = owners; admittedServicePid = servicePid;
                // Only broker or service owners are recorded. A broker owner maps to the single
                // task whose ACL owner is its user SID and whose instances include it; none or
                // several matches make Single throw.
                admittedTasks = owners.Where(owner => ClassifyArguments(owner.Arguments) is "broker" or "service")
                    .ToDictionary(owner => (owner.Pid, owner.Creation),
                        owner => ClassifyArguments(owner.Arguments) == "service" ? null
                            : states.Single(task => task.Security.Owner == owner.UserSid
                                && task.Instances.Any(instance => MatchesInstance(owner, instance))).Name);
            }
            captured = true;
        }
        catch { DisposeOwners(owners); throw; }
    });
    public async Task StopServiceAsync(CancellationToken token)
    {
        // Stopping is only allowed after CaptureOwners has recorded the owners to compare against.
        if (!captured) throw Failure();
        Observe("image_service_stop");
        await stopService(token).ConfigureAwait(false);
    }
}
