/*
 * Turns a UTF-8 JSON service request into a ServiceRequest and rejects anything outside a fixed
 * schema. Parse loads the bytes into a JsonDocument with strict options, then checks the root,
 * caller and authentication objects field by field through the Require helpers. After that,
 * ValidatePayload applies the rules for the chosen operation. Every rejection is a
 * ServiceProtocolException built by Invalid, with the code "malformed_request" except for a
 * non-loopback register host. The payload and root are cloned before the document is disposed, so
 * the returned request stays usable.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelbeTec.Service.Control;

internal static partial class ServiceRequestParser
{
    /// <summary>
    /// All seven root keys are required and no others are accepted, so a missing key or an extra
    /// key rejects the whole request.
    /// </summary>
    private static readonly string[] RootKeys = ["protocolVersion", "requestId", "operation", "sentAtMs", "caller", "authentication", "payload"];
    private static readonly string[] CallerKeys = ["installationId", "channel", "architecture", "role", "userSid", "sessionId", "processId", "executableSha256", "signerThumbprint", "appVersion"];
    private static readonly string[] AuthenticationKeys = ["credentialId", "keyVersion", "nonce", "signature"];
    /// <summary>
    /// Matching is ordinal, so "Negotiate" is unsupported. Each of the ten entries has its own case
    /// in ValidatePayload.
    /// </summary>
    private static readonly HashSet<string> Operations = new(["negotiate", "register", "renew", "release", "health", "diagnostics", "shutdown", "studio_snapshot", "studio_preferences", "studio_service_snapshot"], StringComparer.Ordinal);

    /// <summary>
    /// Parses the complete service envelope and schema without exposing JsonDocument beyond this bounded parser.
    /// </summary>
    internal static ServiceRequest Parse(ReadOnlySpan<byte> utf8)
    {
        JsonDocument document;
        try
        {
            // JsonDocument.Parse cannot keep a span, so the bytes are copied into an array.
            // Nesting deeper than 16 levels raises JsonException and becomes malformed_request.
            // Duplicate property names parse without error here and are caught later by
            // RequireExactObject.
            document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 });
        }
        catch (JsonException) { throw Invalid("malformed_request", "The service request is not valid JSON."); }

        // Disposing the document releases its pooled buffers, so every JsonElement kept after this
        // block must be cloned first.
        using (document)
        {
            JsonElement root = document.RootElement;
            RequireExactObject(root, RootKeys);
            int protocolVersion = RequireInt32(root, "protocolVersion", 1, 65535);
            string requestId = RequireUuid(root, "requestId");
            string operation = RequireString(root, "operation", 1, 32);
            if (!Operations.Contains(operation)) throw Invalid("malformed_request", "The service operation is unsupported.");
            // The upper bound is 2^53 − 1, the largest integer a JSON double holds exactly.
            long sentAt = RequireInt64(root, "sentAtMs", 0L, 9007199254740991L);

            JsonElement callerElement = RequireObject(root, "caller");
            RequireExactObject(callerElement, CallerKeys);
            // The arguments are read in the order the ServiceCaller constructor takes them. The
            // two hex fields are lowercased after the pattern check, so "ABC…" and "abc…" give the
            // same value. The SID "S-1-5-18" is 8 characters, the minimum: "S-1-", one "5-" group,
            // then "18".
            ServiceCaller caller = new(RequireUuid(callerElement, "installationId"), RequireEnum(callerElement, "channel", ["windows_direct", "windows_store"]), RequireEnum(callerElement, "architecture", ["x64", "arm64"]), RequireEnum(callerElement, "role", ["app", "provisioner"]), RequirePattern(callerElement, "userSid", SidPattern(), 8, 184), RequireInt32(callerElement, "sessionId", 0, int.MaxValue), RequireInt32(callerElement, "processId", 1, int.MaxValue), RequirePattern(callerElement, "executableSha256", Sha256Pattern(), 64, 64).ToLowerInvariant(), RequirePattern(callerElement, "signerThumbprint", ThumbprintPattern(), 40, 64).ToLowerInvariant(), RequirePattern(callerElement, "appVersion", SemverPattern(), 5, 64));

            JsonElement authenticationElement = RequireObject(root, "authentication");
            RequireExactObject(authenticationElement, AuthenticationKeys);
            // The nonce must be 16–128 characters and the signature 32–512, both in the base64url
            // alphabet. Padding "=" is not accepted.
            ServiceAuthentication authentication = new(RequireUuid(authenticationElement, "credentialId"), RequireInt32(authenticationElement, "keyVersion", 1, 65535), RequirePattern(authenticationElement, "nonce", Base64UrlPattern(), 16, 128), RequirePattern(authenticationElement, "signature", Base64UrlPattern(), 32, 512));
            JsonElement payload = RequireObject(root, "payload");
            ValidatePayload(operation, payload);
            // Clone detaches the payload and root from the document that is disposed when this
            // block exits.
            return new ServiceRequest(protocolVersion, requestId, operation, sentAt, caller, authentication, payload.Clone(), root.Clone());
        }
    }

    private static void ValidatePayload(string operation, JsonElement payload)
    {
        switch (operation)
        {
            case "studio_snapshot":
            case "studio_service_snapshot":
                // With no allowed keys, only an empty object {} passes.
                RequireExactObject(payload, []);
                break;
            case "studio_preferences":
                RequireExactObject(payload, ["enabled"], ["signalVersion"]);
                // RequireBoolean runs first, so a non-boolean "enabled" fails before signalVersion
                // is looked at. When enabled is true, signalVersion must be present and equal 3.
                // When enabled is false it may be left out, but if present it must still be 3.
                if (RequireBoolean(payload, "enabled") || payload.TryGetProperty("signalVersion", out _))
                    RequireInt32(payload, "signalVersion", 3, 3);
                break;
            case "negotiate":
                RequireExactObject(payload, ["supportedVersions", "minimumServiceVersion"]);
                // The array holds 1–8 entries. Each must be an integer from 1 to 65535 with no
                // repeats: [1, 1] fails when Add returns false for the second 1, and 1.5 fails
                // TryGetInt32.
                JsonElement versions = RequireArray(payload, "supportedVersions", 1, 8);
                HashSet<int> versionSet = [];
                foreach (JsonElement element in versions.EnumerateArray())
                    if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int version) || version < 1 || version > 65535 || !versionSet.Add(version)) throw Invalid("malformed_request");
                RequirePattern(payload, "minimumServiceVersion", SemverPattern(), 5, 64);
                break;
            case "register":
                RequireExactObject(payload, ["target", "requestedLeaseMs"], ["previousLeaseId"]);
                JsonElement target = RequireObject(payload, "target");
                RequireExactObject(target, ["host", "port"]);
                if (RequireString(target, "host", 1, 64) != "127.0.0.1") throw Invalid("invalid_route");
                RequireInt32(target, "port", 1024, 65535);
                // The lease request must be between 10000 and 15000 milliseconds inclusive, the
                // same range renew uses.
                RequireInt32(payload, "requestedLeaseMs", 10000, 15000);
                // previousLeaseId is optional and is checked as a UUID only when present.
                if (payload.TryGetProperty("previousLeaseId", out _)) RequireUuid(payload, "previousLeaseId");
                break;
            case "renew":
                RequireExactObject(payload, ["leaseId", "ownerEpoch", "requestedLeaseMs"]);
                RequireLeaseId(payload, "leaseId");
                // ownerEpoch starts at 1, so 0 or a negative epoch is rejected.
                RequireInt64(payload, "ownerEpoch", 1L, long.MaxValue);
                RequireInt32(payload, "requestedLeaseMs", 10000, 15000);
                break;
            case "release":
                RequireExactObject(payload, ["leaseId", "ownerEpoch", "reason"]);
                RequireLeaseId(payload, "leaseId");
                RequireInt64(payload, "ownerEpoch", 1L, long.MaxValue);
                RequireEnum(payload, "reason", ["normal_shutdown", "app_restart", "user_disconnect"]);
                break;
            case "health":
                RequireExactObject(payload, ["scope"], ["leaseId"]);
                RequireEnum(payload, "scope", ["service", "ownership", "forwarding"]);
                if (payload.TryGetProperty("leaseId", out _)) RequireLeaseId(payload, "leaseId");
                break;
            case "diagnostics":
                RequireExactObject(payload, ["sections", "includeRecentFailures"]);
                // The maximum of 7 equals the number of known section names. With duplicates
                // rejected, a full array lists each section once.
                JsonElement sections = RequireArray(payload, "sections", 1, 7);
                HashSet<string> sectionsSet = [];
                foreach (JsonElement element in sections.EnumerateArray())
                {
                    // A non-string element becomes null, so numbers or objects fail the same check
                    // as unknown names.
                    string? section = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
                    if (section is null || !new[] { "service", "listeners", "hosts", "ownership", "forwarding", "repair", "logs" }.Contains(section) || !sectionsSet.Add(section)) throw Invalid("malformed_request");
                }
                RequireBoolean(payload, "includeRecentFailures");
                break;
            case "shutdown":
                RequireExactObject(payload, ["reason"], ["expectedServiceVersion"]);
                RequireEnum(payload, "reason", ["upgrade", "repair", "uninstall"]);
                if (payload.TryGetProperty("expectedServiceVersion", out _)) RequirePattern(payload, "expectedServiceVersion", SemverPattern(), 5, 64);
                break;
        }
    }

    // Property set matching is exact and rejects duplicates or unknown protocol fields.
    private static void RequireExactObject(JsonElement element, string[] required, string[]? optional = null)
    {
        // The allowed set is required plus optional. A property name seen twice fails on the
        // second Add: {"a":1,"a":2} is rejected even though JsonDocument accepted it.
        if (element.ValueKind != JsonValueKind.Object) throw Invalid();
        HashSet<string> allowed = new(required.Concat(optional ?? []), StringComparer.Ordinal);
        HashSet<string> present = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            if (!allowed.Contains(property.Name) || !present.Add(property.Name)) throw Invalid();
        // This runs after the loop, so an object with only optional keys still fails when a
        // required key is absent.
        if (required.Any(key => !present.Contains(key))) throw Invalid();
    }

    private static JsonElement RequireObject(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Object) throw Invalid();
        return element;
    }
    private static JsonElement RequireArray(JsonElement parent, string name, int minimum, int maximum)
    {
        // Both length bounds are inclusive, and GetArrayLength is called only after the kind check
        // has confirmed an array.
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < minimum || element.GetArrayLength() > maximum) throw Invalid();
        return element;
    }
    private static string RequireString(JsonElement parent, string name, int minimum, int maximum)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String) throw Invalid();
        // The null-forgiving operator is sound because ValueKind is String. Length counts UTF-16
        // code units, not bytes.
        string value = element.GetString()!;
        if (value.Length < minimum || value.Length > maximum) throw Invalid();
        return value;
    }
    private static string RequirePattern(JsonElement parent, string name, Regex pattern, int minimum, int maximum)
    {
        string value = RequireString(parent, name, minimum, maximum);
        if (!pattern.IsMatch(value)) throw Invalid();
        return value;
    }
    private static string RequireUuid(JsonElement parent, string name)
    {
        string value = RequireString(parent, name, 36, 36);
        // The "D" format accepts only 8-4-4-4-12 hex with hyphens, so braced or unhyphenated forms
        // are rejected. The value is returned lowercased.
        if (!Guid.TryParseExact(value, "D", out _)) throw Invalid();
        return value.ToLowerInvariant();
    }
    private static string RequireLeaseId(JsonElement parent, string name) => RequireUuid(parent, name);
    private static string RequireEnum(JsonElement parent, string name, string[] allowed)
    {
        string value = RequireString(parent, name, 1, 64);
        // The comparison is ordinal, so case must match exactly.
        if (!allowed.Contains(value, StringComparer.Ordinal)) throw Invalid();
        return value;
    }
    private static int RequireInt32(JsonElement parent, string name, int minimum, int maximum)
    {
        // Fractional or out-of-range numbers fail TryGetInt32. Bounds are inclusive, so
        // RequireInt32(x, 3, 3) accepts only 3.
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value) || value < minimum || value > maximum) throw Invalid();
        return value;
    }
    private static long RequireInt64(JsonElement parent, string name, long minimum, long maximum)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out long value) || value < minimum || value > maximum) throw Invalid();
        return value;
    }
    private static bool RequireBoolean(JsonElement parent, string name)
    {
        // Only the JSON literals true and false pass. The string "true" is rejected.
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid();
        return element.GetBoolean();
    }
    /// <summary>
    /// The default code and message give no field name, so every helper failure looks the same to
    /// the caller.
    /// </summary>
    private static ServiceProtocolException Invalid(string code = "malformed_request", string message = "The service request is malformed.") => new(code, message, null);

    /// <summary>
    /// An "S-1-" prefix followed by 1 to 15 numeric parts separated by hyphens.
    /// </summary>
    [GeneratedRegex(@"^S-1-(?:\d+-){1,14}\d+$", RegexOptions.CultureInvariant)] private static partial Regex SidPattern();
    [GeneratedRegex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    /// <summary>
    /// 40 to 64 hex characters, which covers both a 40-character and a 64-character hex thumbprint.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{40,64}$", RegexOptions.CultureInvariant)] private static partial Regex ThumbprintPattern();
    [GeneratedRegex(@"^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)] private static partial Regex Base64UrlPattern();
    /// <summary>
    /// Three numeric parts with optional "-prerelease" and "+build" suffixes. The shortest match is
    /// "1.2.3", which fits the 5-character minimum used by callers.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)] private static partial Regex SemverPattern();
}
