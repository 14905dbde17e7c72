using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Accepts an IPv6 literal with a numeric scope, such as fe80::1%12, and reports how its scope
    /// digits read. It fails for a missing, leading, trailing or repeated '%', for a non-IPv6
    /// address part, and for a scope that is zero or not a plain decimal number.
    /// </summary>
    private static bool TryClassifyNumericIpv6ScopeIdentifier(string literal, out HttpSysIpv6ScopeSyntax syntax)
    {
        syntax = HttpSysIpv6ScopeSyntax.None;
        // Comparing LastIndexOf with IndexOf makes sure there is exactly one '%'; "a%b%c" fails
        // here before any parsing.
        int separatorIndex = literal.LastIndexOf('%');
        if (separatorIndex <= 0 || separatorIndex != literal.IndexOf('%') || separatorIndex == literal.Length - 1)
        {
            return false;
        }
        if (!IPAddress.TryParse(literal.Substring(0, separatorIndex), out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }
        string scope = literal.Substring(separatorIndex + 1);
        // The ten-digit cap plus uint.TryParse rejects values that do not fit in 32 bits:
        // "4294967295" passes, while "4294967296" fails to parse.
        if (scope.Length is <= 0 or > 10 || !scope.All(character => character >= '0' && character <= '9') || !uint.TryParse(scope, out uint scopeId) || scopeId == 0)
        {
            return false;
        }
        // A scope beginning with "25" and longer than two digits, such as "2512", is classed
        // unambiguous; "12" or a bare "25" is classed ambiguous. Note that "25" is also the
        // percent-encoding of '%' itself.
        syntax = scope.StartsWith("25", StringComparison.Ordinal) && scope.Length > 2 ? HttpSysIpv6ScopeSyntax.NumericUnambiguous : HttpSysIpv6ScopeSyntax.NumericAmbiguous;
        return true;
    }

    private static bool TryParseHttpSysPortSuffix(string suffix, out int port)
    {
        port = 0;
        if (suffix.StartsWith(":", StringComparison.Ordinal) && !suffix.Substring(1).Contains(':'))
        {
            return TryParseHttpSysPort(suffix.Substring(1), out port);
        }
        return false;
    }

    private static bool TrySplitHttpSysPortAndBinding(string suffix, out int port, out string binding)
    {
        port = 0;
        binding = string.Empty;
        if (!suffix.StartsWith(":", StringComparison.Ordinal))
        {
            return false;
        }
        // A result of -1 (no second colon) or 1 (empty port, as in "::x") both fall under the <= 1
        // test and fail.
        int separatorIndex = suffix.IndexOf(':', 1);
        if (separatorIndex <= 1 || !TryParseHttpSysPort(suffix.Substring(1, separatorIndex - 1), out port))
        {
            return false;
        }
        binding = suffix.Substring(separatorIndex + 1);
        return binding.Length > 0;
    }

    /// <summary>
    /// Accepts one to five ASCII digits whose value lies in 1..65535. The digit check comes first,
    /// so signs, spaces and non-ASCII digits never reach int.TryParse.
    /// </summary>
    private static bool TryParseHttpSysPort(string rawPort, out int port)
    {
        port = 0;
        // Leading zeros are allowed: "00080" gives 80. "0" and "99999" parse but then fail the
        // range checks.
        if (rawPort.Length is > 0 and <= 5 && rawPort.All(character => character >= '0' && character <= '9') && int.TryParse(rawPort, out port))
        {
            if (port > 0)
            {
                return port <= 65535;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// A host is valid if it is the wildcard "+" or "*", or a non-empty run of ASCII letters,
    /// digits, '-', '.' and '_'. An empty string is rejected.
    /// </summary>
    private static bool IsValidHttpSysPrimaryHostCandidate(string host)
    {
        if (!host.Equals("+", StringComparison.Ordinal) && !host.Equals("*", StringComparison.Ordinal))
        {
            if (host.Length > 0)
            {
                return host.All(character => character >= '0' && character <= '9' || character >= 'A' && character <= 'Z' || character >= 'a' && character <= 'z' || character == '-' || character == '.' || character == '_');
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// A binding is valid if it is an IPv4 or IPv6 address. A bracketed address may carry a numeric
    /// scope, and the brackets are removed before parsing.
    /// </summary>
    private static bool IsValidHttpSysBindingCandidate(string binding)
    {
        string candidate = binding;
        if (binding.StartsWith("[", StringComparison.Ordinal) && binding.EndsWith("]", StringComparison.Ordinal) && binding.Length > 2)
        {
            string literal = binding.Substring(1, binding.Length - 2);
            // A bracketed literal with a valid numeric scope is accepted here without the general
            // parse below.
            if (TryClassifyNumericIpv6ScopeIdentifier(literal, out _))
            {
                return true;
            }
            candidate = literal;
        }
        // IPAddress.TryParse is lenient and accepts short forms such as "1" as 0.0.0.1. The strict
        // binding check further down does not.
        if (IPAddress.TryParse(candidate, out var address))
        {
            if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return true;
            }
            return false;
        }
        return false;
    }

    private static bool TryGetUrlPrefixPort(string prefix, out int port)
    {
        port = 0;
        // Any whitespace anywhere makes the prefix fail, so a trailing space or newline cannot
        // slip into the host or port.
        if (prefix.Length == 0 || prefix.Any(char.IsWhiteSpace))
        {
            return false;
        }
        int schemeSeparator = prefix.IndexOf("://", StringComparison.Ordinal);
        if (schemeSeparator <= 0)
        {
            return false;
        }
        string scheme = prefix.Substring(0, schemeSeparator);
        if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        int authorityStart = schemeSeparator + 3;
        int pathStart = prefix.IndexOf('/', authorityStart);
        if (pathStart <= authorityStart)
        {
            return false;
        }
        string authority = prefix.Substring(authorityStart, pathStart - authorityStart);
        string host;
        // If the extended form fails, parsing goes on below. For example, "[::1]:80" has no
        // binding part, so it fails here and is then read as a plain bracketed host.
        if (TryGetExtendedHttpSysUrlPrefixPort(authority, out port))
        {
            return true;
        }
        string rawPort = null;
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            int closingBracket = authority.IndexOf(']');
            if (closingBracket <= 1 || !authority.Substring(1, closingBracket - 1).All(character => character == ':' || (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F') || (character >= 'a' && character <= 'f')))
            {
                return false;
            }
            host = authority.Substring(0, closingBracket + 1);
            if (closingBracket + 1 < authority.Length)
            {
                if (authority[closingBracket + 1] != ':')
                {
                    return false;
                }
                // An empty port after the colon, as in "[::1]:", leaves rawPort empty, and the
                // length check below rejects it.
                rawPort = authority.Substring(closingBracket + 2);
            }
        }
        else
        {
            // The last colon splits host from port. Any colon left in the host is then rejected,
            // so an unbracketed IPv6 literal cannot pass.
            int portSeparator = authority.LastIndexOf(':');
            host = portSeparator >= 0 ? authority.Substring(0, portSeparator) : authority;
            if (portSeparator >= 0)
            {
                rawPort = authority.Substring(portSeparator + 1);
            }
            if (host.Contains(':') || (host.Length > 0 && !host.Equals("+", StringComparison.Ordinal) && !host.Equals("*", StringComparison.Ordinal) && !host.All(character => (character >= '0' && character <= '9') || (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || character == '-' || character == '.' || character == '_')))
            {
                return false;
            }
        }
        // A bare ":80" authority gives an empty host with a port and is accepted. An empty host
        // with no port is not.
        if (host.Length == 0 && rawPort == null)
        {
            return false;
        }
        if (rawPort == null)
        {
            port = scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? 80 : 443;
            return true;
        }
        if (rawPort.Length is > 0 and <= 5 && rawPort.All(character => character >= '0' && character <= '9') && int.TryParse(rawPort, out port))
        {
            if (port > 0)
            {
                return port <= 65535;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Recognises the authority form host:port:binding, where the host is "+", "*", a name, or a
    /// bracketed IPv6 literal, and the binding must pass the strict address check. Every failure
    /// path leaves the port at 0.
    /// </summary>
    private static bool TryGetExtendedHttpSysUrlPrefixPort(string authority, out int port)
    {
        port = 0;
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            int closingBracket = authority.IndexOf(']');
            if (closingBracket <= 1)
            {
                return false;
            }
            string literal = authority.Substring(1, closingBracket - 1);
            // "[::1]:80:[::1]" passes and gives 80. An IPv4-mapped host literal is refused even if
            // it parses.
            if (literal.All(character => character == ':' || (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F') || (character >= 'a' && character <= 'f')) && IPAddress.TryParse(literal, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv4MappedToIPv6 && TrySplitHttpSysPortAndBinding(authority.Substring(closingBracket + 1), out port, out var binding) && IsValidStrictExtendedHttpSysBinding(binding))
            {
                return true;
            }
            // TrySplitHttpSysPortAndBinding may already have set the port before the binding check
            // failed, so it is cleared here.
            port = 0;
            return false;
        }
        // The host ends at the first colon and the port at the second. Everything after that is
        // the binding, so "h:80:[::1]" yields the binding "[::1]".
        int hostSeparator = authority.IndexOf(':');
        if (hostSeparator <= 0)
        {
            return false;
        }
        int bindingSeparator = authority.IndexOf(':', hostSeparator + 1);
        // This rejects both a missing second colon and an empty port such as "h::x".
        if (bindingSeparator <= hostSeparator + 1)
        {
            return false;
        }
        string host = authority.Substring(0, hostSeparator);
        if (!host.Equals("+", StringComparison.Ordinal) && !host.Equals("*", StringComparison.Ordinal) && !host.All(character => (character >= '0' && character <= '9') || (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || character == '-' || character == '.' || character == '_'))
        {
            return false;
        }
        string rawPort = authority.Substring(hostSeparator + 1, bindingSeparator - hostSeparator - 1);
        if (rawPort.Length is <= 0 or > 5 || !rawPort.All(character => character >= '0' && character <= '9') || !int.TryParse(rawPort, out port) || port <= 0 || port > 65535)
        {
            port = 0;
            return false;
        }
        if (!IsValidStrictExtendedHttpSysBinding(authority.Substring(bindingSeparator + 1)))
        {
            port = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Strict address check for an extended binding. It allows either a bracketed IPv6 literal or a
    /// full four-part dotted IPv4 address. An unbracketed IPv6 address fails because it contains
    /// ':'.
    /// </summary>
    private static bool IsValidStrictExtendedHttpSysBinding(string binding)
    {
        string[] octets = binding.Split('.');
        if (binding.StartsWith("[", StringComparison.Ordinal))
        {
            string literal = binding.Length <= 2 ? string.Empty : binding.Substring(1, binding.Length - 2);
            if (binding.EndsWith("]", StringComparison.Ordinal) && binding.Length > 2 && literal.All(character => (character == ':' || character == '.' || (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F')) || (character >= 'a' && character <= 'f')) && IPAddress.TryParse(literal, out var address))
            {
                return address.AddressFamily == AddressFamily.InterNetworkV6;
            }
            return false;
        }
        if (!binding.Contains(':') && octets.Length == 4 && octets.All(octet => octet.Length is > 0 and <= 3 && octet.All(character => character >= '0' && character <= '9') && byte.TryParse(octet, out _)) && IPAddress.TryParse(binding, out var ipv4Address))
        {
            return ipv4Address.AddressFamily == AddressFamily.InterNetwork;
        }
        return false;
    }

    private static bool IsExpectedLoopbackPrefix(string prefix)
    {
        return TryGetExpectedLoopbackPrefixFamily(prefix, out _);
    }

    private static bool TryGetExpectedLoopbackPrefixFamily(string prefix, out AddressFamily family)
    {
        if (prefix.Equals("http://127.0.0.1:80/", StringComparison.OrdinalIgnoreCase) || prefix.Equals("http://127.0.0.1:80:127.0.0.1/", StringComparison.OrdinalIgnoreCase))
        {
            family = AddressFamily.InterNetwork;
            return true;
        }
        if (prefix.Equals("http://[::1]:80/", StringComparison.OrdinalIgnoreCase) || prefix.Equals("http://[::1]:80:[::1]/", StringComparison.OrdinalIgnoreCase))
        {
            family = AddressFamily.InterNetworkV6;
            return true;
        }
        family = AddressFamily.Unknown;
        return false;
    }

    /// <summary>
    /// Only this exact wildcard prefix on port 80 is accepted, ignoring case.
    /// </summary>
    private static bool IsPermittedLowerPriorityWeakWildcardPrefix(string prefix)
    {
        return prefix.Equals("http://*:80/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs exactly two entries: one expected IPv4 loopback prefix and one expected IPv6 loopback
    /// prefix. Two IPv4 forms, or a third entry of any kind, give false.
    /// </summary>
    private static bool HasExactLoopbackPrefixPair(IReadOnlyCollection<string> prefixes)
    {
        if (prefixes.Count == 2 && prefixes.Count(prefix => TryGetExpectedLoopbackPrefixFamily(prefix, out var family) && family == AddressFamily.InterNetwork) == 1)
        {
            return prefixes.Count(prefix => TryGetExpectedLoopbackPrefixFamily(prefix, out var family) && family == AddressFamily.InterNetworkV6) == 1;
        }
        return false;
    }

    /// <summary>
    /// Both probes share one client that bypasses any configured proxy. Each connect is limited to
    /// 1 second and each whole request to 2 seconds.
    /// </summary>
    internal static async Task<HealthEvidence> InspectHealthAsync()
    {
        using SocketsHttpHandler handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(1.0),
            UseProxy = false
        };
        using HttpClient client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(2.0)
        };
        // The two probes run at the same time. InspectHealthEndpointAsync turns its own failures
        // into Unowned, so WhenAll does not fail because of an unreachable endpoint.
        Task<ServiceEndpointHealthEvidence> ipv4Task = InspectHealthEndpointAsync(client, "http://127.0.0.1/__welbetec_service/health/v1");
        Task<ServiceEndpointHealthEvidence> ipv6Task = InspectHealthEndpointAsync(client, "http://[::1]/__welbetec_service/health/v1");
        await Task.WhenAll(ipv4Task, ipv6Task);
        // Both tasks have already finished at this point, so these awaits only read their results.
        return CombineHealthEvidence(await ipv4Task, await ipv6Task);
    }

    /// <summary>
    /// Merges the two per-endpoint answers. Both must be owned and must report the same, non-null
    /// service version and protocol version to count as consistent.
    /// </summary>
    internal static HealthEvidence CombineHealthEvidence(ServiceEndpointHealthEvidence ipv4, ServiceEndpointHealthEvidence ipv6)
    {
        bool consistent = ipv4.Owned && ipv6.Owned && ipv4.ServiceVersion != null && ipv4.ProtocolVersion.HasValue && string.Equals(ipv4.ServiceVersion, ipv6.ServiceVersion, StringComparison.Ordinal) && ipv4.ProtocolVersion == ipv6.ProtocolVersion;
        if (!consistent)
        {
            // On mismatch the per-endpoint ownership flags are still passed on, but lease and
            // forwarding states fall back to "unknown" and "degraded" and no versions are given.
            return new HealthEvidence(ipv4.Owned, ipv6.Owned, false, "unknown", "degraded", null, null);
        }
        // Disagreeing states are downgraded: IPv4 lease "active" with IPv6 "expired" gives
        // "unknown", and differing forwarding states give "degraded".
        return new HealthEvidence(true, true, true, string.Equals(ipv4.LeaseState, ipv6.LeaseState, StringComparison.Ordinal) ? ipv4.LeaseState : "unknown", string.Equals(ipv4.ForwardingState, ipv6.ForwardingState, StringComparison.Ordinal) ? ipv4.ForwardingState : "degraded", ipv4.ServiceVersion, ipv4.ProtocolVersion);
    }

    /// <summary>
    /// Marks an endpoint as owned only if the response is 200 and carries exactly one matching
    /// X-WelbeTec-Service header. The body must also name ServiceName as its product, list exactly
    /// the two loopback listeners, and give a version, a protocol number and a known lease state.
    /// </summary>
    internal static async Task<ServiceEndpointHealthEvidence> InspectHealthEndpointAsync(HttpClient client, string endpoint)
    {
        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            // The request carries this fixed Host header instead of the loopback address it is
            // sent to.
            request.Headers.Host = "overlay-host.example";
            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Headers are checked before the body is read (ResponseHeadersRead). A missing
            // Content-Length does not fail this test; the bounded read below still caps the body
            // at 16384 bytes.
            if (response.StatusCode != HttpStatusCode.OK || !response.Headers.TryGetValues("X-WelbeTec-Service", out var values) || values.Count() != 1 || !values.Single().Equals("WelbeTecService/v1", StringComparison.Ordinal) || response.Content.Headers.ContentLength > 16384)
            {
                return ServiceEndpointHealthEvidence.Unowned;
            }
            byte[] body = await ReadBoundedContentAsync(response.Content, 16384);
            if (body == null)
            {
                return ServiceEndpointHealthEvidence.Unowned;
            }
            using JsonDocument document = JsonDocument.Parse(body, new JsonDocumentOptions
            {
                MaxDepth = 4
            });
            JsonElement rootElement = document.RootElement;
            // GetString throws for a non-string value such as a number. The catch below turns that
            // into Unowned, and the same happens if the root is not a JSON object.
            string ownerState = rootElement.TryGetProperty("routeState", out var ownerStateElement) ? ownerStateElement.GetString() ?? "unknown" : "unknown";
            string reportedForwardingState = rootElement.TryGetProperty("forwardingState", out var forwardingStateElement) ? forwardingStateElement.GetString() ?? "degraded" : "degraded";
            string serviceVersion = rootElement.TryGetProperty("serviceVersion", out var serviceVersionElement) ? NormalizeVersion(serviceVersionElement.GetString()) : null;
            // TryGetInt32 throws when the value is not a JSON number, so a quoted protocol version
            // also leads to Unowned. A number outside the Int32 range just leaves the value null.
            int? protocolVersion = rootElement.TryGetProperty("protocolVersion", out var protocolVersionElement) && protocolVersionElement.TryGetInt32(out var protocolVersionValue) ? protocolVersionValue : null;
            bool serviceMatches = rootElement.TryGetProperty("product", out var serviceElement) && string.Equals(serviceElement.GetString(), ServiceName, StringComparison.Ordinal);
            // Non-string array entries become null, which can never match an expected listener.
            bool listenersMatch = rootElement.TryGetProperty("reportedListeners", out var listenersElement) && listenersElement.ValueKind == JsonValueKind.Array && HasExactReportedListeners(from listener in listenersElement.EnumerateArray() select listener.ValueKind != JsonValueKind.String ? null : listener.GetString());
            string leaseState = ownerState == "active" || ownerState == "none" || ownerState == "expired" ? ownerState : "unknown";
            // Unrecognised forwarding values are treated as "degraded"; "pending" (a lease that has
            // forwarded nothing yet) is kept.
            string forwardingState = reportedForwardingState == "healthy" || reportedForwardingState == "pending" || reportedForwardingState == "degraded" || reportedForwardingState == "unavailable" ? reportedForwardingState : "degraded";
            // Forwarding state affects only what is reported, not ownership. A response with lease
            // "active" and forwarding "unavailable" still counts as owned.
            return new ServiceEndpointHealthEvidence(serviceMatches && listenersMatch && serviceVersion != null && protocolVersion.HasValue && leaseState != "unknown", leaseState, forwardingState, serviceVersion, protocolVersion);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
        // Timeouts, refused connections, malformed JSON and wrong value kinds all end here as
        // Unowned.
        return ServiceEndpointHealthEvidence.Unowned;
    }

    internal static bool HasExactReportedListeners(IEnumerable<string> listeners)
    {
        // At most three entries are read, which is enough to tell "more than two" apart from
        // "exactly two" without reading a long array in full.
        string[] reported = listeners.Take(3).ToArray();
        if (reported.Length == 2 && reported.Count(listener => string.Equals(listener, "127.0.0.1:80", StringComparison.Ordinal)) == 1)
        {
            return reported.Count(listener => string.Equals(listener, "[::1]:80", StringComparison.Ordinal)) == 1;
        }
        return false;
    }

    /// <summary>
    /// Works out, once per instance, the publisher subject that counts as trusted. It is the signer
    /// subject of the bundle's service binary, but only if that binary's thumbprint is pinned in
    /// the manifest. A null result is cached as well, so a failed lookup is not repeated.
    /// </summary>
    private string TrustedPublisherSubject()
    {
        if (trustedPublisherSubjectResolved)
        {
            return trustedPublisherSubject;
        }

        trustedPublisherSubjectResolved = true;
        SignatureEvidence signatureEvidence = InspectSignature(bundle.ServicePath);
        // A valid signature alone is not enough: its thumbprint must appear in the manifest's
        // pinned list, compared ignoring case, and it must name a publisher.
        if (!signatureEvidence.Valid || signatureEvidence.Thumbprint == null || string.IsNullOrWhiteSpace(signatureEvidence.Publisher) || !bundle.Manifest.PublisherThumbprints.Contains(signatureEvidence.Thumbprint, StringComparer.OrdinalIgnoreCase))
        {
            trustedPublisherSubject = null;
            return null;
        }

        trustedPublisherSubject = signatureEvidence.Publisher;
        return trustedPublisherSubject;
    }

    private bool IsWelbeTecPublisher(SignatureEvidence signature)
    {
        return IsTrustedPublisherSignature(signature, bundle.Manifest.PublisherThumbprints, TrustedPublisherSubject());
    }

    /// <summary>
    /// Accepts a valid signature whose thumbprint is pinned, ignoring case. Failing that, it
    /// accepts one whose subject equals the trusted subject by exact ordinal comparison. When no
    /// trusted subject could be learned, only pinned thumbprints are accepted.
    /// </summary>
    internal static bool IsTrustedPublisherSignature(SignatureEvidence signature, IReadOnlyList<string> pinnedThumbprints, string trustedPublisherSubject)
    {
        if (!signature.Valid || signature.Thumbprint == null)
        {
            return false;
        }

        if (pinnedThumbprints.Contains(signature.Thumbprint, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        return trustedPublisherSubject != null && !string.IsNullOrWhiteSpace(signature.Publisher) && string.Equals(signature.Publisher, trustedPublisherSubject, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns a valid result only if the file exists, AuthenticodeVerifier.RequireTrusted
    /// completes without throwing, and the signer certificate's thumbprint is lowercase hex between
    /// 40 and 64 characters. Every failure produces the same empty, invalid evidence.
    /// </summary>
    private static SignatureEvidence InspectSignature(string executable)
    {
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            return new SignatureEvidence(false, null, null);
        }

        try
        {
            // This call must come before the certificate is read. Any exception it throws leads to
            // invalid evidence through the catch below.
            AuthenticodeVerifier.RequireTrusted(executable);
            using X509Certificate certificate = X509Certificate.CreateFromSignedFile(executable);
            using X509Certificate2 x509Certificate = new X509Certificate2(certificate);
            // The thumbprint is lowercased so that the ordinal checks that follow see a single
            // letter case.
            string thumbprint = x509Certificate.Thumbprint.ToLowerInvariant();
            if (thumbprint.Length is < 40 or > 64 || !thumbprint.All(Uri.IsHexDigit))
            {
                return new SignatureEvidence(false, null, null);
            }

            return new SignatureEvidence(true, thumbprint, Safe(x509Certificate.Subject, 256));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new SignatureEvidence(false, null, null);
        }
    }

    internal static bool HasExpectedHelperFileAuthority(string executable)
    {
        return HasCurrentHelperStorageAuthority(executable, false);
    }

    /// <summary>
    /// Returns the name of the service whose PID matches, or null if there is none.
    /// </summary>
    private static string FindServiceForProcess(int processId)
    {
        // Lists services in every state, so the PID line of each one follows its SERVICE_NAME line
        // in the output.
        CommandResult commandResult = RunSystem("sc.exe", ["queryex", "type=", "service", "state=", "all"], 15000);
        string serviceName = null;
        string[] lines = commandResult.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
            {
                serviceName = trimmed.Substring(trimmed.IndexOf(':') + 1).Trim();
            }

            // The most recent SERVICE_NAME line seen gives the name for the PID line that follows
            // it. This relies on that ordering in the sc.exe output.
            if (serviceName != null && trimmed.StartsWith("PID", StringComparison.OrdinalIgnoreCase) && ParseTrailingNumber(trimmed) == processId)
            {
                return serviceName;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects which of five known failure codes appear in the tail of the three most recently
    /// written service-*.jsonl logs. Any error, including an unreadable file, gives an empty array,
    /// and the order of the returned codes is not fixed.
    /// </summary>
    private static string[] ReadRecentFailureCodes()
    {
        try
        {
            string logDirectory = Path.Combine(Root, "logs");
            if (!Directory.Exists(logDirectory))
            {
                return Array.Empty<string>();
            }

            // Taking at most 65 files is enough to detect more than 64. In that case the scan
            // gives up and returns nothing, instead of sorting a large directory.
            string[] logFiles = Directory.EnumerateFiles(logDirectory, "service-*.jsonl").Take(65).ToArray();
            if (logFiles.Length > 64)
            {
                return Array.Empty<string>();
            }

            HashSet<string> failureCodes = new HashSet<string>(StringComparer.Ordinal);
            // FileShare.ReadWrite lets a log that is still open for writing be read.
            foreach (string logFile in logFiles.OrderByDescending(File.GetLastWriteTimeUtc).Take(3))
            {
                using FileStream fileStream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only the last 64 KiB of each file is read. The seek can land in the middle of a
                // line or a multi-byte character, which a plain substring search tolerates.
                if (fileStream.Length > 65536)
                {
                    fileStream.Seek(-65536L, SeekOrigin.End);
                }

                using StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 4096, leaveOpen: false);
                string content = streamReader.ReadToEnd();
                string[] knownCodes = new string[5] { "proxy_timeout", "proxy_failure", "service_unavailable", "owner_conflict", "lease_expired" };
                foreach (string code in knownCodes)
                {
                    if (content.Contains(code, StringComparison.Ordinal))
                    {
                        failureCodes.Add(code);
                    }
                }
            }

            // Codes found in several files are counted once, because the set is compared with an
            // ordinal comparer.
            return failureCodes.Take(16).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
