/*
 * Builds control requests the way the desktop app signs them: an HMAC-SHA256 over the canonical
 * form of a JSON envelope, keyed by a random secret made once per run. It also builds a handler
 * wired to an in-memory credential store, nonce registry, route registry and health state. The
 * lease test runs register, renew and release through one handler, then resends the first request
 * to check replay rejection.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using WelbeTec.Service.Control;
using WelbeTec.Service.Runtime;

namespace WelbeTec.Service.Tests;

/// <summary>
/// Signs requests as the desktop app does and drives them through the service's parser and handler.
/// </summary>
internal sealed class SignedRequests
{
    internal const string UserSid = "S-1-5-21-1000-2000-3000-1001";
    internal static readonly string CredentialId = Guid.NewGuid().ToString("D");
    internal static readonly string InstallationId = Guid.NewGuid().ToString("D");
    /// <summary>
    /// 64 and 40 characters are the hex lengths of a SHA-256 hash and a SHA-1 certificate
    /// thumbprint.
    /// </summary>
    internal static readonly string ExecutableSha256 = new('a', 64);
    internal static readonly string SignerThumbprint = new('b', 40);
    internal static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The caller block in Sign reuses these process and session ids, so the claimed identity
    /// agrees with the observed peer.
    /// </summary>
    internal static readonly ServicePeerEvidence AppPeer = new(4242, 1, UserSid, ExecutableSha256, SignerThumbprint);

    /// <summary>
    /// role lets a test sign as the provisioner, and secret lets it sign with a key other than the
    /// stored one.
    /// </summary>
    internal static byte[] Sign(string operation, JsonObject payload, string role = "app", byte[]? secret = null)
    {
        // The signature starts as base64url of 32 zero bytes, the same 43-character length as the
        // final HMAC. It is replaced once the unsigned form has been canonicalized.
        var envelope = new JsonObject
        {
            ["protocolVersion"] = 1,
            ["requestId"] = Guid.NewGuid().ToString("D"),
            ["operation"] = operation,
            ["sentAtMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["caller"] = new JsonObject
            {
                ["installationId"] = InstallationId, ["channel"] = "windows_direct", ["architecture"] = "x64", ["role"] = role,
                ["userSid"] = UserSid, ["sessionId"] = AppPeer.SessionId, ["processId"] = AppPeer.ProcessId,
                ["executableSha256"] = ExecutableSha256, ["signerThumbprint"] = SignerThumbprint, ["appVersion"] = "1.0.0",
            },
            ["authentication"] = new JsonObject
            {
                ["credentialId"] = CredentialId, ["keyVersion"] = 1,
                ["nonce"] = Base64Url(RandomNumberGenerator.GetBytes(16)), ["signature"] = Base64Url(new byte[32]),
            },
            ["payload"] = payload,
        };
        // Canonicalize takes a JsonElement, so the JsonObject is round-tripped through text to get
        // one.
        using var unsigned = JsonDocument.Parse(envelope.ToJsonString());
        // The handler loads the same secret through TestCredentialStore, so it can recompute this
        // value.
        envelope["authentication"]!["signature"] = Base64Url(HMACSHA256.HashData(secret ?? Secret, CanonicalRequestSignature.Canonicalize(unsigned.RootElement)));
        return JsonSerializer.SerializeToUtf8Bytes(envelope);
    }

    /// <summary>
    /// Each call creates a new NonceRegistry, so replays are only caught within one handler;
    /// passing a registry lets a caller share or inspect routes.
    /// </summary>
    internal static ControlProtocolHandler Handler(ServiceRouteRegistry? routes = null) =>
        new(TimeProvider.System, new TestCredentialStore(), new NonceRegistry(TimeProvider.System), routes ?? new ServiceRouteRegistry(TimeProvider.System),
            new ServiceHealthState(), new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), new NoSignerAnchor(), NullLogger<ControlProtocolHandler>.Instance);

    internal static JsonElement Answer(byte[] response) => JsonDocument.Parse(response).RootElement;

    /// <summary>
    /// URL-safe base64 without padding: 32 bytes give 44 characters ending in one '=', trimmed to
    /// 43.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The credential admits the app and provisioner roles and the one signer thumbprint used by
    /// Sign.
    /// </summary>
    internal sealed class TestCredentialStore : ICredentialStore
    {
        // A fresh copy each time: the handler zeroes the secret after every request.
        public ServiceCredential Load(string credentialId) =>
            new(CredentialId, 1, InstallationId, "windows_direct", UserSid, new HashSet<string> { "app", "provisioner" }, new HashSet<string> { SignerThumbprint }, Secret.ToArray());
    }

    private sealed class NoSignerAnchor : IServiceSignerAnchor
    {
        public string? PublisherSubject => null;
    }
}

public sealed class ControlProtocolTests
{
    [Fact]
    public void RegisterRenewAndReleaseOfOneLeaseEachAnswerOk_AndAReplayedNonceIsRejected()
    {
        // One handler throughout, so its nonce registry sees every request, the replay included.
        var handler = SignedRequests.Handler();
        // These exact bytes are kept and resent unchanged at the end.
        var register = SignedRequests.Sign("register", new JsonObject { ["target"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = 5000 }, ["requestedLeaseMs"] = 15000 });

        var registered = SignedRequests.Answer(handler.Handle(register, SignedRequests.AppPeer));
        Assert.True(registered.GetProperty("ok").GetBoolean(), registered.ToString());
        var lease = registered.GetProperty("result").GetProperty("lease");
        // Renew and release must both quote the lease id and owner epoch that the register answer
        // returned.
        var leaseId = lease.GetProperty("leaseId").GetString()!;
        var epoch = lease.GetProperty("ownerEpoch").GetInt64();

        var renewed = SignedRequests.Answer(handler.Handle(SignedRequests.Sign("renew", new JsonObject { ["leaseId"] = leaseId, ["ownerEpoch"] = epoch, ["requestedLeaseMs"] = 15000 }), SignedRequests.AppPeer));
        Assert.True(renewed.GetProperty("ok").GetBoolean(), renewed.ToString());
        Assert.Equal(leaseId, renewed.GetProperty("result").GetProperty("lease").GetProperty("leaseId").GetString());

        var released = SignedRequests.Answer(handler.Handle(SignedRequests.Sign("release", new JsonObject { ["leaseId"] = leaseId, ["ownerEpoch"] = epoch, ["reason"] = "normal_shutdown" }), SignedRequests.AppPeer));
        Assert.True(released.GetProperty("result").GetProperty("released").GetBoolean(), released.ToString());

        // The same bytes, nonce included, reach the same handler after the lease is released and
        // must be refused as a replay.
        var replayed = SignedRequests.Answer(handler.Handle(register, SignedRequests.AppPeer));
        Assert.False(replayed.GetProperty("ok").GetBoolean());
        Assert.Equal("replay_rejected", replayed.GetProperty("error").GetProperty("code").GetString());
    }
}
