/*
 * Checks, fences and ends the processes running the service image, and resumes per-user broker
 * tasks. Processes captured earlier in `held` are compared against fresh scans by
 * `SameGeneration`, so a reused PID or changed command line counts as an unknown owner.
 * `FenceOwnedService` and `ForceExitAsync` need `captured` to be set; `WaitForExitAsync` clears it
 * along with `held` and `admittedTasks` once every owner has gone. `MatchOwners` checks every
 * scanned process against the task states and the registry or retirement set. Any mismatch throws
 * `Failure()` rather than proceeding.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform
{
    /// <summary>
    /// Freezes the service start mode. It first re-checks, under whichever image authority applies,
    /// that no unadmitted service process could be running.
    /// </summary>
    public void FenceOwnedService() => Guard(() =>
    {
        if (!captured)
        {
            throw Failure();
        }
        var observed = ReadServicePid();
        // With no start mode the service is treated as not installed, so only a running PID would
        // be inconsistent and nothing is fenced.
        if (backend.ServiceStartMode is null)
        {
            if (observed != 0) throw Failure();
            return;
        }
        var original = originalServiceStartMode ?? throw Failure();
        if (backend.PayloadExists)
        {
            RequireTrustedImage();
        }
        else
        {
            // Without a payload only an owned retirement may fence, and only when nothing is held,
            // no service PID is reported and a fresh scan finds no owners.
            if (imageAuthority != ImageAuthority.OwnedRetirement ||
                observed != 0 || held.Length != 0)
            {
                throw Failure();
            }
            var current = ScanOwners();
            try
            {
                if (current.Length != 0) throw Failure();
            }
            finally
            {
                DisposeOwners(current);
            }
        }
        // A second PID read catches a service that started or changed between the first read and
        // the checks above.
        if (ReadServicePid() != observed)
        {
            throw Failure();
        }
        if (observed != 0 && observed != admittedServicePid)
        {
            throw Failure();
        }
        Observe("image_service_fence");
        backend.FenceServiceStartMode(original, admittedServicePid);
        // The fence is confirmed by reading the start mode back; it must now be 4.
        if (backend.ServiceStartMode != 4)
        {
            throw Failure();
        }
    });
    public Task WaitForExitAsync(CancellationToken token) => ObserveExitAsync(token, true);

    /// <summary>
    /// Polls every 100 ms until each held owner reports exit, then rescans so that no new owner has
    /// appeared meanwhile. The `release` flag decides whether the capture is dropped on success.
    /// </summary>
    private async Task ObserveExitAsync(CancellationToken token, bool release)
    {
        if (!captured) throw Failure();
        Observe("image_wait_exit");
        var deadline = Stopwatch.StartNew(); var complete = false;
        try
        {
            token.ThrowIfCancellationRequested();
            while (held.Any(owner => !owner.HasExited()))
            {
                token.ThrowIfCancellationRequested();
                // Exceeding `ExitDeadline` raises a lifecycle timeout directly rather than the
                // generic failure.
                if (deadline.Elapsed >= ExitDeadline) throw new ProvisioningException("replacement_failed", true, null, null, new ServiceLifecycleFailureDetail("timeout", "managed", null, null));
                await Task.Delay(100, token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            var remaining = ScanOwners();
            try { if (remaining.Length != 0) throw Failure(); }
            finally { DisposeOwners(remaining); }
            complete = true;
        }
        catch (Exception error) when (error is not OutOfMemoryException and not ProvisioningException and not OperationCanceledException)
        {
            throw Failure(error);
        }
        finally
        {
            // State is only released after a fully successful wait, so a timeout or cancellation
            // leaves `held` and `captured` intact for a later call.
            if (complete && release)
            {
                DisposeOwners(held);
                held = [];
                admittedTasks.Clear();
                captured = false;
            }
        }
    }

    public async Task ForceExitAsync(
        ServiceImageBrokerTask[] tasks,
        CancellationToken token)
    {
        try
        {
            await ForceOwnersAsync(tasks, token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException and not ProvisioningException and not OperationCanceledException)
        {
            throw Failure(error);
        }
    }

    /// <summary>
    /// Before terminating anything it proves the scan matches the capture, that every live held
    /// owner was admitted, and that every task involved is disabled.
    /// </summary>
    private async Task ForceOwnersAsync(
        ServiceImageBrokerTask[] tasks, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!captured) throw Failure();
        ValidateTasks(tasks);
        // When `allowRemovedTasks` is set, tasks that no longer exist are skipped instead of
        // failing `ReadRequired`.
        var states = tasks
            .Where(task => !allowRemovedTasks || ReadTask(task.Name) is not null)
            .Select(task => ReadRequired(task.Name)).ToArray();
        if (states.Any(state => state.Enabled)) throw Failure();
        RequireTrustedImage();
        var observedServicePid = ReadServicePid();
        if (observedServicePid != 0 && observedServicePid != admittedServicePid)
        {
            throw Failure();
        }
        var current = ScanOwners();
        try
        {
            foreach (var owner in current)
            {
                // Any process running the image that was not captured earlier blocks the force
                // exit.
                if (!held.Any(original => SameGeneration(original, owner))) throw Failure();
            }
            foreach (var owner in held.Where(o => !o.HasExited()))
            {
                // A live held owner missing from the scan is only accepted if it exited between
                // the two checks.
                if (!current.Any(scanned => SameGeneration(owner, scanned)) && !owner.HasExited()) throw Failure();
                // A non-null admitted task name must belong to a read task owned by the process
                // user. A null name is only valid for the service process: no arguments, the
                // admitted PID, SID S-1-5-19 and session 0.
                if (!admittedTasks.TryGetValue((owner.Pid, owner.Creation), out var expected) ||
                    !owner.CanTerminate ||
                    (expected is not null && !states.Any(
                        state => state.Name == expected &&
                            state.Security.Owner == owner.UserSid)) ||
                    (expected is null &&
                        (ClassifyArguments(owner.Arguments) is not "service" ||
                            owner.Pid != admittedServicePid ||
                            owner.UserSid != "S-1-5-19" ||
                            owner.Session != 0)))
                {
                    throw Failure();
                }
            }
            // A live service owner is fenced first, so the service cannot be restarted once it is
            // terminated.
            if (held.Any(owner => !owner.HasExited() &&
                ClassifyArguments(owner.Arguments) == "service"))
            {
                var original = originalServiceStartMode ?? throw Failure();
                Observe("image_service_fence");
                backend.FenceServiceStartMode(
                    original,
                    admittedServicePid);
                ValidateTasks(tasks);
                RequireTrustedImage();
                var fencedServicePid = ReadServicePid();
                // After fencing, the same checks are repeated. The scan must show no new owner and
                // must still show every live held owner.
                if (fencedServicePid != 0 &&
                    fencedServicePid != admittedServicePid ||
                    backend.ServiceStartMode != 4)
                    throw Failure();
                var afterFence = ScanOwners();
                try
                {
                    foreach (var owner in afterFence)
                    {
                        if (!held.Any(original => SameGeneration(
                            original, owner))) throw Failure();
                    }
                    if (held.Any(original => !original.HasExited() &&
                        !afterFence.Any(current => SameGeneration(original, current))))
                        throw Failure();
                }
                finally { DisposeOwners(afterFence); }
            }
            // Tasks and image are validated once more right before termination, since the fence
            // step may have taken time.
            ValidateTasks(tasks);
            RequireTrustedImage();
            token.ThrowIfCancellationRequested();
            foreach (var owner in held.Where(o => !o.HasExited()))
            {
                token.ThrowIfCancellationRequested();
                Observe("image_force_exit");
                backend.Terminate(owner);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException and not ProvisioningException and not OperationCanceledException)
        {
            throw Failure(error);
        }
        finally
        {
            DisposeOwners(current);
        }
        // The wait runs with release false, so the captured owners stay held after a forced exit.
        await ObserveExitAsync(token, false).ConfigureAwait(false);
    }
    /// <summary>
    /// Two snapshots denote the same process only if identity, session, image path
    /// (case-insensitive) and ordinal arguments all agree and the second snapshot's native and WMI
    /// creation times match.
    /// </summary>
    private static bool SameGeneration(Owner left, Owner right) => left.Pid == right.Pid && left.Creation == right.Creation && left.UserSid == right.UserSid && left.Session == right.Session && string.Equals(left.ImagePath, right.ImagePath, StringComparison.OrdinalIgnoreCase) && left.Arguments.SequenceEqual(right.Arguments, StringComparer.Ordinal) && CreationMatches(right.Creation, right.WmiCreation);
    /// <summary>
    /// Restarts a broker task for one session only when the task was enabled before, still matches
    /// its recorded definition, and the user is interactive with the preference enabled.
    /// </summary>
    public void Resume(ServiceImageBrokerTask task, int session) => Guard(() =>
    {
        if (imageAuthority == ImageAuthority.OwnedRetirement)
        {
            throw Failure();
        }
        if (!task.WasEnabled || !task.RestartSessions.Contains(session) || !backend.PayloadExists) return;
        if (allowRemovedTasks && ReadTask(task.Name) is null) return;
        // `RequireSame` compares name, owner SID and definition hash against the expected task
        // before anything is resumed.
        RequireSame(task, ReadRequired(task.Name));
        if (!ReadRequired(task.Name).Enabled || !backend.IsInteractiveUser(task.UserSid, session) ||
            !backend.HasEnabledPreference(task.UserSid, registry.References)) return;
        var owners = ScanOwners();
        try
        {
            // `MatchOwners` is called only to validate every running owner; an unexpected process
            // throws before the resume.
            MatchOwners(ReadAllTasks(), owners, ReadServicePid());
            // A broker already running for this user and session makes the resume unnecessary.
            if (owners.Any(owner => owner.UserSid == task.UserSid && owner.Session == session &&
                ClassifyArguments(owner.Arguments) == "broker")) return;
        }
        finally { DisposeOwners(owners); }
        // Interactivity and preference are read again because the owner scan may have taken time.
        if (!backend.IsInteractiveUser(task.UserSid, session) || !backend.HasEnabledPreference(task.UserSid, registry.References)) return;
        Apply(task, TaskMutation.Resume, true, session);
    });
    public void Dispose() { DisposeOwners(held); held = []; backend.Dispose(); }
    private TaskState? ReadTask(string name) { Observe("image_task_read"); return backend.ReadTask(name); }
    private Owner[] ScanOwners() { Observe("image_capture_owners"); return backend.CaptureOwners(); }
    private int ReadServicePid() { Observe("image_scm_status"); return backend.CurrentServicePid(); }
    /// <summary>
    /// Owned retirement requires the backend's ownership check; every other authority requires the
    /// trust check.
    /// </summary>
    private void RequireTrustedImage()
    {
        if (imageAuthority == ImageAuthority.OwnedRetirement)
        {
            Observe("image_ownership");
            backend.RequireOwnedImage();
            return;
        }
        Observe("image_trust");
        backend.RequireTrustedImage();
    }
    /// <summary>
    /// Maps each mutation to its observation label; any value not listed is labelled as a delete.
    /// </summary>
    private static string TaskAction(TaskMutation mutation) => mutation switch
    {
        TaskMutation.Fence => "image_task_fence",
        TaskMutation.Stop => "image_task_stop",
        TaskMutation.Restore => "image_task_restore",
        TaskMutation.Resume => "image_task_resume",
        _ => "image_task_delete"
    };

    /// <summary>
    /// Rejects more than `MaximumItems` tasks or duplicate names (ordinal), then validates each
    /// task against its expected retirement record.
    /// </summary>
    private TaskState[] ReadRetirementTasks()
    {
        var tasks = backend.ReadRetirementTasks();
        if (tasks.Length > MaximumItems ||
            tasks.Select(static task => task.Name).Distinct(StringComparer.Ordinal).Count() != tasks.Length)
            throw Failure();
        foreach (var task in tasks)
        {
            RequireTaskState(task);
        }
        return tasks;
    }

    /// <summary>
    /// The user SID comes from the retirement records when they exist, otherwise from the single
    /// matching registry reference.
    /// </summary>
    private string TaskUserSid(string name)
    {
        if (retirementTasks is not null)
        {
            if (!retirementTasks.TryGetValue(name, out var task)) throw Failure();
            return task.Identity.UserSid;
        }
        return Reference(name).UserSid;
    }

    private void RequireTaskState(TaskState state)
    {
        if (retirementTasks is null)
        {
            RequireState(state, Reference(state.Name));
            return;
        }
        // In retirement mode the task must be known, admit to the same identity and have a
        // fingerprint equal to the recorded XML and security.
        if (!retirementTasks.TryGetValue(state.Name, out var expected) ||
            ServiceOwnedInstallationRetirement.AdmitTask(
                state, imagePath, backend.ResolveSid) != expected.Identity ||
            Fingerprint(state.Xml, state.Security) !=
                Fingerprint(expected.State.Xml, expected.State.Security))
            throw Failure();
    }

    /// <summary>
    /// In retirement mode only tasks whose identity is marked as broker are returned. Otherwise
    /// each registry reference is read, and missing tasks are skipped rather than failing.
    /// </summary>
    private TaskState[] ReadAllTasks()
    {
        if (retirementTasks is not null)
        {
            return ReadRetirementTasks()
                .Where(task => retirementTasks[task.Name].Identity.Broker).ToArray();
        }
        if (registry.References.Length > MaximumItems) throw Failure();
        var result = new List<TaskState>();
        foreach (var reference in registry.References)
        {
            var name = TaskName(reference);
            var state = ReadTask(name);
            if (state is not null)
            {
                RequireState(state, reference);
                result.Add(state);
            }
        }
        // The image check runs only when a task was found and the payload exists.
        if (result.Count != 0 && backend.PayloadExists) RequireTrustedImage();
        return [.. result];
    }
    private TaskState ReadRequired(string name)
    {
        var state = ReadTask(name) ?? throw Failure();
        RequireTaskState(state);
        return state;
    }
    /// <summary>
    /// `SingleOrDefault` throws when two references produce the same task name; no match throws
    /// `Failure`.
    /// </summary>
    private ServiceClientReference Reference(string name) => registry.References.SingleOrDefault(r => TaskName(r) == name) ?? throw Failure();
    /// <summary>
    /// The name joins the fixed prefix, the user SID and the installation id with dots.
    /// </summary>
    internal static string TaskName(ServiceClientReference reference) => $"WelbeTec.Studio.Broker.{reference.UserSid}.{reference.InstallationId}";
    private void RequireState(TaskState state, ServiceClientReference reference)
    {
        // Each instance needs a unique non-empty id, a positive engine PID, a non-zero engine
        // creation time, a positive session and the reference's user SID. The XML and ACL must
        // also validate.
        if (state.Name != TaskName(reference) || state.Instances.Length > MaximumItems || state.Instances.Select(i => i.Id).Distinct().Count() != state.Instances.Length || state.Instances.Any(i => i.Id == Guid.Empty || i.EnginePid <= 0 || i.EngineCreation == 0 || i.Session <= 0 || i.UserSid != reference.UserSid) || !ValidateXml(state.Xml, reference, imagePath, state.Enabled, backend.ResolveSid) || !ValidateAcl(state.Security, reference.UserSid)) throw Failure();
    }
    private static void RequireSame(ServiceImageBrokerTask expected, TaskState actual)
    {
        if (expected.Name != actual.Name || expected.UserSid != actual.Security.Owner || !string.Equals(expected.DefinitionHash, Fingerprint(actual.Xml, actual.Security), StringComparison.Ordinal)) throw Failure();
    }
    /// <summary>
    /// Validates every scanned owner and returns, per task name, the distinct sessions where a
    /// matching broker runs. Those sessions are the ones a restart would target.
    /// </summary>
    private Dictionary<string, int[]> MatchOwners(TaskState[] tasks, Owner[] owners, int servicePid)
    {
        Observe("image_owner_admit");
        // PIDs must be unique, so one process cannot be counted twice.
        if (owners.Length > MaximumItems || owners.Select(p => p.Pid).Distinct().Count() != owners.Length) throw Failure();
        var restarts = tasks.ToDictionary(t => t.Name, _ => new List<int>(), StringComparer.Ordinal);
        var activationNames = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Each user SID with a running task instance starts out with that task's name. The check
        // after the loop then fails if one user ends up tied to more than one task.
        foreach (var task in tasks.Where(task => task.Instances.Length != 0))
            activationNames.TryAdd(TaskUserSid(task.Name), []);
        foreach (var task in tasks.Where(task => task.Instances.Length != 0))
            activationNames[TaskUserSid(task.Name)].Add(task.Name);
        foreach (var owner in owners)
        {
            if (!string.Equals(owner.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase) || owner.Pid <= 0 || owner.Creation == 0 || !CreationMatches(owner.Creation, owner.WmiCreation))
                throw Failure();
            var kind = ClassifyArguments(owner.Arguments);
            if (kind == "service")
            {
                if (owner.Pid != servicePid || owner.Session != 0 || owner.UserSid != "S-1-5-19") throw Failure();
                continue;
            }
            // Non-service owners must be in an interactive session and belong to a known user;
            // activation processes need nothing further.
            if (owner.Session <= 0 || (retirementTasks is null
                    ? !registry.References.Any(r => r.UserSid == owner.UserSid)
                    : !retirementTasks.Values.Any(
                        task => task.Identity.UserSid == owner.UserSid))) throw Failure();
            if (kind == "activation") continue;
            if (kind != "broker") throw Failure();
            // A broker must match exactly one task owned by its user; zero or several matches
            // fail.
            var matches = tasks.Where(t => t.Security.Owner == owner.UserSid && t.Instances.Any(i => MatchesInstance(owner, i))).ToArray();
            if (matches.Length != 1) throw Failure();
            var task = matches[0];
            if (!activationNames.TryGetValue(owner.UserSid, out var names)) activationNames.Add(owner.UserSid, names = []);
            names.Add(task.Name);
            restarts[task.Name].Add(owner.Session);
        }
        if (activationNames.Values.Any(names => names.Count > 1)) throw Failure();
        return restarts.ToDictionary(t => t.Key, t => t.Value.Distinct().ToArray(), StringComparer.Ordinal);
    }
    /// <summary>
    /// An owner matches either as the engine itself (same PID and creation) or as a child of the
    /// engine PID created no earlier than the engine.
    /// </summary>
    internal static bool MatchesInstance(Owner owner, Instance instance) => owner.UserSid == instance.UserSid && owner.Session == instance.Session && ((owner.Pid == instance.EnginePid && owner.Creation == instance.EngineCreation) || (owner.Pid != instance.EnginePid && owner.ParentPid == instance.EnginePid && instance.EngineCreation <= owner.Creation));
    /// <summary>
    /// Both times must be non-zero, and they are compared after integer division by 10. For
    /// example, 1234567 and 1234561 both give 123456 and match, while 1234569 and 1234570 give
    /// 123456 and 123457 and do not.
    /// </summary>
    internal static bool CreationMatches(ulong native, ulong wmi) => native != 0 && wmi != 0 && native / 10UL == wmi / 10UL;
    /// <summary>
    /// No arguments means the service process. A single broker or store argument means broker or
    /// activation, and anything else yields null.
    /// </summary>
    internal static string? ClassifyArguments(string[] arguments) => arguments.Length == 0 ? "service" : arguments.Length == 1 && arguments[0] == BrokerArgument ? "broker" : arguments.Length == 1 && arguments[0] == StoreArgument ? "activation" : null;
}
