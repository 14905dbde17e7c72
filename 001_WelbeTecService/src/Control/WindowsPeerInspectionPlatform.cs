using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using WelbeTec.Service.Security;

namespace WelbeTec.Service.Control;

/// <summary>
/// The Windows side of peer inspection: the pipe client's process, session, token user, image and
/// signer.
/// </summary>
internal sealed class WindowsPeerInspectionPlatform : IWindowsPeerInspectionPlatform
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public void RunAsClient(NamedPipeServerStream pipe, PipeStreamImpersonationWorker worker) => pipe.RunAsClient(worker);

    public bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId);

    public bool TryGetSessionId(uint processId, out uint sessionId) => ProcessIdToSessionId(processId, out sessionId);

    /// <summary>
    /// Only the impersonation token counts: without one the service's own account would be
    /// reported, so an empty SID is returned instead.
    /// </summary>
    public string GetCurrentUserSid()
    {
        using WindowsIdentity? identity = WindowsIdentity.GetCurrent(ifImpersonating: true);
        return identity?.User?.Value ?? string.Empty;
    }

    public SafeProcessHandle OpenProcess(uint processId)
    {
        SafeProcessHandle handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        return handle.IsInvalid ? throw new Win32Exception(Marshal.GetLastWin32Error()) : handle;
    }

    public string GetProcessImagePath(SafeProcessHandle process)
    {
        StringBuilder buffer = new(32_768);
        int length = buffer.Capacity;
        if (!QueryFullProcessImageName(process, 0, buffer, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return buffer.ToString(0, length);
    }

    public string HashExecutable(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A packaged Store app is identified by its package family and origin (its 64-hex digest
    /// stands in for the thumbprint); any other image must carry a trusted Authenticode signature.
    /// </summary>
    public ServicePeerSignature VerifyExecutableSigner(SafeProcessHandle process, string path)
    {
        if (WindowsStorePackageIdentity.TryVerify(process, path, out string identityDigest))
        {
            return new ServicePeerSignature(identityDigest, string.Empty);
        }
        AuthenticodeVerifier.RequireTrusted(path);
        using X509Certificate2 certificate = new(X509Certificate.CreateFromSignedFile(path));
        return new ServicePeerSignature(certificate.Thumbprint, certificate.Subject);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder exeName, ref int size);
}
