/*
 * Checks an HMAC-SHA256 signature over a canonical JSON form of a request envelope. Canonicalize
 * walks the envelope recursively, sorts object properties by ordinal name, writes without
 * whitespace, and drops a property named "signature" only when it sits directly inside an object
 * held by an "authentication" property. Verify hashes that canonical bytes with the secret and
 * compares the result in fixed time against the signature after base64url decoding.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelbeTec.Service.Control;

/// <summary>
/// Service-side verifier for the canonical request signature. It removes
/// only the signature property of the authentication object and rewrites the
/// envelope with ordinal property order and no whitespace.
/// </summary>
internal static class CanonicalRequestSignature
{
    internal static bool Verify(ServiceRequest request, ReadOnlySpan<byte> secret)
    {
        var expected = HMACSHA256.HashData(secret, Canonicalize(request.Envelope));
        byte[] actual;
        // A signature that is not valid base64 after decoding yields false rather than an
        // exception.
        try { actual = DecodeBase64Url(request.Authentication.Signature); }
        catch (FormatException) { return false; }
        // The expected hash is 32 bytes, so any decoded signature of another length is rejected
        // before the timing-safe comparison.
        return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    internal static byte[] Canonicalize(JsonElement envelope)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        WriteElement(writer, envelope, authentication: false);
        writer.Flush();
        return stream.ToArray();
    }

    private static void WriteElement(Utf8JsonWriter writer, JsonElement element, bool authentication)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    // The flag is true only for the value of an "authentication" property, so a
                    // "signature" property anywhere else is kept and signed.
                    if (authentication && property.NameEquals("signature")) continue;
                    writer.WritePropertyName(property.Name);
                    WriteElement(writer, property.Value, property.NameEquals("authentication"));
                }
                writer.WriteEndObject();
                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) WriteElement(writer, item, false);
                writer.WriteEndArray();
                return;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                return;
            case JsonValueKind.Number:
                // Numbers keep their raw source text, so 1 and 1.0 canonicalize differently and
                // the signer must emit the same textual form.
                writer.WriteRawValue(element.GetRawText());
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
                // Undefined or any other kind makes the whole request malformed instead of being
                // skipped.
                throw new ServiceProtocolException("malformed_request", "The service request is malformed.");
        }
    }

    private static byte[] DecodeBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a 43-character value gets (4 - 3) % 4 = 1 "=", while a
        // 44-character value gets (4 - 0) % 4 = 0.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
