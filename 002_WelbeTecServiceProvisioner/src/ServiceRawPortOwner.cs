/*
 * Holds, as immutable data, a process's identity, executable and signing details, and
 * classification flags.
 */
namespace WelbeTec.Service.Provisioner;

/// <summary>
/// Positional record with value equality; ImpactCode is the only string that cannot be null.
/// </summary>
internal sealed record ServiceRawPortOwner(
    int ProcessId,
    long? ProcessStartedAtMs,
    string? ExecutablePath,
    string? ExecutableName,
    string? ServiceName,
    string? Publisher,
    string? SignerThumbprint,
    bool SignatureVerified,
    bool CanonicalWelbeTecIdentity,
    bool Protected,
    string ImpactCode);
