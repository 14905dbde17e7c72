using System.Runtime.InteropServices;
using System.Security.Principal;

namespace WelbeTec.Service.Studio;

/// <summary>
/// The users of the interactive sessions on this machine, read from the Remote Desktop Services
/// session table (which LocalService may query without opening any token).
/// </summary>
internal sealed class WindowsInteractiveSessions : IInteractiveSessionDiscovery
{
    private const int ActiveState = 0;
    private const int UserNameInfo = 5;
    private const int DomainNameInfo = 7;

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
                    string.Equals(SessionUserSid(session.SessionId), userSid, StringComparison.OrdinalIgnoreCase))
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

    /// <summary>
    /// The SID of the user logged on to the session, or null when none is or it cannot be read.
    /// </summary>
    internal static string? SessionUserSid(int sessionId)
    {
        string? user = QueryString(sessionId, UserNameInfo);
        string? domain = QueryString(sessionId, DomainNameInfo);
        if (string.IsNullOrEmpty(user)) return null;
        try
        {
            NTAccount account = string.IsNullOrEmpty(domain) ? new NTAccount(user) : new NTAccount(domain, user);
            return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (Exception exception) when (exception is IdentityNotMappedException or SystemException)
        {
            return null;
        }
    }

    private static string? QueryString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out _)) return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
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

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
