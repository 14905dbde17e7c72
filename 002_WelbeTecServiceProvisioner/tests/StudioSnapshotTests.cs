/*
 * StudioServiceSnapshotClient.ExecuteAsync runs against stubs that fix the service side: the
 * credential store, the signer anchor, the discovery and the context. Platform.ConnectAsync hands
 * the client a LoopbackStream whose callback parses each request frame with ServiceRequestParser
 * and answers it through ControlProtocolHandler, which captures the diagnostic. The run succeeds
 * only when the secret the platform gives the client equals the Secret held by the service's
 * credential store. The three runs cover the correct secret, a random secret, and one byte left
 * over after the acknowledgement.
 */
extern alias service;

using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceControl = service::WelbeTec.Service.Control;
using ServiceRuntime = service::WelbeTec.Service.Runtime;
using ServiceStudio = service::WelbeTec.Service.Studio;

namespace WelbeTec.Service.Provisioner.Tests;

/// <summary>
/// Runs the provisioner's studio snapshot client against the service's own parser and handler,
/// joined by an in-memory stream in place of the control pipe.
/// </summary>
public sealed class StudioSnapshotTests
{
    private const string UserSid = "S-1-5-21-1000-2000-3000-1001";
    private static readonly string Sha = new('c', 64), Thumbprint = new('d', 40);
    private static readonly ProvisioningRequest Request = ProvisioningRequest.Parse(ProvisioningRequestTests.Arguments("studio-service-snapshot"));
    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Process 900 and this creation id are returned both by the transport's identity check and by
    /// the service context, so the snapshot's context creation id must equal this one.
    /// </summary>
    private static readonly StudioSnapshotServerIdentity Server = new(900, "132000000000000000");

    private sealed class Credentials : ServiceControl.ICredentialStore
    {
        /// <summary>
        /// Returns the same credential for any id, carrying a copy of Secret, the roles app and
        /// provisioner, and the one thumbprint.
        /// </summary>
        public ServiceControl.ServiceCredential Load(string credentialId) => new(Request.CredentialId.ToString("D"), 1, Request.InstallationId.ToString("D"),
            Request.Channel, UserSid, new HashSet<string> { "app", "provisioner" }, new HashSet<string> { Thumbprint }, Secret.ToArray());
    }

    private sealed class NoAnchor : ServiceControl.IServiceSignerAnchor
    {
        public string? PublisherSubject => null;
    }

    private sealed class Discovery : ServiceStudio.IStudioDiscovery
    {
        public ServiceStudio.WindowsStudioSnapshot Snapshot(string authenticatedUserSid) => new("available", true, 1, null,
            [new ServiceStudio.WindowsStudioProcess(5000, "133000000000000000", 1, "1.4.2", [new ServiceStudio.WindowsStudioEndpoint("127.0.0.1", 47000)])]);
    }

    private sealed class Context : ServiceStudio.IStudioServiceContextInspector
    {
        public service::WelbeTec.Service.Provisioner.StudioSnapshotContext Capture() => new(Server.ProcessId, Server.CreationId, 0, true, true, true);
    }

    /// <summary>
    /// Answers each complete request frame with the service's response frame; after the client's
    /// acknowledgement it yields the given bytes, then the end of the stream.
    /// </summary>
    private sealed class LoopbackStream(Func<byte[], byte[]> serve, byte[] afterAcknowledgement) : Stream
    {
        /// <summary>
        /// Collects written bytes until they make up a whole request frame.
        /// </summary>
        private readonly MemoryStream inbound = new();
        /// <summary>
        /// What Read hands out: first the framed response, then the bytes given for after the
        /// acknowledgement.
        /// </summary>
        private byte[] outbound = [];
        private int position;
        /// <summary>
        /// Set after the first response, so later writes are read as the acknowledgement and are
        /// not parsed as frames.
        /// </summary>
        private bool answered;

        public override void Write(byte[] buffer, int offset, int count)
        {
            inbound.Write(buffer, offset, count);
            var bytes = inbound.ToArray();
            // A frame is a four-byte little-endian length followed by the payload; a length of 10,
            // for example, needs 14 buffered bytes before it is served.
            if (!answered && bytes.Length >= 4 && bytes.Length >= 4 + BinaryPrimitives.ReadInt32LittleEndian(bytes))
            {
                var response = serve(bytes[4..]);
                // The response is framed the same way: its length in four bytes, then the bytes
                // themselves.
                outbound = new byte[4 + response.Length];
                BinaryPrimitives.WriteInt32LittleEndian(outbound, response.Length);
                response.CopyTo(outbound, 4);
                (position, answered) = (0, true);
                // Emptying the buffer means the next write is checked on its own against the
                // acknowledgement byte.
                inbound.SetLength(0);
            }
            else if (answered && bytes.SequenceEqual(new byte[] { 0x06 }))
            {
                (outbound, position) = (afterAcknowledgement, 0);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns 0 once outbound is used up, which readers take as the end of the stream.
            var read = Math.Min(count, outbound.Length - position);
            Array.Copy(outbound, position, buffer, offset, read);
            position += read;
            return read;
        }

        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed class Transport(Stream stream) : IStudioSnapshotTransport
    {
        public Stream Stream => stream;
        /// <summary>
        /// Skips any real check of the server process and always reports Server.
        /// </summary>
        public StudioSnapshotServerIdentity VerifyServerIdentity(VerifiedBundle bundle) => Server;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Platform(byte[] secret, byte[] afterAcknowledgement) : IStudioSnapshotPlatform
    {
        /// <summary>
        /// Static, so all three runs share one handler and one nonce registry.
        /// </summary>
        private static readonly ServiceControl.ControlProtocolHandler Handler = new(TimeProvider.System, new Credentials(), new ServiceControl.NonceRegistry(TimeProvider.System),
            new ServiceRuntime.ServiceRouteRegistry(TimeProvider.System), new ServiceRuntime.ServiceHealthState(), new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance),
            new NoAnchor(), NullLogger<ServiceControl.ControlProtocolHandler>.Instance);
        private static readonly ServiceStudio.StudioServiceSnapshotDiagnostic Diagnostic = new(new Discovery(), new Context(), TimeProvider.System);
        /// <summary>
        /// The peer's process id 7000, SID, hash and thumbprint match what GetOwnIdentity reports
        /// for the provisioner.
        /// </summary>
        private static readonly ServiceControl.ServicePeerEvidence Peer = new(7000, 1, UserSid, Sha, Thumbprint, null, Path.Combine(Path.GetTempPath(), "WelbeTec.Service.Provisioner.exe"));

        public CallerIdentity GetOwnIdentity(ProvisioningRequest request, VerifiedBundle bundle) =>
            new(request.InstallationId.ToString("D"), request.Channel, request.Architecture, "provisioner", UserSid, 1, 7000, Sha, Thumbprint, request.AppVersion);

        /// <summary>
        /// Hands the client whichever secret the test passed in; in the refused run it differs from
        /// the Secret the service's store returns.
        /// </summary>
        public StudioSnapshotCredential ReadCredential(ProvisioningRequest request, CallerIdentity own) => new(1, secret.ToArray());

        public Task<IStudioSnapshotTransport> ConnectAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IStudioSnapshotTransport>(new Transport(new LoopbackStream(
                frame => Handler.Handle(ServiceControl.ServiceRequestParser.Parse(frame), Peer, null, () => Diagnostic.Capture(UserSid, CancellationToken.None)),
                afterAcknowledgement)));
    }

    /// <summary>
    /// The calling identity is the app (process 4242), while the platform reports the provisioner
    /// as its own identity.
    /// </summary>
    private static Task<StudioServiceSnapshotOutput> Snapshot(byte[] secret, byte[] afterAcknowledgement) =>
        StudioServiceSnapshotClient.ExecuteAsync(Request, new VerifiedBundle(null!, "", Thumbprint),
            new CallerIdentity(Request.InstallationId.ToString("D"), Request.Channel, Request.Architecture, "app", UserSid, 1, 4242, Sha, Thumbprint, Request.AppVersion),
            new Platform(secret, afterAcknowledgement));

    [Fact]
    public async Task TheServiceAnswersTheProvisionersSnapshot_RefusesAWrongSecret_AndABytePastTheAcknowledgementInvalidatesIt()
    {
        var answered = await Snapshot(Secret, []);
        // The error code serves as the assertion message, so a failure shows why the snapshot was
        // refused.
        Assert.True(answered.Ok, answered.ErrorCode);
        var studio = Assert.Single(answered.Diagnostic.Processes);
        Assert.Equal((5000, 47000), (studio.Pid, Assert.Single(studio.Endpoints).Port));
        Assert.Equal(Server.CreationId, answered.Diagnostic.Context!.CreationId);

        // A random 32-byte secret fails authentication.
        var refused = await Snapshot(RandomNumberGenerator.GetBytes(32), []);
        Assert.Equal((false, "authentication_failed"), (refused.Ok, refused.ErrorCode));

        // A single zero byte after the acknowledgement invalidates a response that was otherwise
        // valid.
        var trailing = await Snapshot(Secret, [0x00]);
        Assert.Equal((false, "snapshot_response_invalid"), (trailing.Ok, trailing.ErrorCode));
    }
}
