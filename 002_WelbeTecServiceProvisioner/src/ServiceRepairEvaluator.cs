/*
 * Turns a probe snapshot and an optional repair journal into sixteen diagnostic findings, an
 * overall verdict and a SHA-256 digest, and separately decides whether such a report permits app
 * activation. Diagnose first classifies the port-80 owner. It then builds each finding with small
 * builders that map snapshot flags to status, severity, code and remediation strings, and derives
 * the verdict from the owner kind and those findings. IsReadyForAppActivation reads those same
 * strings back, so the codes produced here and the codes it expects must stay in step. Evidence
 * strings are bounded in length and characters before they enter a finding.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal static class ServiceRepairEvaluator
{
    /// <summary>
    /// Maps each check that activation accepts only in its plain pass form to the code that pass
    /// must carry. Most codes are the check name plus _ready, as Finding produces. The port_owner
    /// and repair_journal codes come from OwnerFinding and JournalFinding.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ReadyStaticCheckCodes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["service_registration"] = "service_registration_ready",
            ["service_identity"] = "service_identity_ready",
            ["helper_signature"] = "helper_signature_ready",
            ["protocol_compatibility"] = "protocol_compatibility_ready",
            ["hosts_ipv4"] = "hosts_ipv4_ready",
            ["hosts_ipv6"] = "hosts_ipv6_ready",
            ["listener_ipv4"] = "listener_ipv4_ready",
            ["listener_ipv6"] = "listener_ipv6_ready",
            ["wildcard_listener"] = "wildcard_listener_ready",
            ["port_owner"] = "welbetec_owner_live",
            ["url_reservation"] = "url_reservation_ready",
            ["http_forwarding"] = "http_forwarding_ready",
            ["repair_journal"] = "journal_clear"
        };

    /// <summary>
    /// Lists every kind string ClassifyOwner can return.
    /// </summary>
    internal static readonly IReadOnlyList<string> PortOwnerKinds =
        Array.AsReadOnly(new[] { "free", "live_welbetec",
            "verified_stale_welbetec", "stale_welbetec_registration",
            "foreign", "protected" });

    internal static ServiceDiagnosticReport Diagnose(ServiceRepairProbeSnapshot snapshot,
        ServiceRepairJournalSnapshot? journal, DateTimeOffset now)
    {
        var ownerEvidence = ClassifyOwner(snapshot);
        // The order of this array is the order of the report's checks and of the digest input, so
        // reordering it changes every digest even when no state changes.
        var checks = new[]
        {
            Finding("service_registration", snapshot.ServiceRegistered, "service_missing",
                "The WelbeTec service is registered.", "The WelbeTec service is not registered.", "automatic"),
            Finding("service_identity", snapshot.ServiceAccountCorrect &&
                snapshot.ServiceStartupAutomatic && snapshot.ServiceRecoveryConfigured &&
                snapshot.ServiceProcessMatchesRegistration,
                "service_identity_invalid",
                "The service account, startup, recovery, and running identity match.",
                "The service registration or running identity does not match the approved contract.",
                "automatic"),
            HelperIdentityFinding(snapshot),
            Finding("protocol_compatibility", snapshot.ProtocolCompatible && snapshot.AntiDowngradeValid,
                "protocol_incompatible", "The installed service protocol and downgrade state are compatible.",
                "The installed service protocol or downgrade state is incompatible.", "automatic"),
            Finding("hosts_ipv4", snapshot.HostsIpv4, "hosts_ipv4_missing",
                "The IPv4 hosts entry is correct.", "The IPv4 hosts entry is missing or invalid.", "automatic"),
            Finding("hosts_ipv6", snapshot.HostsIpv6, "hosts_ipv6_missing",
                "The IPv6 hosts entry is correct.", "The IPv6 hosts entry is missing or invalid.", "automatic"),
            Finding("listener_ipv4", snapshot.ListenerIpv4, "listener_ipv4_missing",
                "The IPv4 loopback listener is ready.", "The IPv4 loopback listener is unavailable.", "automatic"),
            Finding("listener_ipv6", snapshot.ListenerIpv6, "listener_ipv6_missing",
                "The IPv6 loopback listener is ready.", "The IPv6 loopback listener is unavailable.", "automatic"),
            WildcardListenerFinding(snapshot),
            OwnerFinding(ownerEvidence),
            Finding("url_reservation", snapshot.UrlReservationValid, "url_reservation_invalid",
                "The HTTP.sys loopback reservations are valid.",
                "The HTTP.sys loopback reservations are missing or owned by another principal.", "automatic"),
            LeaseFinding(snapshot.LeaseState),
            Finding("http_forwarding", snapshot.HttpHealthy, "http_forwarding_unavailable",
                "The owned HTTP health probe succeeded.", "The owned HTTP health probe failed.", "automatic"),
            WebSocketForwardingFinding(snapshot),
            RecentFailuresFinding(snapshot.RecentFailureCodes),
            JournalFinding(journal)
        };
        // The owner kind is decided first: a protected or foreign owner fixes the verdict whatever
        // the findings say. Otherwise, healthy needs every finding to be pass or warning. A free
        // port, which is a warning, can still be healthy, but an unknown lease state (status
        // unavailable) cannot. Any failing finding with manual remediation, such as an unverified
        // helper or a wildcard listener, gives manual_required; anything else gives
        // repair_available.
        var overall = ownerEvidence.Kind switch
        {
            "protected" => "manual_required",
            "foreign" => "approval_required",
            _ when checks.All(static check => check.Status is "pass" or "warning") =>
                "healthy",
            _ when checks.Any(static check => check.Remediation == "manual" && check.Status == "fail") =>
                "manual_required",
            _ => "repair_available"
        };
        var timestamp = now.ToUnixTimeMilliseconds();
        // The timestamp is not part of the digest, so two reports of the same state taken at
        // different times share a digest.
        var digest = Digest(checks, overall, snapshot, ownerEvidence, journal);
        return new ServiceDiagnosticReport(1, digest, timestamp, overall,
            snapshot.ServiceRegistered, snapshot.ServiceVersion, snapshot.ProtocolVersion, checks,
            ownerEvidence, journal, true);
    }

    /// <summary>
    /// A protected owner is never marked live or stale WelbeTec, even if it is signed. It counts as
    /// a stale registration only when an orphaned port-80 registration exists and the service
    /// itself is not registered. An unprotected owner needs both canonical identity and a verified
    /// signature, or it is foreign.
    /// </summary>
    internal static ServicePortOwnerEvidence ClassifyOwner(ServiceRepairProbeSnapshot snapshot)
    {
        // With no owner process the port counts as free. The lease state is still carried, and the
        // impact code is none.
        if (snapshot.PortOwner is null)
        {
            return new ServicePortOwnerEvidence("free", null, null, null, null, null, null,
                null, false, snapshot.LeaseState, null, "none");
        }

        var owner = snapshot.PortOwner;
        // The fingerprint is computed for every owner, including protected and foreign ones.
        var fingerprint = Fingerprint(owner);
        // For a canonical, verified owner, the HTTP health probe decides between live_welbetec and
        // verified_stale_welbetec.
        var kind = owner.Protected
            ? snapshot.OrphanedPort80Registration && !snapshot.ServiceRegistered
                ? "stale_welbetec_registration"
                : "protected"
            : owner.CanonicalWelbeTecIdentity && owner.SignatureVerified
                ? snapshot.HttpHealthy ? "live_welbetec" : "verified_stale_welbetec"
                : "foreign";
        return new ServicePortOwnerEvidence(kind, owner.ProcessId, owner.ProcessStartedAtMs,
            owner.ExecutablePath, owner.ExecutableName, owner.ServiceName, owner.Publisher,
            owner.SignerThumbprint, owner.SignatureVerified, snapshot.LeaseState, fingerprint, owner.ImpactCode);
    }

    internal static bool IsReadyForAppActivation(ServiceDiagnosticReport report)
    {
        var serviceVersion = report.ServiceVersion;
        // Cheap header checks come first. Schema and protocol version must be 1. The service
        // version must be non-blank, at most 64 characters, with no NUL or line breaks. The
        // verdict must be healthy or repair_available, and the owner must be live_welbetec. There
        // must be exactly 16 checks: the 13 static ones plus recent_failures, active_lease and
        // websocket_forwarding.
        if (report.SchemaVersion != 1 || !report.Installed ||
            report.ProtocolVersion != 1 ||
            string.IsNullOrWhiteSpace(serviceVersion) ||
            serviceVersion.Length > 64 ||
            serviceVersion.Any(character => character is '\0' or '\n' or '\r') ||
            !string.Equals(report.Overall, "healthy", StringComparison.Ordinal) &&
                !string.Equals(report.Overall, "repair_available", StringComparison.Ordinal) ||
            report.PortOwner.Kind != "live_welbetec" ||
            report.Checks.Length != ReadyStaticCheckCodes.Count + 3)
        {
            return false;
        }

        Dictionary<string, ServiceDiagnosticFinding> checks;
        try
        {
            // ToDictionary throws ArgumentException on a duplicate check name, and that is treated
            // as not ready rather than passed on.
            checks = report.Checks.ToDictionary(static check => check.Check, StringComparer.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Each static check must be present and match its ready form exactly: pass, info, the
        // mapped code and none remediation. A difference in severity alone is enough to mean not
        // ready.
        if (checks.Count != report.Checks.Length ||
            ReadyStaticCheckCodes.Any(expected => !checks.TryGetValue(expected.Key, out var finding) ||
                finding.Status != "pass" || finding.Severity != "info" ||
                finding.Code != expected.Value || finding.Remediation != "none"))
        {
            return false;
        }

        if (!checks.TryGetValue("recent_failures", out var recentFailures))
        {
            return false;
        }
        if (!checks.TryGetValue("active_lease", out var lease) ||
            !checks.TryGetValue("websocket_forwarding", out var websocket))
        {
            return false;
        }

        // Recent failures never block activation on their own: both the clear form and the warning
        // form listing codes are accepted.
        var recentFailuresReady =
            recentFailures.Status == "pass" && recentFailures.Severity == "info" &&
            recentFailures.Code == "recent_failures_clear" && recentFailures.Remediation == "none" ||
            recentFailures.Status == "warning" && recentFailures.Severity == "warning" &&
            recentFailures.Code == "recent_failures_present" && recentFailures.Remediation == "none";
        var activeLease = lease.Status == "pass" && lease.Severity == "info" &&
            lease.Code == "lease_active" && lease.Remediation == "none";
        // A missing lease and an expired lease both count as no active lease, each with its own
        // remediation value.
        var noActiveLease = lease.Status == "warning" && lease.Severity == "warning" &&
            (lease.Code == "lease_none" && lease.Remediation == "none" ||
             lease.Code == "lease_expired" && lease.Remediation == "automatic");
        var readyForProxying = (activeLease || noActiveLease) && websocket.Status == "pass" &&
            websocket.Severity == "info" && websocket.Code == "websocket_forwarding_ready" &&
            websocket.Remediation == "none";
        var waitingForProxyContext = noActiveLease && websocket.Status == "fail" &&
            websocket.Severity == "error" && websocket.Code == "websocket_forwarding_unavailable" &&
            websocket.Remediation == "automatic";
        var pendingProxyValidation = activeLease && websocket.Status == "warning" &&
            websocket.Severity == "warning" && websocket.Code == "websocket_forwarding_pending" &&
            websocket.Remediation == "none";
        // Each accepted lease and WebSocket combination is tied to one verdict. For example, no
        // lease plus unavailable WebSocket forwarding is a failing automatic finding, so Diagnose
        // yields repair_available, the only verdict accepted for waitingForProxyContext. Pending
        // validation needs an active lease and a healthy verdict.
        var readyOverall =
            readyForProxying && report.Overall == "healthy" ||
            pendingProxyValidation && report.Overall == "healthy" ||
            waitingForProxyContext && report.Overall == "repair_available";
        return recentFailuresReady && (readyForProxying || pendingProxyValidation || waitingForProxyContext) && readyOverall;
    }

    /// <summary>
    /// Healthy WebSocket forwarding takes precedence over a pending verification. Only when neither
    /// flag is set does the finding fail, with automatic remediation.
    /// </summary>
    private static ServiceDiagnosticFinding WebSocketForwardingFinding(ServiceRepairProbeSnapshot snapshot) =>
        snapshot.WebSocketHealthy
            ? new ServiceDiagnosticFinding("websocket_forwarding", "pass", "info",
                "websocket_forwarding_ready", "Live updates are working.", Array.Empty<string>(), "none")
            : snapshot.WebSocketVerificationPending
                ? new ServiceDiagnosticFinding("websocket_forwarding", "warning", "warning",
                    "websocket_forwarding_pending", "Live updates are waiting for their first connection check.", Array.Empty<string>(), "none")
                : new ServiceDiagnosticFinding("websocket_forwarding", "fail", "error",
                    "websocket_forwarding_unavailable", "The live update connection is unavailable or degraded.", Array.Empty<string>(), "automatic");

    /// <summary>
    /// Joins the process id and the lowercased executable name, service name and publisher with NUL
    /// separators, using empty strings for absent values. It returns the lowercase hex SHA-256,
    /// always 64 characters. Path, start time and signer are not included, so only those four
    /// values decide whether two owners match.
    /// </summary>
    internal static string Fingerprint(ServiceRawPortOwner owner)
    {
        var material = string.Join('\0',
            owner.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            owner.ExecutableName?.ToLowerInvariant() ?? string.Empty,
            owner.ServiceName?.ToLowerInvariant() ?? string.Empty,
            owner.Publisher?.ToLowerInvariant() ?? string.Empty);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static ServiceDiagnosticFinding Finding(string check, bool passed, string failureCode,
        string passSummary, string failureSummary, string failureRemediation)
    {
        // A pass always gets info severity, the code check plus _ready and none remediation; a
        // fail gets error severity and the supplied code and remediation. For example, hosts_ipv4
        // passing gives hosts_ipv4_ready.
        return new ServiceDiagnosticFinding(check, passed ? "pass" : "fail",
            passed ? "info" : "error", passed ? check + "_ready" : failureCode,
            passed ? passSummary : failureSummary, Array.Empty<string>(),
            passed ? "none" : failureRemediation);
    }

    /// <summary>
    /// Passes only the listed failure codes through unchanged; null or any other string becomes
    /// wildcard_listener_detected, so reports carry a fixed set of codes.
    /// </summary>
    private static string BoundedWildcardListenerFailureCode(string? code) => code switch
    {
        "wildcard_listener_request_queue_not_visible" => code,
        "wildcard_listener_request_queue_deadline" => code,
        "wildcard_listener_request_queue_timeout" => code,
        "wildcard_listener_request_queue_command_failed" => code,
        "wildcard_listener_request_queue_overflow" => code,
        "wildcard_listener_request_queue_malformed" => code,
        "wildcard_listener_foreign_port80" => code,
        "wildcard_listener_request_queue_process_mismatch" => code,
        "wildcard_listener_service_process_missing" => code,
        _ => "wildcard_listener_detected"
    };

    private static ServiceDiagnosticFinding WildcardListenerFinding(ServiceRepairProbeSnapshot snapshot)
    {
        if (!snapshot.WildcardListener)
        {
            return new ServiceDiagnosticFinding("wildcard_listener", "pass", "info",
                "wildcard_listener_ready", "WelbeTec is restricted to connections from this device.",
                Array.Empty<string>(), "none");
        }

        // A detected wildcard listener is a manual failure, so it yields manual_required unless
        // the owner is protected or foreign.
        return new ServiceDiagnosticFinding("wildcard_listener", "fail", "error",
            BoundedWildcardListenerFailureCode(snapshot.WildcardListenerFailureCode),
            "WelbeTec could not verify that its connection is restricted to this device.",
            new[] { BoundedWildcardListenerRoutingEvidence(snapshot.WildcardListenerRoutingEvidence) }, "manual");
    }

    private static string BoundedWildcardListenerRoutingEvidence(string? evidence)
    {
        // Null and empty evidence both become Unavailable.
        if (evidence is null || evidence.Length == 0)
        {
            return "Unavailable";
        }
        const string unavailableRoutingEvidence = "Unavailable";
        const string malformedRoutingEvidence = "AmbiguousOrOverflow";
        const string noQueueEntries = "None";
        // The three sentinel values are returned as they are, before any parsing.
        if (evidence == unavailableRoutingEvidence || evidence == noQueueEntries ||
            evidence == malformedRoutingEvidence)
        {
            return evidence;
        }
        // Accepted input is a comma-separated list of at most 8 entries, each six slash-separated
        // category names, an equals sign and a count, all within 512 characters.
        if (evidence.Length > 512)
        {
            return malformedRoutingEvidence;
        }

        var queueEntries = evidence.Split(',');
        if (queueEntries.Length is <= 0 or > 8)
        {
            return malformedRoutingEvidence;
        }

        var categories = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var total = 0;
        foreach (var queueEntry in queueEntries)
        {
            var countIndex = queueEntry.LastIndexOf('=');
            // An entry needs exactly one equals sign, neither first nor last. The count is parsed
            // under NumberStyles.None, which rules out signs, spaces and separators, and must lie
            // in 1 through 32.
            if (countIndex <= 0 || countIndex == queueEntry.Length - 1 ||
                queueEntry.IndexOf('=') != countIndex ||
                !int.TryParse(queueEntry.AsSpan(countIndex + 1), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var count) ||
                count <= 0 || count > 32)
            {
                return malformedRoutingEvidence;
            }
            var categoryCount = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Printing the count again rejects non-canonical digits: 07 parses to 7 but prints as
            // 7, so the entry is refused.
            if (!queueEntry.AsSpan(countIndex + 1).SequenceEqual(categoryCount.AsSpan()))
            {
                return malformedRoutingEvidence;
            }

            var fixedCategories = queueEntry[..countIndex].Split('/');
            if (fixedCategories.Length != 6 ||
                !TryParseFixedCategory<HttpSysActivePort80OwnerClass>(fixedCategories[0], out var ownerClass) ||
                !TryParseFixedCategory<HttpSysActivePort80Scheme>(fixedCategories[1], out var scheme) ||
                !TryParseFixedCategory<HttpSysActivePort80Form>(fixedCategories[2], out var form) ||
                !TryParseFixedCategory<HttpSysActivePort80PrimaryHostClass>(fixedCategories[3], out var primaryHost) ||
                !TryParseFixedCategory<HttpSysActivePort80AddressClass>(fixedCategories[4], out var address) ||
                !TryParseFixedCategory<HttpSysActivePort80PathClass>(fixedCategories[5], out var path))
            {
                return malformedRoutingEvidence;
            }
            var category = string.Join('/', ownerClass, scheme, form, primaryHost, address, path);
            // Enum.TryParse also accepts numeric text, and IsDefined lets a defined value through.
            // Rebuilding the category from the parsed values writes member names, so this ordinal
            // comparison keeps only entries spelled as names. TryAdd refuses a category seen
            // twice.
            if (!string.Equals(queueEntry[..countIndex], category, StringComparison.Ordinal) ||
                !categories.TryAdd(category, count))
            {
                return malformedRoutingEvidence;
            }
            // The counts together may not exceed 32. Entries of 12, 12 and 10 total 34, which
            // makes the whole evidence malformed.
            total += count;
            if (total > 32)
            {
                return malformedRoutingEvidence;
            }
        }
        // The output is rebuilt in ordinal key order, so the same entries in any input order
        // produce the same string.
        var routingEvidence = string.Join(",", categories
            .Select(category => $"{category.Key}={category.Value}"));
        return routingEvidence.Length <= 512 ? routingEvidence : malformedRoutingEvidence;
    }

    /// <summary>
    /// Case must match exactly, and the value must be a defined member.
    /// </summary>
    private static bool TryParseFixedCategory<T>(string value, out T category) where T : struct, Enum =>
        Enum.TryParse(value, ignoreCase: false, out category) && Enum.IsDefined(category);

    private static ServiceDiagnosticFinding OwnerFinding(ServicePortOwnerEvidence owner)
    {
        // Only live_welbetec passes. A free port is a warning with automatic remediation. Every
        // other kind fails with the remediation that feeds the verdict rules, and an unknown kind
        // is treated as foreign.
        return owner.Kind switch
        {
            "free" => new ServiceDiagnosticFinding("port_owner", "warning",
                "warning", "port_free", "Port 80 is currently free.", Array.Empty<string>(), "automatic"),
            "live_welbetec" => new ServiceDiagnosticFinding("port_owner", "pass",
                "info", "welbetec_owner_live", "The active WelbeTec service owns port 80.",
                OwnerEvidence(owner), "none"),
            "verified_stale_welbetec" => new ServiceDiagnosticFinding("port_owner", "fail",
                "error", "welbetec_owner_stale", "A verified stale WelbeTec service owns port 80.",
                OwnerEvidence(owner), "automatic"),
            "protected" => new ServiceDiagnosticFinding("port_owner", "fail",
                "error", "protected_port_owner", "A protected Windows process owns port 80 and will not be stopped.",
                OwnerEvidence(owner), "manual"),
            "stale_welbetec_registration" => new ServiceDiagnosticFinding("port_owner", "fail",
                "error", "stale_welbetec_port_registration",
                "A leftover WelbeTec registration from a previous installation still holds port 80. Restart Windows to release it, then reopen WelbeTec.",
                OwnerEvidence(owner), "manual"),
            _ => new ServiceDiagnosticFinding("port_owner", "fail", "error", "foreign_port_owner",
                "A different application or service owns port 80.", OwnerEvidence(owner), "requires_approval")
        };
    }

    private static ServiceDiagnosticFinding HelperIdentityFinding(ServiceRepairProbeSnapshot snapshot)
    {
        // An absent helper passes, with a summary saying the packaged helper can install it. A
        // present helper must be both signature-verified and file-owned, and a failure needs
        // manual remediation.
        return Finding("helper_signature",
            !snapshot.HelperPresent || (snapshot.HelperSignatureVerified && snapshot.HelperFileOwned),
            "helper_identity_invalid",
            snapshot.HelperPresent
                ? "The installed helper signature and file authority are valid."
                : "No installed helper is present; the signed packaged helper can install it.",
            "The installed helper signature or file authority could not be verified.", "manual");
    }

    private static string[] OwnerEvidence(ServicePortOwnerEvidence owner)
    {
        // Blank entries are dropped, so the list holds up to four items in a fixed order, each
        // bounded to 512 characters.
        return new[]
        {
            owner.ProcessId is null ? null : $"PID {owner.ProcessId}",
            owner.ExecutablePath,
            owner.ServiceName is null ? null : "Service " + owner.ServiceName,
            owner.Publisher
        }.Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => Bound(value!, 512)).Take(4).ToArray();
    }

    /// <summary>
    /// Any lease state other than active, none or expired gets the status unavailable. That is
    /// neither pass nor warning, so it keeps the verdict from being healthy.
    /// </summary>
    private static ServiceDiagnosticFinding LeaseFinding(string leaseState) => leaseState switch
    {
        "active" => new ServiceDiagnosticFinding("active_lease", "pass",
            "info", "lease_active", "An authenticated active route lease is present.", Array.Empty<string>(), "none"),
        "none" => new ServiceDiagnosticFinding("active_lease", "warning",
            "warning", "lease_none", "No active overlay route lease is present.", Array.Empty<string>(), "none"),
        "expired" => new ServiceDiagnosticFinding("active_lease", "warning",
            "warning", "lease_expired", "The prior overlay route lease expired safely.", Array.Empty<string>(), "automatic"),
        _ => new ServiceDiagnosticFinding("active_lease", "unavailable", "warning", "lease_unknown",
            "The active route lease could not be inspected.", Array.Empty<string>(), "automatic")
    };

    /// <summary>
    /// A present journal is reported as a warning whose evidence names its operation and phase; the
    /// Interrupted flag reaches only the digest.
    /// </summary>
    private static ServiceDiagnosticFinding JournalFinding(ServiceRepairJournalSnapshot? journal) => journal is null
        ? new ServiceDiagnosticFinding("repair_journal", "pass", "info", "journal_clear",
            "No interrupted repair is pending.", Array.Empty<string>(), "none")
        : new ServiceDiagnosticFinding("repair_journal", "warning", "warning", "journal_interrupted",
            "An interrupted repair can be resumed safely.", new[] { "Operation " + journal.OperationId, "Phase " + journal.Phase }, "automatic");

    private static ServiceDiagnosticFinding RecentFailuresFinding(string[] failureCodes)
    {
        // Blank codes are dropped, and each code is bounded to 64 characters before deduplication.
        // Only the first eight distinct codes remain, so two codes that differ only after their
        // 64th character count once.
        var bounded = failureCodes.Where(static code => !string.IsNullOrWhiteSpace(code))
            .Select(static code => Bound(code, 64)).Distinct(StringComparer.Ordinal).Take(8).ToArray();
        return bounded.Length == 0
            ? new ServiceDiagnosticFinding("recent_failures", "pass", "info", "recent_failures_clear",
                "No recent bounded service failures were detected.", Array.Empty<string>(), "none")
            : new ServiceDiagnosticFinding("recent_failures", "warning", "warning", "recent_failures_present",
                "Recent bounded service failure codes are available.", bounded, "none");
    }

    private static string Digest(ServiceDiagnosticFinding[] checks, string overall,
        ServiceRepairProbeSnapshot snapshot, ServicePortOwnerEvidence owner, ServiceRepairJournalSnapshot? journal)
    {
        // Severity, summary, remediation and port_owner evidence are left out; the owner enters
        // only through its kind and fingerprint. A change of executable path alone therefore does
        // not alter the digest.
        var material = JsonSerializer.Serialize(new
        {
            overall,
            checks = checks.Select(static check => new
            {
                check.Check,
                check.Status,
                check.Code,
                Evidence = check.Check == "port_owner" ? null : check.Evidence
            }).ToArray(),
            snapshot.ServiceRegistered,
            snapshot.ServiceVersion,
            snapshot.ProtocolVersion,
            owner.Kind,
            owner.Fingerprint,
            journal = journal is null ? null : new { journal.OperationId, journal.Phase, journal.Interrupted }
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static string Bound(string value, int maximum)
    {
        // Line breaks become spaces and NUL characters are removed before truncation. The result
        // is one line of at most the given number of UTF-16 characters.
        return new string(value.Replace('\r', ' ').Replace('\n', ' ')
            .Where(static character => character != '\0').Take(maximum).ToArray());
    }
}
