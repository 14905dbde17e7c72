using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace WelbeTec.Service.Studio;

/// <summary>
/// The service's own execution context, as the studio service snapshot reports it: this process,
/// its creation time, its session, its account, whether it impersonates, and whether the service
/// control manager knows this process as WelbeTecService.
/// </summary>
internal sealed class WindowsStudioServiceContextInspector : IStudioServiceContextInspector
{
    private const string ServiceName = "WelbeTecService";
    private const uint ScManagerConnect = 0x1;
    private const uint ServiceQueryStatus = 0x4;

    public StudioServiceContext Capture()
    {
        int processId = Environment.ProcessId;
        using Process self = Process.GetCurrentProcess();
        using WindowsIdentity account = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        using WindowsIdentity? impersonated = WindowsIdentity.GetCurrent(ifImpersonating: true);
        // The creation time as the raw FILETIME, the form the provisioner reads for the pipe's
        // server process.
        return new StudioServiceContext(
            processId,
            NativeProcesses.CreationId(self.SafeHandle),
            NativeProcesses.ProcessIdToSessionId((uint)processId, out uint session) ? (int)session : -1,
            account.User?.IsWellKnown(WellKnownSidType.LocalServiceSid) == true,
            impersonated is null,
            RegisteredProcessId() == processId);
    }

    /// <summary>
    /// The process id that the service control manager reports for the service, or 0.
    /// </summary>
    private static int RegisteredProcessId()
    {
        IntPtr manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) return 0;
        try
        {
            IntPtr service = OpenService(manager, ServiceName, ServiceQueryStatus);
            if (service == IntPtr.Zero) return 0;
            try
            {
                // SERVICE_STATUS_PROCESS: nine 32-bit fields, the process id at offset 28.
                byte[] status = new byte[36];
                return QueryServiceStatusEx(service, 0, status, status.Length, out _) ? BitConverter.ToInt32(status, 28) : 0;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, byte[] buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
