using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The pipe over which the elevated child reports its one result line to the unelevated parent.
/// Its name carries a fresh nonce, and only the app's user, SYSTEM and administrators may open it.
/// </summary>
internal static class ElevatedResultPipe
{
    internal const string NamePrefix = "WelbeTec.Service.Provisioner.";

    internal static NamedPipeServerStream CreateServer(string nonce, string userSid)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(NamePrefix + nonce, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    /// <summary>
    /// True only when the connected client is the process that was started as the child.
    /// </summary>
    internal static bool IsExpectedClient(NamedPipeServerStream pipe, int processId) =>
        NativeProcesses.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientProcessId) && clientProcessId == (uint)processId;
}
