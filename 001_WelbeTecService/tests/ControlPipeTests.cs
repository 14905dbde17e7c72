/*
 * Drives the control pipe, the peer checks and the file logger from the outside. Each pipe
 * exchange builds a fresh service around the signed-request handler and a peer inspector that
 * answers or throws as told. It sends one length-prefixed frame over a real named pipe and reads
 * back one length-prefixed JSON answer. The inspector tests run the real Windows inspector over a
 * platform that fails at one named step. The logger test fills a temporary directory until
 * rotation has to cap the files.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using WelbeTec.Service.Control;
using WelbeTec.Service.Runtime;

namespace WelbeTec.Service.Tests;

public sealed class ControlPipeTests
{
    /// <summary>
    /// Returns whatever the supplied function yields, or lets its exception escape, so a test picks
    /// acceptance or denial without a real client process.
    /// </summary>
    private sealed class FixedPeerInspector(Func<ServicePeerEvidence> inspect) : IWindowsPeerInspector
    {
        public ServicePeerEvidence Inspect(NamedPipeServerStream pipe) => inspect();
    }

    /// <summary>
    /// Writes header and body as two writes, then reads a 4-byte little-endian length and exactly
    /// that many response bytes. Closing the client ends the server's session, and the serving task
    /// must then finish within 10 seconds or WaitAsync throws a TimeoutException.
    /// </summary>
    private static async Task<JsonElement> ExchangeAsync(IWindowsPeerInspector inspector, byte[] header, byte[] body)
    {
        // A random suffix puts each exchange on its own pipe, so repeated calls do not meet an
        // earlier instance.
        string name = "welbetec-test-" + Guid.NewGuid().ToString("N");
        var service = new ServiceControlPipeService(SignedRequests.Handler(), inspector, null!, null!, NullLogger<ServiceControlPipeService>.Instance);
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides are awaited together because the server's wait only completes once the client
        // connects; awaiting them one after the other would block.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // Left running so the service reads while the client writes and reads below.
        Task serving = service.ServeAsync(server, CancellationToken.None);
        await client.WriteAsync(header);
        await client.WriteAsync(body);
        byte[] length = new byte[4];
        await client.ReadExactlyAsync(length);
        byte[] response = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await client.ReadExactlyAsync(response);
        client.Dispose();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        return JsonDocument.Parse(response).RootElement;
    }

    /// <summary>
    /// Builds the 4-byte little-endian length prefix, e.g. 300 becomes the bytes 2C 01 00 00.
    /// </summary>
    private static byte[] Header(int length)
    {
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        return header;
    }

    [Fact]
    public async Task AFramedRequestIsAnsweredThroughTheParserAndHandler_AndOversizeFramesAndDeniedPeersGetTheFailureShape()
    {
        byte[] health = SignedRequests.Sign("health", new JsonObject { ["scope"] = "service" });
        var answered = await ExchangeAsync(new FixedPeerInspector(() => SignedRequests.AppPeer), Header(health.Length), health);
        Assert.True(answered.GetProperty("ok").GetBoolean(), answered.ToString());
        Assert.Equal("none", answered.GetProperty("result").GetProperty("health").GetProperty("routeState").GetString());

        // The header claims 65,537 bytes but only 16 follow, yet an answer must still arrive. The
        // service therefore has to reject the frame from its declared length, without waiting for
        // a body that never comes.
        var oversize = await ExchangeAsync(new FixedPeerInspector(() => SignedRequests.AppPeer), Header(65_537), new byte[16]);
        Assert.False(oversize.GetProperty("ok").GetBoolean());
        Assert.Equal("malformed_request", oversize.GetProperty("error").GetProperty("code").GetString());

        // Signed again with a new nonce, so the only change from the first exchange is the
        // inspector that throws.
        health = SignedRequests.Sign("health", new JsonObject { ["scope"] = "service" });
        // The inspector's exception must come back over the pipe in the failure shape, with its
        // code kept.
        var denied = await ExchangeAsync(new FixedPeerInspector(() => throw new ServiceProtocolException("authentication_failed", "The service caller could not be authenticated.", "peer_session")), Header(health.Length), health);
        Assert.False(denied.GetProperty("ok").GetBoolean());
        Assert.Equal("authentication_failed", denied.GetProperty("error").GetProperty("code").GetString());
    }
}

public sealed class PeerInspectorTests
{
    /// <summary>
    /// Answers every step as a genuine Windows peer would, except the one named step, which fails.
    /// </summary>
    private sealed class FailingPlatform(string failingStage) : IWindowsPeerInspectionPlatform
    {
        private void Step(string stage)
        {
            if (stage == failingStage) throw new IOException(stage);
        }

        public void RunAsClient(NamedPipeServerStream pipe, PipeStreamImpersonationWorker worker)
        {
            Step("peer_impersonation");
            worker();
        }

        public bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId)
        {
            // Process 4242 and session 1 below match SignedRequests.AppPeer, so a passing
            // inspection yields that peer's evidence.
            processId = 4242;
            return failingStage != "peer_process_id";
        }

        public bool TryGetSessionId(uint processId, out uint sessionId)
        {
            sessionId = 1;
            return failingStage != "peer_session";
        }

        /// <summary>
        /// For peer_identity the service's own SID comes back empty instead of the test user's, and
        /// the inspector must deny at that stage.
        /// </summary>
        public string GetCurrentUserSid() => failingStage == "peer_identity" ? "" : SignedRequests.UserSid;

        public SafeProcessHandle OpenProcess(uint processId)
        {
            Step("peer_process_open");
            // ownsHandle: false, so disposing the wrapper never tries to close handle value 1,
            // which no call opened.
            return new SafeProcessHandle(new IntPtr(1), ownsHandle: false);
        }

        public string GetProcessImagePath(SafeProcessHandle process)
        {
            Step("peer_image_path");
            return @"C:\Program Files\WelbeTec\WelbeTec.exe";
        }

        /// <summary>
        /// For peer_image_read the hash is wrong rather than an exception, so a mismatched value
        /// must deny at that stage too.
        /// </summary>
        public string HashExecutable(string path) => failingStage == "peer_image_read" ? "not-a-hash" : SignedRequests.ExecutableSha256;

        public ServicePeerSignature VerifyExecutableSigner(SafeProcessHandle process, string path)
        {
            Step("peer_image_trust");
            return new ServicePeerSignature(SignedRequests.SignerThumbprint, "CN=WelbeTec");
        }
    }

    [Theory]
    [InlineData("peer_impersonation")]
    [InlineData("peer_process_id")]
    [InlineData("peer_session")]
    [InlineData("peer_identity")]
    [InlineData("peer_process_open")]
    [InlineData("peer_image_path")]
    [InlineData("peer_image_read")]
    [InlineData("peer_image_trust")]
    public void EachFailingPlatformStepDeniesAtItsStage(string stage)
    {
        // The pipe is never connected; this platform ignores it.
        using var pipe = new NamedPipeServerStream("welbetec-test-" + Guid.NewGuid().ToString("N"));
        // Every kind of platform failure (an exception, a false return or a mismatched value) must
        // surface as authentication_failed naming its own stage.
        var denied = Assert.Throws<ServiceProtocolException>(() => new WindowsPeerInspector(new FailingPlatform(stage)).Inspect(pipe));
        Assert.Equal("authentication_failed", denied.Code);
        Assert.Equal(stage, denied.AuthenticationFailureStage);

        // No step is named none, so nothing fails. The record equality checks every evidence
        // field, including the publisher and path added to AppPeer here.
        var evidence = new WindowsPeerInspector(new FailingPlatform("none")).Inspect(pipe);
        Assert.Equal(SignedRequests.AppPeer with { SignerPublisher = "CN=WelbeTec", ExecutablePath = @"C:\Program Files\WelbeTec\WelbeTec.exe" }, evidence);
    }
}

public sealed class BoundedFileLoggerTests
{
    [Fact]
    public void WritesJsonLinesThatTheProvisionerScanReads_WithinTheFileBounds()
    {
        string directory = Directory.CreateTempSubdirectory("welbetec-logs-").FullName;
        try
        {
            var provider = new BoundedFileLoggerProvider(directory);
            var logger = provider.CreateLogger("WelbeTec.Service.Control.ServiceControlPipeService");
            logger.LogWarning("Control request {Operation} failed with {FailureCode}.", "register", "owner_conflict");
            // One warning must create exactly one service-*.jsonl file holding one JSON line,
            // whose message field includes the rendered failure code.
            string first = Assert.Single(Directory.GetFiles(directory, "service-*.jsonl"));
            using (var line = JsonDocument.Parse(File.ReadAllLines(first).Single()))
            {
                Assert.Contains("owner_conflict", line.RootElement.GetProperty("message").GetString());
            }

            string filler = new('x', 2048);
            // Each entry carries at least 2048 bytes of filler, so this loop writes two files'
            // worth more than MaximumFiles full files. That forces both rotation and removal of
            // old files.
            for (int i = 0; i < (BoundedFileLoggerProvider.MaximumFiles + 2) * (BoundedFileLoggerProvider.MaximumFileBytes / 2048); i++)
                logger.LogInformation("{Filler}", filler);
            string[] files = Directory.GetFiles(directory, "service-*.jsonl");
            // Old files must be removed so the count stays at the cap, and no file may grow past
            // the byte limit.
            Assert.Equal(BoundedFileLoggerProvider.MaximumFiles, files.Length);
            Assert.All(files, file => Assert.True(new FileInfo(file).Length <= BoundedFileLoggerProvider.MaximumFileBytes));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
