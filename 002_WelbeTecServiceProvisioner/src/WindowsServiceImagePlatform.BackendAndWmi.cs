/*
 * Reads the service executable's process rows through the WMI scripting COM objects and hands each
 * row to a callback, next to the backend contract the platform uses for tasks, process owners and
 * the service start mode. ImageWmiReader activates a locator, connects, runs a fixed query and
 * walks its enumerator, wrapping each row in an ImageWmiRow whose fields are read through the
 * transport only when asked for. Every COM object it acquires is released in finally blocks, in
 * reverse order of acquisition. Diagnostic callbacks mark each step, and EnumerationStep records
 * which enumerator call was running when a failure arose.
 */
using System.ComponentModel;
using System.Collections;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    internal sealed record Owner(int Pid, ulong Creation, string ImagePath, string UserSid, int Session, string[] Arguments, int ParentPid, ulong WmiCreation, IDisposable Lease, Func<bool> HasExited, bool CanTerminate = false);

    internal sealed record ServiceConfiguration(uint Type, int StartMode, uint ErrorControl, string Binary, string Account, string Group, uint Tag, string Dependencies, string DisplayName);

    internal interface IBackend : IDisposable
    {
        bool PayloadExists { get; }
        bool ServiceWasRunning { get; }
        void RequireTrustedImage();
        TaskState ReadTask(string name);
        void MutateTask(string name, string fingerprint, TaskMutation mutation, bool enabled, int session);
        Owner[] CaptureOwners();
        int CurrentServicePid();
        bool IsInteractiveUser(string sid, int session);
        bool HasEnabledPreference(string sid, ServiceClientReference[] references);
        string ResolveSid(string account);
        /// <summary>
        /// Members from here on have default bodies, so a backend that does not override them
        /// reports no start mode, and its fencing, termination, image and definition calls throw
        /// replacement_failed or the Failure() exception.
        /// </summary>
        int? ServiceStartMode => null;
        void FenceServiceStartMode(int mode, int admittedPid) => throw new ProvisioningException("replacement_failed", false);
        void RestoreServiceStartMode(int mode) => throw new ProvisioningException("replacement_failed", false);
        void RequireOwnedImage() => throw new ProvisioningException("replacement_failed", false);
        TaskState[] ReadRetirementTasks() => throw Failure();
        void Terminate(Owner owner) => throw new ProvisioningException("replacement_failed", false);
        string ReadLaunchPath(ServiceClientReference reference) => throw Failure();
        void DeleteDefinition(TaskDefinition definition) => throw Failure();
        void RestoreDefinition(TaskDefinition definition) => throw Failure();
    }

    /// <summary>
    /// Holds one raw WMI row and reads each field through the transport on every property access;
    /// nothing is cached, so each read goes back to the COM object.
    /// </summary>
    internal sealed class ImageWmiRow
    {
        private object value;
        private IImageWmiTransport transport;
        private Action<string>? onAction;

        public ImageWmiRow(object value, IImageWmiTransport transport, Action<string>? onAction)
        {
            this.value = value;
            this.transport = transport;
            this.onAction = onAction;
        }

        private void Observe(string action)
        {
            ServiceLifecycleDiagnostics.Observe(onAction, action);
        }

        internal int ProcessId
        {
            get
            {
                Observe("image_wmi_pid_read");
                object raw = transport.ReadProcessId(value);
                Observe("image_wmi_pid_convert");
                // Converting through dynamic works only if raw is a boxed uint; any other type
                // throws at runtime. The checked cast then rejects values above int.MaxValue, so a
                // raw 4294967295 throws OverflowException rather than becoming -1.
                return checked((int)(uint)(dynamic)raw);
            }
        }

        internal int ParentProcessId
        {
            get
            {
                Observe("image_wmi_parent_read");
                object raw = transport.ReadParentProcessId(value);
                Observe("image_wmi_parent_convert");
                return checked((int)(uint)(dynamic)raw);
            }
        }

        internal string CommandLine
        {
            get
            {
                Observe("image_wmi_command_read");
                object raw = transport.ReadCommandLine(value);
                Observe("image_wmi_command_convert");
                // A null raw value comes back as null, while a non-string value throws at runtime.
                return (string)(dynamic)raw;
            }
        }

        internal string CreationDate
        {
            get
            {
                Observe("image_wmi_creation_read");
                object raw = transport.ReadCreationDate(value);
                Observe("image_wmi_creation_convert");
                return (string)(dynamic)raw;
            }
        }
    }

    /// <summary>
    /// Drives one full scan per ReadFixedWmiRows call; EnumerationStep is reset at the start of
    /// each call, so it reflects only the latest scan.
    /// </summary>
    internal sealed class ImageWmiReader
    {
        private IImageWmiTransport transport;
        private Action<string>? onAction;

        public ImageWmiReader(IImageWmiTransport transport, Action<string>? onAction = null)
        {
            this.transport = transport;
            this.onAction = onAction;
        }

        internal ImageWmiReader(Action<string>? onAction = null) : this(new NativeImageWmiTransport(), onAction)
        {
        }

        internal ImageWmiEnumerationStep EnumerationStep { get; private set; }

        private void Observe(string action)
        {
            ServiceLifecycleDiagnostics.Observe(onAction, action);
        }

        /// <summary>
        /// acceptRow runs synchronously for each row, and the wrapper it receives stays usable only
        /// until that row is released right after the callback returns.
        /// </summary>
        internal void ReadFixedWmiRows(Action<ImageWmiRow> acceptRow)
        {
            EnumerationStep = ImageWmiEnumerationStep.None;
            object? locator = null;
            object? services = null;
            object? rows = null;
            IEnumerator? enumerator = null;
            Exception? pending = null;
            try
            {
                Observe("image_wmi_scan");
                Observe("image_wmi_activate");
                locator = transport.Activate();
                Observe("image_wmi_connect");
                services = transport.Connect(locator);
                Observe("image_wmi_query");
                rows = transport.Query(services);
                Observe("image_wmi_enumerate");
                // EnumerationStep is set before each enumerator call, so a caller catching the
                // exception can tell whether acquiring the enumerator, MoveNext or Current failed.
                EnumerationStep = ImageWmiEnumerationStep.Acquire;
                enumerator = transport.GetEnumerator(rows);
                int rowCount = 0;
                while (true)
                {
                    Observe("image_wmi_enumerate");
                    EnumerationStep = ImageWmiEnumerationStep.Advance;
                    if (!enumerator.MoveNext())
                        break;
                    EnumerationStep = ImageWmiEnumerationStep.Current;
                    object value = enumerator.Current;
                    // Reset once Current succeeds, so failures in the callback or the bound check
                    // are not charged to the enumerator.
                    EnumerationStep = ImageWmiEnumerationStep.None;
                    Exception? primary = null;
                    try
                    {
                        Observe("image_wmi_project");
                        // The counter is bumped before the check, so rows 1 to 128 are accepted
                        // and the 129th throws bound_limit. That row was already fetched and is
                        // still released by the finally below.
                        if (++rowCount > 128)
                            throw new ProvisioningException("replacement_failed", true, null, null, new ServiceLifecycleFailureDetail("bound_limit", "managed", null, null));
                        acceptRow(new ImageWmiRow(value, transport, onAction));
                    }
                    catch (Exception exception)
                    {
                        // Recording the exception lets Cleanup know a failure is already
                        // propagating, so a release error cannot replace it.
                        primary = exception;
                        throw;
                    }
                    finally { Cleanup(primary, () => transport.Release(value)); }
                }
            }
            catch (Exception exception)
            {
                pending = exception;
                throw;
            }
            finally
            {
                // Release runs enumerator, rows, services, locator, the reverse of acquisition.
                // Objects never acquired are null and their actions are skipped.
                Exception? cleanupPrimary = pending;
                Cleanup(cleanupPrimary,
                    enumerator is IDisposable disposable ? new Action(disposable.Dispose) : null,
                    rows is null ? null : () => transport.Release(rows),
                    services is null ? null : () => transport.Release(services),
                    locator is null ? null : () => transport.Release(locator));
            }
        }

        /// <summary>
        /// Runs every action even after one fails and keeps only the first failure. That failure is
        /// rethrown only when no primary exception is already propagating, so release errors never
        /// mask the original error.
        /// </summary>
        private void Cleanup(Exception? primary, params Action?[] actions)
        {
            Exception? cleanup = primary;
            foreach (Action? action in actions)
            {
                if (action is null) continue;
                if (cleanup is null)
                {
                    // Once any error is known, later actions emit no release diagnostic and leave
                    // EnumerationStep as it is, so the step of the first failure is preserved.
                    EnumerationStep = ImageWmiEnumerationStep.None;
                    Observe("image_wmi_release");
                }
                try { action(); }
                catch (Exception exception) { cleanup ??= exception; }
            }
            if (primary is null && cleanup is not null)
                ExceptionDispatchInfo.Capture(cleanup).Throw();
        }
    }

    private sealed partial class NativeImageWmiTransport : IImageWmiTransport, IImageWmiPropertyTransport
    {
        /// <summary>
        /// The query filters by image name on the WMI side, so only processes of the service
        /// executable are returned.
        /// </summary>
        private const string FixedQuery = "SELECT ProcessId,ParentProcessId,CommandLine,CreationDate FROM Win32_Process WHERE Name='WelbeTec.Service.exe'";

        /// <summary>
        /// A missing ProgID registration, or a null instance, throws Failure() rather than
        /// returning null.
        /// </summary>
        public object Activate() => Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator") ?? throw Failure()) ?? throw Failure();
        /// <summary>
        /// Connects to the local machine ('.') in the root\cimv2 namespace.
        /// </summary>
        public object Connect(object locator) => ((dynamic)locator).ConnectServer(".", "root\\cimv2");
        public object Query(object services) => ((dynamic)services).ExecQuery(FixedQuery, "WQL", 48);
        /// <summary>
        /// A null NewEnum is turned into InvalidCastException. The variant source factory and this
        /// transport's Release are handed to the enumerator helper.
        /// </summary>
        public IEnumerator GetEnumerator(object rows) => AcquireImageWmiVariantEnumerator(((IFixedWmiObjectSet)rows).NewEnum ?? throw new InvalidCastException(), value => new NativeImageWmiVariantSource(value), Release);
        /// <summary>
        /// Each field read goes through ReadFixedImageWmiProperty with this instance as the
        /// property transport, which supplies GetProperties, GetProperty and GetValue below.
        /// </summary>
        public object ReadProcessId(object row) => ReadFixedImageWmiProperty(row, ImageWmiField.ProcessId, this);
        public object ReadParentProcessId(object row) => ReadFixedImageWmiProperty(row, ImageWmiField.ParentProcessId, this);
        public object ReadCommandLine(object row) => ReadFixedImageWmiProperty(row, ImageWmiField.CommandLine, this);
        public object ReadCreationDate(object row) => ReadFixedImageWmiProperty(row, ImageWmiField.CreationDate, this);
        public object GetProperties(object row) => ((IFixedWmiObjectProperties)row).Properties_;
        public object GetProperty(object properties, string name, int flags) => ((IFixedWmiPropertySet)properties).Item(name, flags);
        public object GetValue(object property) => ((IFixedWmiProperty)property).Value;
    }
}
