using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The provisioner's side of studio-service-snapshot on Windows: its own signed identity, the
/// installation's credential, and a connection to the service's control pipe whose server must
/// be the installed, trusted service image.
/// </summary>
internal sealed class WindowsStudioSnapshotPlatform : IStudioSnapshotPlatform
{
    public CallerIdentity GetOwnIdentity(ProvisioningRequest request, VerifiedBundle bundle)
    {
        var path = Environment.ProcessPath ?? throw StudioServiceSnapshotClient.Failure("snapshot_caller_invalid");
        var signer = SecurityVerifier.RequireTrusted(path, bundle.Manifest.PublisherThumbprints);
        string hash;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        using var identity = WindowsIdentity.GetCurrent();
        using var process = Process.GetCurrentProcess();
        return new CallerIdentity(request.InstallationId.ToString("D"), request.Channel, request.Architecture, "provisioner",
            identity.User?.Value ?? throw StudioServiceSnapshotClient.Failure("snapshot_caller_invalid"), process.SessionId,
            Environment.ProcessId, hash, signer, request.AppVersion);
    }

    /// <summary>
    /// The installation's credential file, which its user may read; it must be this request's
    /// credential for this user and name the provisioner role.
    /// </summary>
    public StudioSnapshotCredential ReadCredential(ProvisioningRequest request, CallerIdentity own)
    {
        try
        {
            var credentialId = request.CredentialId.ToString("D");
            var bytes = MachineProvisioning.ReadBoundedFile(Path.Combine(ServicePaths.CredentialDirectory, credentialId + ".json"), 32 * 1024);
            var credential = JsonSerializer.Deserialize<ServiceCredential>(bytes, MachineProvisioning.RetainedCredentialJsonOptions);
            CryptographicOperations.ZeroMemory(bytes);
            if (credential is null || !string.Equals(credential.CredentialId, credentialId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(credential.InstallationId, own.InstallationId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(credential.UserSid, own.UserSid, StringComparison.OrdinalIgnoreCase) ||
                credential.Channel != request.Channel || !credential.AllowedRoles.Contains("provisioner", StringComparer.Ordinal))
            {
                throw StudioServiceSnapshotClient.Failure("snapshot_credential_invalid");
            }
            var secret = credential.Secret.Replace('-', '+').Replace('_', '/');
            return new StudioSnapshotCredential(credential.KeyVersion, Convert.FromBase64String(secret + new string('=', (4 - secret.Length % 4) % 4)));
        }
        catch (ProvisioningException exception) when (exception.Code == "snapshot_credential_invalid") { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { throw StudioServiceSnapshotClient.Failure("snapshot_credential_invalid"); }
    }

    public async Task<IStudioSnapshotTransport> ConnectAsync(CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", ServiceControlPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        try
        {
            await pipe.ConnectAsync(cancellationToken);
            return new Transport(pipe);
        }
        catch
        {
            await pipe.DisposeAsync();
            throw;
        }
    }

    private sealed class Transport(NamedPipeClientStream pipe) : IStudioSnapshotTransport
    {
        public Stream Stream => pipe;

        /// <summary>
        /// The pipe server's process and creation time; its image must be the installed service,
        /// trusted as the installed service image.
        /// </summary>
        public StudioSnapshotServerIdentity VerifyServerIdentity(VerifiedBundle bundle)
        {
            try
            {
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId)) throw new Win32Exception(Marshal.GetLastWin32Error());
                using var process = NativeProcesses.Open(processId);
                if (!string.Equals(NativeProcesses.ImagePath(process), ServicePaths.InstalledServiceFile, StringComparison.OrdinalIgnoreCase))
                    throw StudioServiceSnapshotClient.Failure("snapshot_server_invalid");
                SecurityVerifier.RequireTrustedInstalledServiceImage(ServicePaths.InstalledServiceFile, bundle.Manifest.PublisherThumbprints);
                return new StudioSnapshotServerIdentity(checked((int)processId), NativeProcesses.CreationId(process));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                throw StudioServiceSnapshotClient.Failure("snapshot_server_invalid");
            }
        }

        public ValueTask DisposeAsync() => pipe.DisposeAsync();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
}
