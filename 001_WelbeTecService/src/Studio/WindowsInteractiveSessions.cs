using System.Runtime.InteropServices;

namespace WelbeTec.Service.Studio;

/// <summary>
/// The users of the interactive sessions on this machine, read from the Remote Desktop Services
/// session table (which LocalService may query without opening any token).
/// </summary>
internal sealed class WindowsInteractiveSessions : IInteractiveSessionDiscovery
{
    private const int ActiveState = 0;

    public int? FindActiveSession(string userSid)
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count)) return null;
        try
        {
            int size = Marshal.SizeOf<SessionInfo>();
            for (int index = 0; index < count; index++)
            {
                SessionInfo session = Marshal.PtrToStructure<SessionInfo>(sessions + index * size);
                // Session 0 hosts services only; a studio is launched into a user's active
                // session.
                if (session.SessionId > 0 && session.State == ActiveState &&
                    string.Equals(WindowsSessionUsers.SessionUserSid(session.SessionId), userSid, StringComparison.OrdinalIgnoreCase))
                {
                    return session.SessionId;
                }
            }
            return null;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
