/*
 * Gathers identity evidence about the process at the other end of a named pipe: process and
 * session ids, user SID, image path, file hash and signer. Inspect runs InspectAsClient under
 * client impersonation through IWindowsPeerInspectionPlatform. The steps run in a fixed order,
 * each using the previous result, and AtStage turns a failing call into an authentication_failed
 * exception named for that step. ServiceSignerAnchor separately resolves the subject of the
 * service's own signing certificate once, and yields null when that fails.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;

namespace WelbeTec.Service.Control;

internal sealed record ServicePeerSignature(string Thumbprint, string Publisher);

/// <summary>
/// The Windows calls the peer inspector makes, one member a stage, so each failing step maps to
/// its own authentication failure stage.
/// </summary>
internal interface IWindowsPeerInspectionPlatform
{
    void RunAsClient(NamedPipeServerStream pipe, PipeStreamImpersonationWorker worker);
    bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId);
    bool TryGetSessionId(uint processId, out uint sessionId);
    string GetCurrentUserSid();
    SafeProcessHandle OpenProcess(uint processId);
    string GetProcessImagePath(SafeProcessHandle process);
    string HashExecutable(string path);
    ServicePeerSignature VerifyExecutableSigner(SafeProcessHandle process, string path);
}

internal sealed class ServiceSignerAnchor : IServiceSignerAnchor
{
    /// <summary>
    /// Lazy's default mode runs Resolve at most once and caches its result, null included.
    /// </summary>
    private readonly Lazy<string?> _publisherSubject = new(Resolve);
    public string? PublisherSubject => _publisherSubject.Value;

    private static string? Resolve()
    {
        try
        {
            string? serviceImage = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(serviceImage)) return null;
            // If this check throws, the catch below returns null, so the subject is read only from
            // an image that passed it.
            AuthenticodeVerifier.RequireTrusted(serviceImage);
            using X509Certificate2 certificate = new(X509Certificate.CreateFromSignedFile(serviceImage));
            string? subject = certificate.Subject;
            return string.IsNullOrWhiteSpace(subject) ? null : subject;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }
}
internal sealed class WindowsPeerInspector : IWindowsPeerInspector
{
    private readonly IWindowsPeerInspectionPlatform _platform;

    /// <summary>
    /// Uses the real platform. The internal constructor lets a substitute platform be supplied
    /// instead.
    /// </summary>
    public WindowsPeerInspector()
        : this(new WindowsPeerInspectionPlatform())
    {
    }

    internal WindowsPeerInspector(IWindowsPeerInspectionPlatform platform)
    {
        _platform = platform;
    }

    public ServicePeerEvidence Inspect(NamedPipeServerStream pipe)
    {
        // The lambda assigns this variable. If the callback never runs, it stays null and the
        // check below denies the caller.
        ServicePeerEvidence? evidence = null;
        try
        {
            // The client process handle is readable only while impersonation keeps the
            // connected named-pipe client's access token active.
            _platform.RunAsClient(pipe, new PipeStreamImpersonationWorker(() => evidence = InspectAsClient(pipe)));
        }
        catch (ServiceProtocolException) { throw; }
        catch (Exception exception) when (IsInspectionFailure(exception)) { throw Denied("peer_impersonation"); }

        return evidence ?? throw Denied("peer_impersonation");
    }

    private ServicePeerEvidence InspectAsClient(NamedPipeServerStream pipe)
    {
        uint processId = 0;
        // Zero and values above int.MaxValue are rejected so the unchecked int cast in the return
        // cannot wrap. A session id of 0 is allowed.
        if (!AtStage("peer_process_id", () => _platform.TryGetClientProcessId(pipe, out processId)) || processId is 0 or > int.MaxValue)
            throw Denied("peer_process_id");
        uint sessionId = 0;
        if (!AtStage("peer_session", () => _platform.TryGetSessionId(processId, out sessionId)) || sessionId > int.MaxValue)
            throw Denied("peer_session");
        string sid = AtStage("peer_identity", _platform.GetCurrentUserSid);
        if (string.IsNullOrWhiteSpace(sid)) throw Denied("peer_identity");

        using SafeProcessHandle handle = AtStage("peer_process_open", () => _platform.OpenProcess(processId));
        if (handle.IsInvalid) throw Denied("peer_process_open");
        string executablePath = AtStage("peer_image_path", () => _platform.GetProcessImagePath(handle));
        if (string.IsNullOrWhiteSpace(executablePath)) throw Denied("peer_image_path");
        string hash = AtStage("peer_image_read", () => _platform.HashExecutable(executablePath));
        // Requires exactly 64 hex characters. The publisher returned later is not checked, only
        // the thumbprint length and digits.
        if (!IsHex(hash, 64, 64)) throw Denied("peer_image_read");
        ServicePeerSignature signature = AtStage("peer_image_trust", () => _platform.VerifyExecutableSigner(handle, executablePath));
        if (!IsHex(signature.Thumbprint, 40, 64)) throw Denied("peer_image_trust");
        // The hash and thumbprint are lowercased, matching how the request parser normalizes the
        // caller's values.
        return new(unchecked((int)processId), unchecked((int)sessionId), sid, hash.ToLowerInvariant(), signature.Thumbprint.ToLowerInvariant(), signature.Publisher, executablePath);
    }

    private static T AtStage<T>(string stage, Func<T> operation)
    {
        // Only the exception types listed in IsInspectionFailure are mapped to this stage. Any
        // other type propagates unchanged.
        try { return operation(); }
        catch (ServiceProtocolException) { throw; }
        catch (Exception exception) when (IsInspectionFailure(exception)) { throw Denied(stage); }
    }
    /// <summary>
    /// Uri.IsHexDigit accepts both upper- and lowercase digits.
    /// </summary>
    private static bool IsHex(string value, int minimumLength, int maximumLength) => value.Length >= minimumLength && value.Length <= maximumLength && value.All(Uri.IsHexDigit);
    private static bool IsInspectionFailure(Exception exception) => exception is System.IO.IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException or NotSupportedException or ArgumentException or System.ComponentModel.Win32Exception or System.Security.SecurityException;
    private static ServiceProtocolException Denied(string stage) => new("authentication_failed", "The service caller could not be authenticated.", stage);
}
