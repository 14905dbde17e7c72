using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using WelbeTec.Service.Security;

namespace WelbeTec.Service.Control;

/// <summary>
/// The Windows side of peer inspection: the pipe client's process, session, token user, image and
/// signer.
/// </summary>
internal sealed class WindowsPeerInspectionPlatform : IWindowsPeerInspectionPlatform
{
    public void RunAsClient(NamedPipeServerStream pipe, PipeStreamImpersonationWorker worker) => pipe.RunAsClient(worker);

    public bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId) =>
        NativeProcesses.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId);

    public bool TryGetSessionId(uint processId, out uint sessionId) => NativeProcesses.ProcessIdToSessionId(processId, out sessionId);

    /// <summary>
    /// Only the impersonation token counts: without one the service's own account would be
    /// reported, so an empty SID is returned instead.
    /// </summary>
    public string GetCurrentUserSid()
    {
        using WindowsIdentity? identity = WindowsIdentity.GetCurrent(ifImpersonating: true);
        return identity?.User?.Value ?? string.Empty;
    }

    public SafeProcessHandle OpenProcess(uint processId) => NativeProcesses.Open(processId);

    public string GetProcessImagePath(SafeProcessHandle process) => NativeProcesses.ImagePath(process);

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
        using X509Certificate2 certificate = AuthenticodeVerifier.ReadTrustedSigner(path);
        return new ServicePeerSignature(certificate.Thumbprint, certificate.Subject);
    }
}
