/*
 * Wraps the kernel32 and advapi32 calls that ask about one process. Most of them work on a handle
 * from Open, which by default asks only for limited query access; SessionId and
 * GetNamedPipeClientProcessId take a process id instead. The wrappers that return a value turn a
 * failed call into a Win32Exception that carries the last Windows error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service;

/// <summary>
/// The questions both programs ask of a process by its handle: its creation time, session, image
/// and token, and which process is at the other end of a pipe. Compiled into both programs.
/// </summary>
internal static class NativeProcesses
{
    internal const uint QueryLimitedInformation = 0x1000;
    internal const uint Terminate = 0x0001;
    internal const uint Synchronize = 0x00100000;

    /// <summary>
    /// Opens the process, or throws the Windows error.
    /// </summary>
    internal static SafeProcessHandle Open(uint processId, uint access = QueryLimitedInformation)
    {
        SafeProcessHandle handle = OpenProcess(access, false, processId);
        if (!handle.IsInvalid) return handle;
        // The error is read before Dispose, so closing the invalid handle cannot overwrite the
        // code that OpenProcess left.
        int error = Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new Win32Exception(error);
    }

    /// <summary>
    /// The creation time as the raw FILETIME in decimal, which names one process generation.
    /// </summary>
    internal static string CreationId(SafeProcessHandle process) =>
        GetProcessTimes(process, out long created, out _, out _, out _) ? ((ulong)created).ToString() : throw new Win32Exception(Marshal.GetLastWin32Error());

    /// <summary>
    /// The checked cast throws OverflowException for a session number above int.MaxValue instead of
    /// letting it wrap to a negative id.
    /// </summary>
    internal static int SessionId(uint processId) =>
        ProcessIdToSessionId(processId, out uint session) ? checked((int)session) : throw new Win32Exception(Marshal.GetLastWin32Error());

    internal static string ImagePath(SafeProcessHandle process)
    {
        // 32768 characters covers the longest extended-length Windows path. The length goes in as
        // the buffer's capacity and comes back as the number of characters written, so ToString(0,
        // length) drops the unused tail.
        StringBuilder buffer = new(32_768);
        int length = buffer.Capacity;
        if (!QueryFullProcessImageName(process, 0, buffer, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return buffer.ToString(0, length);
    }

    /// <summary>
    /// A zero timeout only polls the handle. A return of 0 means the handle is signalled, so the
    /// process has ended; a timeout or a failed wait both give false.
    /// </summary>
    internal static bool HasExited(SafeProcessHandle process) => WaitForSingleObject(process, 0) == 0;

    /// <summary>
    /// Only query access to the token is asked for, which is enough to read its user.
    /// </summary>
    internal static SafeAccessTokenHandle OpenToken(SafeProcessHandle process) =>
        OpenProcessToken(process, (uint)TokenAccessLevels.Query, out SafeAccessTokenHandle token) ? token : throw new Win32Exception(Marshal.GetLastWin32Error());

    /// <summary>
    /// The user SID comes from the process's own token, not from the calling thread's identity.
    /// </summary>
    internal static string TokenUserSid(SafeProcessHandle process)
    {
        using SafeAccessTokenHandle token = OpenToken(process);
        using WindowsIdentity identity = new(token.DangerousGetHandle());
        return identity.User?.Value ?? throw new Win32Exception();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder exeName, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
}
