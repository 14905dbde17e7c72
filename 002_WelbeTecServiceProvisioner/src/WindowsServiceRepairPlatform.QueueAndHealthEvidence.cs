using System.Buffers;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    private sealed partial record HttpSysRequestQueueEvidence
    {
        /// <summary>
        /// The processes of an active queue; an inactive queue serves none.
        /// </summary>
        internal IReadOnlyCollection<int> ActiveProcessIds => Active ? ProcessIds : Array.Empty<int>();

        /// <summary>
        /// The state of the queue's port-80 URL groups: Active when one of them is, None when the
        /// queue has no port-80 prefix.
        /// </summary>
        internal string Port80UrlGroupState =>
            ActivePort80Prefixes.Length > 0 ? "Active"
            : AllPort80Prefixes.Length == 0 ? "None"
            : Port80UrlGroupStatesKnown ? "Inactive" : "Unknown";
    }

    /// <summary>
    /// The service owns a queue when the queue is active and its processes include the service's
    /// own.
    /// </summary>
    private static bool IsCurrentServiceOwner(HttpSysRequestQueueEvidence queue, int serviceProcessId) =>
        serviceProcessId > 0 && queue.Active && queue.ProcessIds.Contains(serviceProcessId);

    // The probe attributes the request queue only once both URL reservations are exact, so the
    // reservation flags are bound here.
    private static HttpSysRequestQueueAttributionResult InspectHttpSysRequestQueueOwnerAsync(int serviceProcessId, TimeSpan timeout) =>
        InspectHttpSysRequestQueueAttribution(serviceProcessId, timeout, true, true);

    private static HttpSysRequestQueueAttributionResult InspectHttpSysReservationAttributionForNoQueueOwner(TimeSpan timeout) =>
        InspectHttpSysReservationOnlyProtection(timeout, true, true);

    /// <summary>
    /// Snapshot of one URL group; Port80Prefixes holds only the registered prefixes bound to port
    /// 80.
    /// </summary>
    private sealed record HttpSysUrlGroupEvidence(
        bool Active,
        bool StateKnown,
        bool InventoryValid,
        HttpSysRequestQueueAttributionDetail InventoryDetail,
        int RegisteredUrlCount,
        string[] Port80Prefixes)
    {
        internal static HttpSysUrlGroupEvidence Invalid(HttpSysRequestQueueAttributionDetail detail)
        {
            // Every flag is false and the prefix list is empty rather than null, so callers can
            // read Port80Prefixes and RegisteredUrlCount without a null check; the detail holds
            // the only reason.
            return new HttpSysUrlGroupEvidence(
                Active: false,
                StateKnown: false,
                InventoryValid: false,
                InventoryDetail: detail,
                RegisteredUrlCount: 0,
                Port80Prefixes: Array.Empty<string>());
        }
    }

    /// <summary>
    /// Owned is kept as its own field, separate from the per-family IPv4 and IPv6 flags.
    /// </summary>
    internal sealed record HealthEvidence(
        bool Ipv4Owned,
        bool Ipv6Owned,
        bool Owned,
        string LeaseState,
        string ForwardingState,
        string ServiceVersion,
        int? ProtocolVersion);

    internal sealed record SignatureEvidence(bool Valid, string Thumbprint, string Publisher);
}
