/*
 * Holds one immutable set of service check results: registration and account settings, helper file
 * checks, hosts and listener state for IPv4 and IPv6, lease and health status, versions, port
 * owner and recent failure codes.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The last four parameters are optional; omitting them leaves the failure code and routing
/// evidence null and both trailing flags false.
/// </summary>
internal sealed record ServiceRepairProbeSnapshot(
    bool ServiceRegistered, bool ServiceAccountCorrect, bool ServiceStartupAutomatic, bool ServiceRecoveryConfigured, bool ServiceProcessMatchesRegistration,
    bool HelperPresent, bool HelperSignatureVerified, bool HelperFileOwned, bool ProtocolCompatible, bool AntiDowngradeValid,
    bool HostsIpv4, bool HostsIpv6, bool ListenerIpv4, bool ListenerIpv6, bool WildcardListener, bool UrlReservationValid,
    string LeaseState, bool HttpHealthy, bool WebSocketHealthy, string? ServiceVersion, int? ProtocolVersion, ServiceRawPortOwner PortOwner, string[] RecentFailureCodes,
    string? WildcardListenerFailureCode = null, string? WildcardListenerRoutingEvidence = null,
    bool OrphanedPort80Registration = false, bool WebSocketVerificationPending = false);
