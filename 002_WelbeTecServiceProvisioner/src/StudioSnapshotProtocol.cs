/*
 * Asks a local service for a snapshot of studio processes and returns a checked result, turning
 * every failure except out-of-memory into an "unknown" output that carries a reason code.
 * ExecuteAsync checks the request and the caller's own identity, reads a credential, connects, and
 * checks the server identity. It then sends a request that CreateRequest and Canonicalize sign
 * with HMAC-SHA256 and reads back one length-prefixed frame. After checking the server identity
 * again, it passes the frame to ParseResponse for strict schema checks, then sends a one-byte
 * acknowledgement and expects the stream to end. A single five-second budget covers the whole
 * exchange, and the secret is wiped on every path.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Pipes;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// CreationId must parse to a nonzero ulong (see ValidateIdentity); two identities are compared by
/// record value equality after the exchange.
/// </summary>
internal sealed record StudioSnapshotServerIdentity(int ProcessId, string CreationId);
/// <summary>
/// ExecuteAsync accepts only Secret lengths of 32 to 64 bytes and KeyVersion 1 to 65535, and zeroes
/// the Secret array when it finishes, so the array cannot be reused afterwards.
/// </summary>
internal sealed record StudioSnapshotCredential(int KeyVersion, byte[] Secret);

/// <summary>
/// What the studio-service-snapshot client needs of the machine: its own identity, its credential
/// and a connection to the service's control pipe.
/// </summary>
internal interface IStudioSnapshotPlatform
{
    CallerIdentity GetOwnIdentity(ProvisioningRequest request, VerifiedBundle bundle);
    StudioSnapshotCredential ReadCredential(ProvisioningRequest request, CallerIdentity own);
    Task<IStudioSnapshotTransport> ConnectAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One connection to the service; the server's identity is checked before and after the exchange.
/// </summary>
internal interface IStudioSnapshotTransport : IAsyncDisposable
{
    Stream Stream { get; }
    /// <summary>
    /// Called once before the request and once after the response; the two results must be equal,
    /// or the exchange fails with snapshot_server_changed.
    /// </summary>
    StudioSnapshotServerIdentity VerifyServerIdentity(VerifiedBundle bundle);
}

internal static class StudioServiceSnapshotClient
{
    internal const string Operation = "studio_service_snapshot";
    /// <summary>
    /// Frames in both directions must be between 2 and this many bytes; the write side reports
    /// violations with the same response code.
    /// </summary>
    internal const int MaximumResponseBytes = 64 * 1024;
    /// <summary>
    /// Enforced both by the cancellation source's timer and by RequireBeforeDeadline's elapsed-time
    /// check, which also covers the synchronous steps that never observe the token.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Checks both server-sent error codes and local exception codes; for example "Snapshot-Failed"
    /// fails the match, and NormalizeReason replaces it with snapshot_unavailable.
    /// </summary>
    private static readonly Regex ReasonPattern = new("^[a-z0-9_]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex VersionPattern = new("^[0-9A-Za-z.+-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts "1.2.3", "1.2.3-beta.1" or "1.2.3+build.5"; rejects "1.2" or a leading "v".
    /// </summary>
    private static readonly Regex ServiceVersionPattern = new(@"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant);

    internal static async Task<StudioServiceSnapshotOutput> ExecuteAsync(
        ProvisioningRequest request,
        VerifiedBundle bundle,
        CallerIdentity attestedApp,
        IStudioSnapshotPlatform? platform = null,
        TimeProvider? timeProvider = null)
    {
        TimeProvider clock = timeProvider ?? TimeProvider.System;
        // Wall-clock start time, used for the output and for the response timing windows; the
        // monotonic timestamp below drives the deadline instead.
        long started = clock.GetUtcNow().ToUnixTimeMilliseconds();
        long timestamp = clock.GetTimestamp();
        using CancellationTokenSource deadline = new(Timeout, clock);
        // Declared outside the try so that the finally block can wipe the secret even if a later
        // step throws.
        byte[]? secret = null;
        try
        {
            // Only the plain snapshot command is served; elevated, result-pipe or
            // native-qualification modes are refused before any platform call.
            if (request.Command != "studio-service-snapshot"
                || request.Elevated || request.ResultPipe is not null || request.NativeQualification)
                throw Failure("snapshot_request_invalid");
            platform ??= new WindowsStudioSnapshotPlatform();
            CallerIdentity own = platform.GetOwnIdentity(request, bundle);
            // The process's own identity must agree with the attested app's user SID and with
            // every field of the request, so that the signed caller block matches the request that
            // was checked.
            if (own.Role != "provisioner" || own.ProcessId <= 0 || own.SessionId < 0
                || !string.Equals(own.UserSid, attestedApp.UserSid, StringComparison.Ordinal)
                || own.InstallationId != request.InstallationId.ToString("D")
                || own.Channel != request.Channel || own.Architecture != request.Architecture
                || own.AppVersion != request.AppVersion)
                throw Failure("snapshot_caller_invalid");

            StudioSnapshotCredential credential = platform.ReadCredential(request, own);
            secret = credential.Secret;
            if (secret.Length is < 32 or > 64 || credential.KeyVersion is < 1 or > ushort.MaxValue)
                throw Failure("snapshot_credential_invalid");
            // The synchronous platform calls above cannot be cancelled, so the budget is rechecked
            // after them and between the later steps.
            RequireBeforeDeadline(deadline, clock, timestamp);
            // await using disposes the transport on success, failure and timeout alike.
            await using IStudioSnapshotTransport transport = await platform.ConnectAsync(deadline.Token);
            RequireBeforeDeadline(deadline, clock, timestamp);
            StudioSnapshotServerIdentity before = transport.VerifyServerIdentity(bundle);
            ValidateIdentity(before);
            RequireBeforeDeadline(deadline, clock, timestamp);
            // A fresh id per call; ParseResponse rejects any response that does not echo it
            // exactly.
            Guid requestGuid = Guid.NewGuid();
            string requestId = requestGuid.ToString("D");
            byte[] requestBytes = CreateRequest(request, own, credential, requestId, clock.GetUtcNow().ToUnixTimeMilliseconds());
            await WriteFrameAsync(transport.Stream, requestBytes, deadline.Token);
            byte[] responseBytes = await ReadFrameAsync(transport.Stream, deadline.Token);
            RequireBeforeDeadline(deadline, clock, timestamp);
            // Catches a server process that was replaced during the exchange; record equality
            // compares both ProcessId and CreationId.
            if (transport.VerifyServerIdentity(bundle) != before)
                throw Failure("snapshot_server_changed");
            RequireBeforeDeadline(deadline, clock, timestamp);
            StudioServiceSnapshotOutput output = ParseResponse(
                responseBytes, requestId, before, started, clock.GetUtcNow().ToUnixTimeMilliseconds());
            // The 0x06 byte is sent only after the response has parsed, so the server is
            // acknowledged only for an accepted reply.
            await transport.Stream.WriteAsync(new byte[] { 0x06 }, deadline.Token);
            await transport.Stream.FlushAsync(deadline.Token);
            RequireBeforeDeadline(deadline, clock, timestamp);
            // After the acknowledgement the server must close; a read returning any byte instead
            // of 0 (end of stream) rejects the whole result.
            byte[] extra = new byte[1];
            if (await transport.Stream.ReadAsync(extra, deadline.Token) != 0)
                throw Failure("snapshot_response_invalid");
            RequireBeforeDeadline(deadline, clock, timestamp);
            return output;
        }
        catch (ProvisioningException ex)
        {
            // Codes that fail ReasonPattern collapse to snapshot_unavailable, so arbitrary
            // exception text never reaches the output.
            return StudioServiceSnapshotOutput.Unknown(NormalizeReason(ex.Code), started,
                clock.GetUtcNow().ToUnixTimeMilliseconds());
        }
        catch (OperationCanceledException)
        {
            // Covers both the token firing during I/O and the OperationCanceledException thrown by
            // RequireBeforeDeadline.
            return StudioServiceSnapshotOutput.Unknown("snapshot_timeout", started,
                clock.GetUtcNow().ToUnixTimeMilliseconds());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return StudioServiceSnapshotOutput.Unknown("snapshot_unavailable", started,
                clock.GetUtcNow().ToUnixTimeMilliseconds());
        }
        finally
        {
            if (secret is not null) CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Builds the envelope twice from one nonce and timestamp: once with an empty signature to
    /// canonicalize, then again with the base64url HMAC-SHA256 of those canonical bytes under the
    /// credential secret. Because every other field is identical, the server can strip the
    /// signature, canonicalize and recompute the same MAC.
    /// </summary>
    internal static byte[] CreateRequest(
        ProvisioningRequest request,
        CallerIdentity own,
        StudioSnapshotCredential credential,
        string requestId,
        long sentAtMs)
    {
        // 32 random bytes encode to 43 base64url characters.
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(32));
        object Envelope(string signature) => new
        {
            protocolVersion = 1,
            requestId,
            operation = Operation,
            sentAtMs,
            caller = own,
            authentication = new
            {
                credentialId = request.CredentialId.ToString("D"),
                keyVersion = credential.KeyVersion,
                nonce,
                signature
            },
            payload = new { }
        };
        using JsonDocument unsigned = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(Envelope(""), JsonOptions));
        byte[] canonical = Canonicalize(unsigned.RootElement);
        return JsonSerializer.SerializeToUtf8Bytes(Envelope(
            Base64Url(HMACSHA256.HashData(credential.Secret, canonical))), JsonOptions);
    }

    /// <summary>
    /// Produces compact JSON with object keys sorted by ordinal comparison at every level, and with
    /// "signature" removed only from the object that is the value of an "authentication" property.
    /// For example, {"b":1,"a":{"signature":"x"}} becomes {"a":{"signature":"x"},"b":1}, because
    /// "a" is not the authentication object.
    /// </summary>
    internal static byte[] Canonicalize(JsonElement envelope)
    {
        void Write(Utf8JsonWriter writer, JsonElement value, bool authentication)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (JsonProperty property in value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                    {
                        // The authentication flag reaches only the direct value of an
                        // "authentication" property; deeper objects and array items get false.
                        if (authentication && property.NameEquals("signature")) continue;
                        writer.WritePropertyName(property.Name);
                        Write(writer, property.Value, property.NameEquals("authentication"));
                    }
                    writer.WriteEndObject();
                    return;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (JsonElement item in value.EnumerateArray()) Write(writer, item, false);
                    writer.WriteEndArray();
                    return;
                case JsonValueKind.String:
                    writer.WriteStringValue(value.GetString());
                    return;
                case JsonValueKind.Number:
                    // Raw text keeps the number exactly as it was serialized, so reformatting
                    // cannot change the signed bytes.
                    writer.WriteRawValue(value.GetRawText());
                    return;
                case JsonValueKind.True:
                    writer.WriteBooleanValue(true);
                    return;
                case JsonValueKind.False:
                    writer.WriteBooleanValue(false);
                    return;
                case JsonValueKind.Null:
                    writer.WriteNullValue();
                    return;
                default:
                    // Only Undefined remains, which a parsed document does not produce for real
                    // values.
                    throw Failure("snapshot_request_invalid");
            }
        }
        using MemoryStream stream = new();
        // Disposing the writer flushes it before ToArray reads the stream.
        using (Utf8JsonWriter writer = new(stream)) Write(writer, envelope, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Frame layout is a 4-byte little-endian length and then the body; a 300-byte body gets the
    /// header 2C 01 00 00.
    /// </summary>
    internal static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> bytes, CancellationToken token)
    {
        if (bytes.Length is < 2 or > MaximumResponseBytes) throw Failure("snapshot_response_invalid");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    internal static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        byte[] header = new byte[4];
        await ReadExactAsync(stream, header, token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A corrupt header decoding to a negative or huge length fails here before any buffer is
        // allocated.
        if (length is < 2 or > MaximumResponseBytes) throw Failure("snapshot_response_invalid");
        byte[] bytes = new byte[length];
        await ReadExactAsync(stream, bytes, token);
        return bytes;
    }

    /// <summary>
    /// Every object must carry exactly its expected keys, and ok chooses whether "result" or
    /// "error" is expected. Only an error whose code matches ReasonPattern, or a diagnostic that is
    /// consistent in status, completeness, verification, timing and endpoints, is accepted.
    /// Unexpected parser or lookup exceptions become snapshot_response_invalid, while codes raised
    /// here keep their own value.
    /// </summary>
    internal static StudioServiceSnapshotOutput ParseResponse(
        byte[] bytes, string requestId, StudioSnapshotServerIdentity server, long invocationStarted, long receivedAt)
    {
        try
        {
            if (bytes.Length > MaximumResponseBytes) throw Failure("snapshot_response_invalid");
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
            JsonElement root = document.RootElement;
            // Read before Exact because its value decides which key set is required.
            bool ok = Boolean(root, "ok");
            Exact(root, "protocolVersion", "requestId", "operation", "ok", "serviceVersion", "completedAtMs", ok ? "result" : "error");
            if (Number(root, "protocolVersion", 1, 1) != 1 || Text(root, "requestId", 36) != requestId
                || Text(root, "operation", 32) != Operation)
                throw Failure("snapshot_response_invalid");
            string serviceVersion = Text(root, "serviceVersion", 64);
            if (!ServiceVersionPattern.IsMatch(serviceVersion)) throw Failure("snapshot_response_invalid");
            long completedAt = Number(root, "completedAtMs", 0, long.MaxValue);
            // With invocationStarted 1,000,000 and receivedAt 1,004,000, completedAt must lie in
            // 970,000..1,034,000 to allow for clock skew.
            if (completedAt < invocationStarted - 30_000 || completedAt > receivedAt + 30_000)
                throw Failure("snapshot_response_invalid");
            if (!ok)
            {
                JsonElement error = root.GetProperty("error");
                Exact(error, "code", "message", "retryable");
                string code = Text(error, "code", 64);
                if (!ReasonPattern.IsMatch(code)) throw Failure("snapshot_response_invalid");
                // Message and retryable are only type- and length-checked; the output keeps only
                // the code and the service version.
                _ = Text(error, "message", 512);
                _ = Boolean(error, "retryable");
                return StudioServiceSnapshotOutput.Unknown(code, invocationStarted, receivedAt) with { ServiceVersion = serviceVersion };
            }
            JsonElement result = root.GetProperty("result");
            Exact(result, "studioService");
            JsonElement diagnostic = result.GetProperty("studioService");
            // Caps the diagnostic at 60 KiB of its own JSON text, inside the 64 KiB frame.
            if (Encoding.UTF8.GetByteCount(diagnostic.GetRawText()) > 60 * 1024) throw Failure("snapshot_response_invalid");
            Exact(diagnostic, "schemaVersion", "status", "complete", "reasonCode", "startedAtMs", "completedAtMs",
                "elapsedMs", "contextVerified", "context", "processes");
            _ = Number(diagnostic, "schemaVersion", 1, 1);
            string status = Text(diagnostic, "status", 16);
            if (status is not ("available" or "unknown"))
                throw Failure("snapshot_response_invalid");
            bool complete = Boolean(diagnostic, "complete");
            JsonElement reason = diagnostic.GetProperty("reasonCode");
            string? diagnosticReason = reason.ValueKind == JsonValueKind.Null ? null : Text(diagnostic, "reasonCode", 64);
            if (diagnosticReason is not null && !ReasonPattern.IsMatch(diagnosticReason))
                throw Failure("snapshot_response_invalid");
            long startedAt = Number(diagnostic, "startedAtMs", 0, long.MaxValue);
            // The minimum of startedAt forbids a diagnostic that ends before it starts.
            long diagnosticCompletedAt = Number(diagnostic, "completedAtMs", startedAt, long.MaxValue);
            long elapsed = Number(diagnostic, "elapsedMs", 0, 24 * 60 * 60 * 1000);
            if (startedAt < invocationStarted - 30_000 || diagnosticCompletedAt > completedAt || diagnosticCompletedAt > receivedAt + 30_000)
                throw Failure("snapshot_response_invalid");
            bool verified = Boolean(diagnostic, "contextVerified");
            JsonElement contextElement = diagnostic.GetProperty("context");
            StudioSnapshotContext? context = null;
            if (contextElement.ValueKind != JsonValueKind.Null)
            {
                Exact(contextElement, "processId", "creationId", "sessionId", "localService", "unimpersonated", "registeredScmProcess");
                context = new StudioSnapshotContext((int)Number(contextElement, "processId", 1, int.MaxValue),
                    CreationId(contextElement), (int)Number(contextElement, "sessionId", 0, int.MaxValue),
                    Boolean(contextElement, "localService"), Boolean(contextElement, "unimpersonated"),
                    Boolean(contextElement, "registeredScmProcess"));
                // A verified context must describe the same process the transport reported,
                // running in session 0, and have all three service flags true.
                if (verified && (context.ProcessId != server.ProcessId || context.CreationId != server.CreationId
                    || context.SessionId != 0 || !context.LocalService || !context.Unimpersonated || !context.RegisteredScmProcess))
                    throw Failure("snapshot_context_invalid");
            }
            if (verified && context is null) throw Failure("snapshot_context_invalid");
            if (complete)
            {
                // A complete snapshot must be available, verified, have no reason code, and take
                // at most 5,000 ms.
                if (status != "available" || diagnosticReason is not null || !verified || elapsed > 5_000)
                    throw Failure("snapshot_context_invalid");
            }
            // Parsed as (status == "available") != complete: available and complete must agree,
            // and "unknown" must carry a reason, for example status "unknown", complete false,
            // reasonCode "scm_busy".
            if (status == "available" != complete || (status == "unknown" && diagnosticReason is null))
                throw Failure("snapshot_response_invalid");
            JsonElement processesElement = diagnostic.GetProperty("processes");
            if (processesElement.ValueKind != JsonValueKind.Array || processesElement.GetArrayLength() > 128)
                throw Failure("snapshot_response_invalid");
            List<StudioSnapshotProcess> processes = [];
            HashSet<int> processIds = [];
            int totalEndpoints = 0;
            foreach (JsonElement item in processesElement.EnumerateArray())
            {
                Exact(item, "pid", "creationId", "sessionId", "version", "endpoints");
                int pid = (int)Number(item, "pid", 1, int.MaxValue);
                if (!processIds.Add(pid)) throw Failure("snapshot_response_invalid");
                string creationId = CreationId(item);
                // Studio processes need session 1 or higher, unlike the service context, which
                // must be in session 0.
                int sessionId = (int)Number(item, "sessionId", 1, int.MaxValue);
                string version = Text(item, "version", 128);
                if (!VersionPattern.IsMatch(version)) throw Failure("snapshot_response_invalid");
                JsonElement endpointElements = item.GetProperty("endpoints");
                if (endpointElements.ValueKind != JsonValueKind.Array || endpointElements.GetArrayLength() > 64)
                    throw Failure("snapshot_response_invalid");
                List<StudioSnapshotEndpoint> endpoints = [];
                HashSet<string> endpointKeys = new(StringComparer.Ordinal);
                foreach (JsonElement endpointElement in endpointElements.EnumerateArray())
                {
                    Exact(endpointElement, "host", "port");
                    string host = Text(endpointElement, "host", 9);
                    int port = (int)Number(endpointElement, "port", 1024, 65535);
                    // Duplicate host:port pairs are rejected within one process; across processes
                    // only the total count below applies.
                    if (host is not ("127.0.0.1" or "::1") || !endpointKeys.Add(host + ":" + port))
                        throw Failure("snapshot_response_invalid");
                    // No more than 128 endpoints across all processes together, even though each
                    // process may list up to 64.
                    if (++totalEndpoints > 128) throw Failure("snapshot_response_invalid");
                    endpoints.Add(new StudioSnapshotEndpoint(host, port));
                }
                processes.Add(new StudioSnapshotProcess(pid, creationId, sessionId, version, endpoints.AsReadOnly()));
            }
            // Process entries are accepted only from a verified, complete snapshot; otherwise the
            // list must be empty.
            if (!verified || !complete)
            {
                if (processes.Count != 0) throw Failure("snapshot_context_invalid");
            }
            StudioSnapshotDiagnostic value = new(1, status, complete, diagnosticReason, startedAt,
                diagnosticCompletedAt, elapsed, verified, context, processes.AsReadOnly());
            // Available is true only for a complete, available snapshot; then the reason is null,
            // otherwise it is the diagnostic's reason or snapshot_incomplete.
            return new StudioServiceSnapshotOutput(1, "studio-service-snapshot",
                complete && status == "available", complete && status == "available" ? null : diagnosticReason ?? "snapshot_incomplete",
                serviceVersion, value);
        }
        catch (ProvisioningException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw Failure("snapshot_response_invalid");
        }
    }

    /// <summary>
    /// Each property must be listed and appear once, and the count check then ensures that no
    /// listed key is missing. For keys (a, b), {"a":1,"a":2} fails as a duplicate and {"a":1} fails
    /// as incomplete.
    /// </summary>
    private static void Exact(JsonElement element, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Failure("snapshot_response_invalid");
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            if (!keys.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                throw Failure("snapshot_response_invalid");
        if (seen.Count != keys.Length) throw Failure("snapshot_response_invalid");
    }

    private static long Number(JsonElement parent, string name, long minimum, long maximum)
    {
        // Only integer text within the range passes, so "1.5" fails; a non-number value makes
        // TryGetInt64 throw, which ParseResponse turns into the same code.
        if (!parent.TryGetProperty(name, out JsonElement value) || !value.TryGetInt64(out long number)
            || number < minimum || number > maximum)
            throw Failure("snapshot_response_invalid");
        return number;
    }

    private static string Text(JsonElement parent, string name, int maximum)
    {
        JsonElement value = parent.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String) throw Failure("snapshot_response_invalid");
        string text = value.GetString()!;
        // Length is counted in UTF-16 code units; empty strings are always rejected.
        if (text.Length is < 1 || text.Length > maximum) throw Failure("snapshot_response_invalid");
        return text;
    }

    private static bool Boolean(JsonElement parent, string name)
    {
        JsonElement value = parent.GetProperty(name);
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Failure("snapshot_response_invalid");
        return value.GetBoolean();
    }

    private static string CreationId(JsonElement parent)
    {
        string text = Text(parent, "creationId", 20);
        // NumberStyles.None allows digits only, and the round-trip comparison rejects leading
        // zeros: "0042" parses as 42 but does not equal "42".
        if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong nonzero)
            || nonzero == 0 || text != nonzero.ToString(CultureInfo.InvariantCulture))
            throw Failure("snapshot_response_invalid");
        return text;
    }

    private static void ValidateIdentity(StudioSnapshotServerIdentity identity)
    {
        // The transport's identity needs a positive process id and a CreationId that parses to a
        // nonzero ulong.
        if (identity.ProcessId <= 0 || !ulong.TryParse(identity.CreationId, out ulong value) || value == 0)
            throw Failure("snapshot_server_invalid");
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NormalizeReason(string code)
        => ReasonPattern.IsMatch(code) ? code : "snapshot_unavailable";

    internal static ProvisioningException Failure(string code)
        => new(code, false);

    private static void RequireBeforeDeadline(CancellationTokenSource deadline, TimeProvider clock, long timestamp)
    {
        // Checking elapsed monotonic time as well catches expiry even when the token's timer has
        // not yet been observed.
        if (deadline.IsCancellationRequested || clock.GetElapsedTime(timestamp) >= Timeout)
            throw new OperationCanceledException();
    }

    /// <summary>
    /// A single ReadAsync may return fewer bytes than asked for, so reads repeat until the buffer
    /// is full; a 0 return means the stream ended mid-frame.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream, Memory<byte> bytes, CancellationToken token)
    {
        int position = 0;
        while (position < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes[position..], token);
            if (read == 0) throw Failure("snapshot_response_invalid");
            position += read;
        }
    }
}
