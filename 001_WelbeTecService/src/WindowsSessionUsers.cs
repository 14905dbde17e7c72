using System.Runtime.InteropServices;
using System.Security.Principal;

namespace WelbeTec.Service;

/// <summary>
/// The user of a Remote Desktop Services session, as LocalService or an administrator may read it
/// without opening any token. Compiled into both programs.
/// </summary>
internal static class WindowsSessionUsers
{
    private const int UserNameInfo = 5;
    private const int DomainNameInfo = 7;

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

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
