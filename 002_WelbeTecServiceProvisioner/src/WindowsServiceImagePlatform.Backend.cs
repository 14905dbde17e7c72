using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    /// <summary>
    /// Runs an action on one task looked up by name, and releases it. A task that is not there is
    /// a failure when required, and otherwise the default value without running the action.
    /// </summary>
    internal static T WithTaskLookup<T>(Func<object> lookup, bool required, Func<object, T> action, Action<object> release)
    {
        object task;
        try
        {
            task = lookup();
        }
        catch (Exception exception) when (IsTaskNotFound(exception))
        {
            if (required) throw Failure(exception);
            return default!;
        }
        try
        {
            return action(task);
        }
        finally
        {
            release(task);
        }
    }

    // Task Scheduler answers a lookup of an absent task with ERROR_FILE_NOT_FOUND.
    private static bool IsTaskNotFound(Exception exception) =>
        exception is FileNotFoundException || exception.HResult == unchecked((int)0x80070002);

    /// <summary>
    /// Enumerates WMI rows one at a time through a variant source; each row passes to the reader,
    /// which releases it. Disposing the enumerator releases the source.
    /// </summary>
    internal sealed class ImageWmiVariantEnumerator(IImageWmiVariantSource source, Action<object> release) : IEnumerator, IDisposable
    {
        private object? current;

        public object Current => current ?? throw new InvalidOperationException();

        public bool MoveNext()
        {
            var values = new object[1];
            var result = source.Next(values, out var fetched);
            if (result < 0)
            {
                // A row fetched by a call that still failed is released rather than leaked.
                if (fetched > 0 && values[0] is not null) release(values[0]);
                throw Marshal.GetExceptionForHR(result) ?? new COMException(null, result);
            }
            current = fetched == 0 ? null : values[0];
            return fetched != 0;
        }

        public void Reset() => throw new NotSupportedException();

        public void Dispose() => source.Dispose();
    }

    /// <summary>
    /// The native WMI row enumerator (IEnumVARIANT) behind a row set.
    /// </summary>
    private sealed class NativeImageWmiVariantSource(object enumVariant) : IImageWmiVariantSource
    {
        public int Next(object[] values, out uint fetched) => ((IFixedEnumVariant)enumVariant).Next(1, values, out fetched);

        public void Dispose() => NativeBackend.Release(enumVariant);
    }

    private sealed partial class NativeImageWmiTransport
    {
        public void Release(object value) => NativeBackend.Release(value);
    }

    private sealed record ServiceState(int Pid, bool Running, ServiceConfiguration? Configuration);

    private sealed class NativeServiceHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        internal NativeServiceHandle(IntPtr handle) : this() => SetHandle(handle);

        protected override bool ReleaseHandle() => CloseServiceHandle(handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
    }

    /// <summary>
    /// What the native backend learned of one process from its own handle: creation time, token
    /// user, session and image. Transfer hands the handle on to a longer-lived owner.
    /// </summary>
    private sealed class ProcessIdentity(SafeProcessHandle handle, ulong creation, string sid, int session, string path) : IDisposable
    {
        private SafeProcessHandle? handle = handle;
        internal ulong Creation { get; } = creation;
        internal string Sid { get; } = sid;
        internal int Session { get; } = session;
        internal string Path { get; } = path;
        internal SafeProcessHandle Handle => handle ?? throw new ObjectDisposedException(nameof(ProcessIdentity));

        internal SafeProcessHandle Transfer()
        {
            var transferred = Handle;
            handle = null;
            return transferred;
        }

        public void Dispose() => handle?.Dispose();
    }

    private sealed partial class NativeBackend
    {
        private static string Root => ServicePaths.Root;
        private readonly string image;
        private readonly IReadOnlyCollection<string> approvedThumbprints;
        private readonly Action<string>? onAction;

        internal NativeBackend(string image, IReadOnlyCollection<string> approvedThumbprints, Action<string>? onAction, ImageAuthority authority)
        {
            this.image = image;
            this.approvedThumbprints = approvedThumbprints;
            this.onAction = onAction;
            this.authority = authority;
        }

        private void Observe(string action) => ServiceLifecycleDiagnostics.Observe(onAction, action);

        public bool PayloadExists => File.Exists(image);

        public void RequireTrustedImage()
        {
            Observe("image_trust");
            SecurityVerifier.RequireTrustedInstalledServiceImage(image, approvedThumbprints);
        }

        public TaskState ReadTask(string name) => WithTask(name, false, task => Snapshot(task, name));

        /// <summary>
        /// Changes one task, only while its definition and security still have the fingerprint
        /// the caller checked: fence (disable), stop its instances, restore or set its enabled
        /// state, run it in a session, or delete it.
        /// </summary>
        public void MutateTask(string name, string fingerprint, TaskMutation mutation, bool enabled, int session)
        {
            if (mutation == TaskMutation.Delete)
            {
                DeleteTask(name, fingerprint);
                return;
            }
            WithTask(name, true, task =>
            {
                var state = Snapshot(task, name);
                if (Fingerprint(state.Xml, state.Security) != fingerprint) throw Failure();
                if (ApplyEnabledMutation(task, mutation, state.Enabled, enabled)) return true;
                switch (mutation)
                {
                    case TaskMutation.Fence:
                        Observe("image_task_fence");
                        if (state.Enabled) ((dynamic)task).Enabled = false;
                        break;
                    case TaskMutation.Stop:
                        Observe("image_task_stop");
                        RequireStopResult(((IRegisteredTaskStop)task).Stop(0));
                        break;
                    case TaskMutation.Resume:
                        Observe("image_task_resume");
                        if (session <= 0) throw Failure();
                        // TASK_RUN_USE_SESSION_ID (4) starts the task in the given session.
                        RequireStopResult(((IRegisteredTaskStop)task).RunEx(null, 4, session, 0, out var instance));
                        if (instance != 0) Marshal.Release(instance);
                        break;
                    default:
                        throw Failure();
                }
                return true;
            });
        }

        public bool IsInteractiveUser(string sid, int session) =>
            session > 0 && string.Equals(WindowsSessionUsers.SessionUserSid(session), sid, StringComparison.OrdinalIgnoreCase);

        public bool HasEnabledPreference(string sid, ServiceClientReference[] references)
        {
            var file = Path.Combine(Root, "runtime", "studio-state-v1.json");
            if (!File.Exists(file)) return false;
            WindowsServiceStorageAcl.VerifyFile(file, Array.Empty<string>(), true);
            return HasEnabledPreferenceBytes(File.ReadAllBytes(file), sid, references);
        }

        public string ResolveSid(string account) =>
            ((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value;

        /// <summary>
        /// Every task of the installation in the root folder, hidden ones too: the studio launch
        /// and broker tasks, whose names all start with "WelbeTec.Studio.", each read as ReadTask
        /// reads one (XML, security and instances). More than MaximumItems is a failure.
        /// </summary>
        public TaskState[] ReadRetirementTasks()
        {
            var states = new List<TaskState>();
            WithFolder(folder =>
            {
                dynamic? tasks = null;
                try
                {
                    // TASK_ENUM_HIDDEN (1) lists hidden tasks as well.
                    tasks = folder.GetTasks(1);
                    int count = (int)tasks.Count;
                    // Task Scheduler collections are 1-based.
                    for (int index = 1; index <= count; index++)
                    {
                        dynamic? task = null;
                        try
                        {
                            task = tasks[index];
                            string name = (string)task.Name;
                            if (!name.StartsWith("WelbeTec.Studio.", StringComparison.Ordinal)) continue;
                            if (states.Count == MaximumItems) throw Failure();
                            states.Add(Snapshot(task, name));
                        }
                        finally
                        {
                            Release(task);
                        }
                    }
                }
                finally
                {
                    Release(tasks);
                }
            });
            return [.. states];
        }

        /// <summary>
        /// An owned retirement admits the installed image by where it stands, as the rest of the
        /// owned tree, not by its signer: an ordinary file inside the product root that only
        /// SYSTEM, Administrators or the service account own or may change.
        /// </summary>
        public void RequireOwnedImage() => MachineProvisioning.VerifyOwnedEntry(MachineProvisioning.Root, image, false);

        /// <summary>
        /// Disables the service's start while the admitted service process is stopped, so that
        /// SCM cannot start it again: only while the start mode is still the original one (or
        /// already fenced) and the service runs no process but the admitted one.
        /// </summary>
        public void FenceServiceStartMode(int mode, int admittedPid) =>
            ChangeServiceStartMode(4, service => (service.Configuration!.StartMode == mode || service.Configuration.StartMode == 4) &&
                (service.Pid == 0 || service.Pid == admittedPid));

        /// <summary>
        /// Sets the service's start mode back to the one recorded before the quiescence while the
        /// service still holds the fence's mode 4, so a start mode set since by the operation stays.
        /// </summary>
        public void RestoreServiceStartMode(int mode) => ChangeServiceStartMode(mode, _ => true, fencedOnly: true);

        /// <summary>
        /// Changes only the start mode of the registered service through SCM, when the service
        /// as read first is admitted, and proves afterwards that nothing else changed.
        /// </summary>
        private void ChangeServiceStartMode(int mode, Func<ServiceState, bool> admit, bool fencedOnly = false)
        {
            Observe("image_scm_open");
            using var manager = new NativeServiceHandle(OpenSCManagerW(null, null, 1u));
            if (manager.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            // SERVICE_QUERY_CONFIG (1), SERVICE_CHANGE_CONFIG (2) and SERVICE_QUERY_STATUS (4).
            using var service = new NativeServiceHandle(OpenServiceW(manager, "WelbeTecService", 7u));
            if (service.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            var before = ReadService(service);
            if (before.Configuration is not { } configuration || !admit(before)) throw Failure();
            if (fencedOnly && configuration.StartMode != 4) return;
            if (configuration.StartMode != mode &&
                !ChangeServiceConfigW(service, ServiceNoChange, (uint)mode, ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            RequireStartOnlyChange(configuration, ReadService(service).Configuration ?? throw Failure(), mode);
        }

        /// <summary>
        /// Terminates an owner through the handle its capture opened with the right to terminate,
        /// so a reused process id is never hit. An owner that has exited meanwhile is done.
        /// </summary>
        public void Terminate(Owner owner)
        {
            if (!owner.CanTerminate || owner.Lease is not SafeProcessHandle handle) throw Failure();
            if (TerminateProcess(handle, 1)) return;
            var error = Marshal.GetLastWin32Error();
            if (!HasExited(handle)) throw new Win32Exception(error);
        }

        public void Dispose()
        {
            // Every COM object and handle is released by the call that opened it; the backend
            // keeps none between calls.
        }

        /// <summary>
        /// Releases a COM object at once; anything else is left to the runtime.
        /// </summary>
        internal static void Release(object? value)
        {
            if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }

        /// <summary>
        /// Opens the process and reads its identity. The required form also asks for the right to
        /// terminate it; either throws the Windows error when the process cannot be opened.
        /// </summary>
        private static ProcessIdentity OpenIdentity(int pid, bool required)
        {
            var handle = NativeProcesses.Open((uint)pid, NativeProcesses.QueryLimitedInformation | NativeProcesses.Synchronize | (required ? NativeProcesses.Terminate : 0));
            try
            {
                return new ProcessIdentity(handle, ulong.Parse(NativeProcesses.CreationId(handle)), NativeProcesses.TokenUserSid(handle),
                    NativeProcesses.SessionId((uint)pid), NativeProcesses.ImagePath(handle));
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        private static bool HasExited(SafeProcessHandle handle) => NativeProcesses.HasExited(handle);

        /// <summary>
        /// Reads a WMI CIM_DATETIME (yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes)
        /// as a FILETIME, so it compares with the native creation time to the microsecond.
        /// </summary>
        private static bool TryParseWmiCreation(string text, out ulong creation)
        {
            creation = 0;
            if (text.Length != 25 || text[14] != '.' || text[21] is not ('+' or '-') ||
                !DateTime.TryParseExact(text[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local) ||
                !int.TryParse(text[22..], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
            {
                return false;
            }
            var offset = TimeSpan.FromMinutes(text[21] == '-' ? -minutes : minutes);
            if (offset.Duration() > TimeSpan.FromHours(14)) return false;
            var fileTime = new DateTimeOffset(local, offset).ToFileTime();
            if (fileTime <= 0) return false;
            creation = (ulong)fileTime;
            return true;
        }

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenServiceW(NativeServiceHandle manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryServiceConfigW(NativeServiceHandle service, IntPtr buffer, uint bufferSize, out uint bytesNeeded);

        private const uint ServiceNoChange = 0xFFFFFFFF;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfigW(NativeServiceHandle service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password, string? displayName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(NativeServiceHandle service, int infoLevel, out ServiceStatus status, int bufferSize, out int bytesNeeded);
    }
}
