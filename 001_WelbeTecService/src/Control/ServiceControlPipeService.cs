using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Control;

/// <summary>
/// Serves the control pipe: per connection one length-prefixed request frame in and one response
/// frame out, the caller authenticated from the pipe's peer evidence and the request's proof.
/// </summary>
internal sealed class ServiceControlPipeService(
    ControlProtocolHandler handler,
    IWindowsPeerInspector peerInspector,
    IStudioDiscovery discovery,
    IStudioServiceSnapshotDiagnostic diagnostic,
    ILogger<ServiceControlPipeService> logger) : BackgroundService
{
    internal const int MaximumFrameBytes = 65_536;
    private const int MaximumInstances = 8;
    // A connection that does not finish its exchange in this time is dropped, so a stalled client
    // cannot hold a pipe instance.
    private static readonly TimeSpan ConnectionBudget = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using SemaphoreSlim instances = new(MaximumInstances, MaximumInstances);
        while (!stoppingToken.IsCancellationRequested)
        {
            await instances.WaitAsync(stoppingToken);
            NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(
                ServiceControlPipe.Name,
                PipeDirection.InOut,
                MaximumInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                MaximumFrameBytes + 4,
                MaximumFrameBytes + 4,
                CreateSecurity());
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch
            {
                await pipe.DisposeAsync();
                instances.Release();
                throw;
            }
            // Each connection is served without awaiting so the next client can connect at once;
            // ServeAsync catches its own failures.
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(pipe, stoppingToken); }
                finally { instances.Release(); }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Local callers only: authenticated users may read and write, the service, SYSTEM and
    /// administrators have full control, and network logons are denied.
    /// </summary>
    private static PipeSecurity CreateSecurity()
    {
        PipeSecurity security = new();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Answers one connected client and closes the pipe. A studio_service_snapshot response must
    /// be acknowledged with exactly one byte; every other response waits for the client to hang up.
    /// </summary>
    internal async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken serviceToken)
    {
        await using (pipe)
        {
            using CancellationTokenSource connection = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
            connection.CancelAfter(ConnectionBudget);
            CancellationToken token = connection.Token;
            try
            {
                byte[]? frame = await ReadFrameAsync(pipe, token);
                string operation = "negotiate";
                byte[] response;
                if (frame is null)
                {
                    response = handler.Failure(null, "malformed_request", "The service request is malformed.");
                }
                else
                {
                    response = Answer(pipe, frame, token, out operation);
                }
                await WriteFrameAsync(pipe, response, token);
                LogFailure(operation, response);
                if (operation == "studio_service_snapshot" && IsSuccess(response))
                {
                    await StudioServiceSnapshotAcknowledgement.ReadAsync(pipe, () => HasTrailingBytes(pipe), token);
                }
                else
                {
                    // The client reads its answer and hangs up; the read returns at the end of
                    // the stream or when the connection budget runs out.
                    _ = await pipe.ReadAsync(new byte[1], token);
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                logger.LogInformation("Control connection ended early ({FailureType}).", exception.GetType().Name);
            }
        }
    }

    private byte[] Answer(NamedPipeServerStream pipe, byte[] frame, CancellationToken token, out string operation)
    {
        operation = "negotiate";
        ServicePeerEvidence peer;
        ServiceRequest request;
        try
        {
            peer = peerInspector.Inspect(pipe);
        }
        catch (ServiceProtocolException exception)
        {
            if (exception.Code == "authentication_failed") ServiceAuthenticationFailureStage.Log(logger, exception.AuthenticationFailureStage);
            return handler.Failure(null, exception.Code, exception.SafeMessage);
        }
        try
        {
            request = ServiceRequestParser.Parse(frame);
        }
        catch (ServiceProtocolException exception)
        {
            return handler.Failure(null, exception.Code, exception.SafeMessage);
        }
        operation = request.Operation;
        // studio_snapshot asks about the caller's own studios, so it is read as the caller, who
        // can open them; the service snapshot diagnostic stays unimpersonated.
        return handler.Handle(
            request,
            peer,
            () =>
            {
                WindowsStudioSnapshot? snapshot = null;
                pipe.RunAsClient(() => snapshot = discovery.Snapshot(peer.UserSid));
                return snapshot!;
            },
            () => diagnostic.Capture(peer.UserSid, token),
            action => pipe.RunAsClient(() => action()));
    }

    /// <summary>
    /// Reads one frame: a 4-byte little-endian length of 2 to 65536 bytes, then that many bytes.
    /// A length out of range returns null without reading the body.
    /// </summary>
    internal static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 2 or > MaximumFrameBytes) return null;
        byte[] frame = new byte[length];
        await stream.ReadExactlyAsync(frame, token);
        return frame;
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] bytes, CancellationToken token)
    {
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    private static bool IsSuccess(byte[] response)
    {
        using JsonDocument document = JsonDocument.Parse(response);
        return document.RootElement.GetProperty("ok").GetBoolean();
    }

    /// <summary>
    /// Failed requests are logged with their stable code, which the provisioner's log scan reads.
    /// </summary>
    private void LogFailure(string operation, byte[] response)
    {
        using JsonDocument document = JsonDocument.Parse(response);
        if (document.RootElement.TryGetProperty("error", out JsonElement error))
        {
            logger.LogWarning("Control request {Operation} failed with {FailureCode}.", operation, error.GetProperty("code").GetString());
        }
    }

    private static bool HasTrailingBytes(NamedPipeServerStream pipe) =>
        PeekNamedPipe(pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, out uint available, IntPtr.Zero) && available > 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PeekNamedPipe(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, IntPtr buffer, uint bufferSize, IntPtr bytesRead, out uint totalBytesAvailable, IntPtr bytesLeftThisMessage);
}
