/*
 * Probes the Windows host and builds one repair snapshot from the installed service, port 80
 * listeners, the process that owns the port, the helper binary, hosts entries, the health endpoint
 * and the URL reservations. The raw inspection results are combined into derived flags. Those
 * flags choose at most one of two HTTP.sys attribution paths: one for a running service with the
 * right identity, and one for a service that is stopped but otherwise correctly installed. Both
 * attribution results feed EvaluateListenerPolicy and the snapshot's diagnostic and
 * routing-evidence fields. ReadBoundedContentAsync reads HTTP bodies under a byte cap, and the
 * record structs carry attribution outcomes and their diagnostic codes.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Classifies whatever registration holds port 80. ProbeAsync uses Unknown as its placeholder
    /// when no inspection runs, and only Orphaned changes the snapshot.
    /// </summary>
    internal enum Port80RegistrantKind
    {
        Unknown = 0,
        Orphaned = 1,
        Protected = 2,
        Reclaimable = 3
    }

    private enum BoundedCommandStatus { Completed = 0, TimedOut = 1, OutputOverflow = 2, Failed = 3 }
    private enum HttpSysObjectState { Unknown = 0, Active = 1, Inactive = 2 }

    /// <summary>
    /// Throws ProvisioningException("unsupported_platform", false) off Windows. Steps run in order
    /// because later inspections take earlier results, such as the listener's owner process id and
    /// the service record.
    /// </summary>
    public async Task<ServiceRepairProbeSnapshot> ProbeAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new ProvisioningException("unsupported_platform", false);

        var service = InspectService();
        var listener = InspectListeners();
        var portOwner = InspectOwner(listener.OwnerProcessId);
        // The port 80 registrant is inspected only when the port owner is reported protected and
        // the service is not registered. Otherwise a zeroed Unknown placeholder is used, which
        // keeps OrphanedPort80Registration false.
        var registrant = (portOwner?.Protected ?? false) && !service.Registered
            ? InspectPort80Registrant()
            : new Port80Registrant(Port80RegistrantKind.Unknown, 0, null, null);
        // This must follow the registrant inspection because the substitution takes the registrant
        // as input.
        portOwner = SubstituteReclaimablePort80Registrant(portOwner, registrant);
        var serviceOwner = InspectRegisteredServiceOwner(service);
        var helper = InspectInstalledHelper();
        var hosts = InspectHosts();
        var health = await InspectHealthAsync();
        var state = InspectUrlReservations();
        var namespaceConverged = state.Http && state.Https;
        // A null serviceOwner yields false through the == true comparison, so a running service
        // with an unknown owner is not healthy.
        var ownerIdentityHealthy = service.Running && serviceOwner?.CanonicalWelbeTecIdentity == true;
        // True for a registered service that has no process and is stopped, while its binary path,
        // account and helper checks all pass.
        var runningOwnerlessMenderMissing = service.Registered
            && !service.Running
            && service.ProcessId is null
            && service.BinaryPathMatches
            && service.AccountCorrect
            && helper.Present
            && helper.SignatureVerified
            && helper.FileOwned;
        // Every wildcard owner id must fall between 0 and 4, and there must be no LAN owners. For
        // example, owners [4] pass but [4, 1234] fail. The health probe must also report IPv4,
        // IPv6 and overall ownership.
        var attributedWildcardOwner = listener.InspectionSucceeded
            && listener.Port80Observed
            && listener.WildcardOwnerProcessIds.Length > 0
            && listener.WildcardOwnerProcessIds.All(static processId => processId is >= 0 and <= 4)
            && listener.LanOwnerProcessIds.Length == 0
            && health.Ipv4Owned
            && health.Ipv6Owned
            && health.Owned;
        var attributedWildcardReady = attributedWildcardOwner && namespaceConverged && ownerIdentityHealthy;
        // The queue attribution runs only on this ready path. Otherwise NotAttempted keeps
        // Attributed false and supplies "Unavailable" routing evidence.
        var attribution = attributedWildcardReady
            ? await ConvergeHttpSysRequestQueueAttributionAsync(
                service.ProcessId,
                InspectHttpSysRequestQueueOwnerAsync)
            : HttpSysRequestQueueAttributionResult.NotAttempted;
        // This path has the same wildcard owner checks as above, but it needs the inverse health
        // picture. The port is observed without IPv4 or IPv6 listener flags, health reports
        // nothing owned, and the service is installed but stopped.
        var reservationOnlyOwner = runningOwnerlessMenderMissing
            && listener.InspectionSucceeded
            && listener.Port80Observed
            && !listener.Ipv4
            && !listener.Ipv6
            && listener.WildcardOwnerProcessIds.Length > 0
            && listener.WildcardOwnerProcessIds.All(static processId => processId is >= 0 and <= 4)
            && listener.LanOwnerProcessIds.Length == 0
            && !health.Ipv4Owned
            && !health.Ipv6Owned
            && !health.Owned;
        var reservationOnlyReady = reservationOnlyOwner && namespaceConverged;
        var reservationOnlyAttribution = reservationOnlyReady
            ? await ConvergeHttpSysReservationOnlyProtectionAsync(
                InspectHttpSysReservationAttributionForNoQueueOwner)
            : HttpSysRequestQueueAttributionResult.NotAttempted;
        var wildcardListenerAttributed = attribution.Attributed;
        var wildcardListenerData = reservationOnlyAttribution.ReservationOnlyProtected;
        var policy = EvaluateListenerPolicy(
            listener.Ipv4,
            listener.Ipv6,
            listener.WildcardOwnerProcessIds,
            listener.LanOwnerProcessIds,
            listener.InspectionSucceeded,
            listener.Port80Observed,
            wildcardListenerAttributed,
            health.Ipv4Owned,
            health.Ipv6Owned,
            health.Owned,
            namespaceConverged,
            ownerIdentityHealthy,
            runningOwnerlessMenderMissing,
            wildcardListenerData);
        var ipv4Ready = policy.Ipv4Ready;
        var ipv6Ready = policy.Ipv6Ready;
        // A service that is not running counts as healthy here. A running one needs the canonical
        // owner identity.
        var wildcardExposureHealthyForRunningMender = !service.Running || ownerIdentityHealthy;
        var portOwnerRepairable = ResolvePortOwner(portOwner, serviceOwner, service, namespaceConverged, health.Owned);
        // When health reports no version, a registered service is assumed to be version 1 and an
        // unregistered one gets null. So a registered service without a reported version passes
        // the protocol check.
        int? protocolVersion = health.ProtocolVersion ?? (service.Registered ? 1 : default(int?));
        // A missing helper version counts as current. The diagnostic code comes from the first
        // ready path whose attribution failed, or is null when neither path failed. Routing
        // evidence falls back to the reservation-only result, which is "Unavailable" when that
        // path was not attempted.
        return new(
            service.Registered,
            service.AccountCorrect,
            service.StartupAutomatic,
            service.RecoveryConfigured,
            wildcardExposureHealthyForRunningMender,
            helper.Present,
            helper.SignatureVerified,
            helper.FileOwned,
            protocolVersion == 1,
            helper.Version is null || CompareVersion(helper.Version, bundle.Manifest.Version) >= 0,
            hosts.Ipv4,
            hosts.Ipv6,
            ipv4Ready,
            ipv6Ready,
            policy.WildcardExposed,
            namespaceConverged,
            health.LeaseState,
            health.Owned,
            health.Owned && IsHealthyForwardingState(health.ForwardingState),
            helper.Version,
            protocolVersion,
            portOwnerRepairable,
            ReadRecentFailureCodes(),
            attributedWildcardReady && !wildcardListenerAttributed
                ? attribution.DiagnosticCode
                : reservationOnlyReady && !wildcardListenerData ? reservationOnlyAttribution.DiagnosticCode : null,
            attributedWildcardReady ? attribution.ActivePort80RoutingEvidence : reservationOnlyAttribution.ActivePort80RoutingEvidence,
            OrphanedPort80Registration: registrant.Kind == Port80RegistrantKind.Orphaned && namespaceConverged,
            WebSocketVerificationPending: health.Owned && IsPendingForwardingState(health.ForwardingState));
    }

    /// <summary>
    /// Returns the full body when it fits within maximumBytes and null once it would exceed the
    /// cap. Empty content yields an empty array. For example, with a cap of 10000, reads of 4096,
    /// 4096 and 2000 bytes reach 10192 on the third read, so the method returns null.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedContentAsync(HttpContent content, int maximumBytes)
    {
        await using var stream = await content.ReadAsStreamAsync();
        using var buffer = new MemoryStream(maximumBytes);
        var chunk = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(chunk.AsMemory());
            if (read == 0) return buffer.ToArray();
            // The cap is checked before writing, so the buffer never grows past maximumBytes.
            if (buffer.Length + read > maximumBytes) return null;
            buffer.Write(chunk, 0, read);
        }
    }
}

internal readonly record struct HttpSysActivePort80RoutingShape(
    HttpSysActivePort80OwnerClass Owner,
    HttpSysActivePort80Scheme Scheme,
    HttpSysActivePort80Form Form,
    HttpSysActivePort80PrimaryHostClass PrimaryHost,
    HttpSysActivePort80AddressClass Binding,
    HttpSysActivePort80PathClass Path);

/// <summary>
/// Detail defaults to None and routing evidence defaults to "Unavailable" when not supplied.
/// </summary>
internal readonly record struct HttpSysRequestQueueAttributionResult(
    HttpSysRequestQueueAttributionStatus Status,
    HttpSysRequestQueueAttributionDetail Detail = HttpSysRequestQueueAttributionDetail.None,
    string ActivePort80RoutingEvidence = "Unavailable")
{
    /// <summary>
    /// This shared instance stands in for every path that was not attempted.
    /// </summary>
    internal static readonly HttpSysRequestQueueAttributionResult
        NotAttempted = new(HttpSysRequestQueueAttributionStatus.NotAttempted);

    internal bool Attributed => Status == HttpSysRequestQueueAttributionStatus.Attributed;
    internal bool ReservationOnlyProtected =>
        Status == HttpSysRequestQueueAttributionStatus.ReservationOnlyProtected;
    /// <summary>
    /// Only NotVisible counts as retryable. Every other failure status is treated as final.
    /// </summary>
    internal bool Retryable => Status == HttpSysRequestQueueAttributionStatus.NotVisible;
    /// <summary>
    /// Attributed and ReservationOnlyProtected map to the same ready code. NotAttempted and any
    /// unlisted status fall through to "wildcard_listener_detected".
    /// </summary>
    internal string DiagnosticCode => Status switch
    {
        HttpSysRequestQueueAttributionStatus.Attributed => "wildcard_listener_ready",
        HttpSysRequestQueueAttributionStatus.ReservationOnlyProtected => "wildcard_listener_ready",
        HttpSysRequestQueueAttributionStatus.NotVisible => "wildcard_listener_request_queue_not_visible",
        HttpSysRequestQueueAttributionStatus.DeadlineExceeded => "wildcard_listener_request_queue_deadline",
        HttpSysRequestQueueAttributionStatus.CommandTimedOut => "wildcard_listener_request_queue_timeout",
        HttpSysRequestQueueAttributionStatus.CommandFailed => "wildcard_listener_request_queue_command_failed",
        HttpSysRequestQueueAttributionStatus.CaptureOverflow => "wildcard_listener_request_queue_overflow",
        HttpSysRequestQueueAttributionStatus.MalformedInventory => "wildcard_listener_request_queue_malformed",
        HttpSysRequestQueueAttributionStatus.ForeignPort80Prefix => "wildcard_listener_foreign_port80",
        HttpSysRequestQueueAttributionStatus.ProcessMismatch => "wildcard_listener_request_queue_process_mismatch",
        HttpSysRequestQueueAttributionStatus.ServiceProcessMissing => "wildcard_listener_service_process_missing",
        _ => "wildcard_listener_detected"
    };
}
