/*
 * Immutable records hold listener policy flags and endpoint health evidence, with one shared
 * default for an endpoint not owned.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record ServiceListenerPolicyEvidence(
    bool Ipv4Ready,
    bool Ipv6Ready,
    bool WildcardExposed,
    bool OwnedHttpSysKernelTransport);

internal sealed record ServiceEndpointHealthEvidence(
    bool Owned,
    string LeaseState,
    string ForwardingState,
    string? ServiceVersion,
    int? ProtocolVersion)
{
    /// <summary>
    /// Single shared instance: not owned, lease "unknown", forwarding "degraded", no service or
    /// protocol version.
    /// </summary>
    internal static readonly ServiceEndpointHealthEvidence Unowned = new(false, "unknown", "degraded", null, null);
}
