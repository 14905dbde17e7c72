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
