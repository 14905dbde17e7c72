namespace WelbeTec.Service.Studio;

/// <summary>
/// Finds a user's running studio (WelbeTec.exe) processes and the loopback endpoints that each
/// serves, its own or a descendant's.
/// </summary>
internal sealed class WindowsStudioDiscovery : IStudioDiscovery
{
    public WindowsStudioSnapshot Snapshot(string authenticatedUserSid)
    {
        try
        {
            Dictionary<int, string?> users = [];
            return WindowsStudioScan.Assemble(WindowsStudioScan.Scan(), sessionId =>
            {
                if (!users.TryGetValue(sessionId, out string? sid)) users[sessionId] = sid = WindowsSessionUsers.SessionUserSid(sessionId);
                return string.Equals(sid, authenticatedUserSid, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return WindowsStudioSnapshot.Unknown("discovery_unavailable");
        }
    }
}
