using System.Runtime.InteropServices;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The service's state as the service control manager reports it; Absent when no service of that
/// name is registered.
/// </summary>
internal enum WindowsServiceRuntimeState
{
    Absent,
    Stopped,
    Running,
    DeletePending,
    // Start, stop, pause or continue pending, or paused: neither settled state yet.
    Pending
}

/// <summary>
/// Reads a service's state from the service control manager. A service that is marked for
/// deletion reads as DeletePending; any failure to ask is the caller's failure code.
/// </summary>
internal static class WindowsServiceStateProbe
{
    private const uint ScManagerConnect = 0x1;
    private const uint ServiceQueryStatus = 0x4;
    private const uint ServiceChangeConfig = 0x2;
    private const uint ServiceNoChange = 0xffffffff;
    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceMarkedForDelete = 1072;

    internal static WindowsServiceRuntimeState Read(string serviceName, string failureCode)
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) throw new ProvisioningException(failureCode, true);
        try
        {
            var service = OpenServiceW(manager, serviceName, ServiceQueryStatus | ServiceChangeConfig);
            var canProbeDeletion = service != IntPtr.Zero;
            if (!canProbeDeletion && Marshal.GetLastWin32Error() == ErrorAccessDenied)
                service = OpenServiceW(manager, serviceName, ServiceQueryStatus);
            if (service == IntPtr.Zero)
            {
                if (Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist) return WindowsServiceRuntimeState.Absent;
                throw new ProvisioningException(failureCode, true);
            }
            try
            {
                // A configuration change that changes nothing is refused only for a service that is
                // marked for deletion.
                if (canProbeDeletion && !ChangeServiceConfigW(service, ServiceNoChange, ServiceNoChange, ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null) &&
                    Marshal.GetLastWin32Error() == ErrorServiceMarkedForDelete)
                {
                    return WindowsServiceRuntimeState.DeletePending;
                }
                var status = new byte[36];
                if (!QueryServiceStatusEx(service, 0, status, status.Length, out _)) throw new ProvisioningException(failureCode, true);
                // SERVICE_STATUS_PROCESS.dwCurrentState: 1 stopped, 4 running, others pending.
                return BitConverter.ToInt32(status, 4) switch
                {
                    1 => WindowsServiceRuntimeState.Stopped,
                    4 => WindowsServiceRuntimeState.Running,
                    _ => WindowsServiceRuntimeState.Pending,
                };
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

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl, string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password, string? displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, byte[] buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}

/// <summary>
/// Brings the shared service back to running after a step that stopped it was undone: its
/// registration is reapplied, then it is started unless it already runs.
/// </summary>
internal static class ServiceRunningRecovery
{
    internal static async Task RestoreAsync(
        Func<WindowsServiceRuntimeState> readState,
        Action configure,
        Func<int> start,
        TimeSpan timeout,
        string failureCode,
        CancellationToken cancellationToken)
    {
        try
        {
            configure();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ProvisioningException)
        {
            throw new ProvisioningException(failureCode, true, innerException: exception);
        }
        if (readState() == WindowsServiceRuntimeState.Running) return;
        await ServiceStartConvergence.StartAndWaitAsync(start, readState, timeout, failureCode, cancellationToken);
    }
}
