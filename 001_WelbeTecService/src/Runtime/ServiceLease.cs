/*
 * Immutable records describing a granted service lease and the process identity that owns it, plus
 * the outcomes a lease change can report.
 */
namespace WelbeTec.Service.Runtime;

internal sealed record OwnerIdentity(
    string InstallationId,
    string Channel,
    string UserSid,
    int SessionId,
    int ProcessId);

internal sealed record ServiceLease(
    string LeaseId,
    long OwnerEpoch,
    OwnerIdentity Owner,
    string Host,
    int Port,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAt the lease already counts as expired.
    /// </summary>
    internal bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}

internal enum LeaseMutationResult
{
    Applied,
    LeaseNotFound,
    LeaseExpired,
    StaleEpoch,
    OwnerConflict
}
