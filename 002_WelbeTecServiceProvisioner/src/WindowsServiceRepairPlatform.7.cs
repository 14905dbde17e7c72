using System.Buffers;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    private sealed partial record HttpSysRequestQueueEvidence
    {
    }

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
