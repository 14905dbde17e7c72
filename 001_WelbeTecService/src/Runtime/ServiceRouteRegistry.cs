/*
 * Keeps at most one route lease, which ties an owner to a host and port, and guards every read and
 * change with one lock so the expiry check and the update see the same lease. Register issues a
 * lease with a fresh id and an epoch from the control-state store, valid for 15 seconds; Renew
 * moves that window forward and Release clears it. An expired lease counts as absent: Snapshot
 * hides it, Register replaces it, and Renew or Release drop it and report expiry. Renew and
 * Release test id, then expiry, then epoch, then owner, so the first mismatch decides the result.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelbeTec.Service.Runtime;

internal sealed class ServiceRouteRegistry
{
    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    private readonly IServiceControlStateStore _controlState;
    /// <summary>
    /// The single current lease; null before any registration, after a release, or after Renew or
    /// Release found it expired.
    /// </summary>
    private ServiceLease? _lease;

    public ServiceRouteRegistry(TimeProvider timeProvider, IServiceControlStateStore controlState)
    {
        _timeProvider = timeProvider;
        _controlState = controlState;
    }

    /// <summary>
    /// Same as the public constructor, but backed by an in-memory control-state store.
    /// </summary>
    internal ServiceRouteRegistry(TimeProvider timeProvider)
        : this(timeProvider, new MemoryServiceControlStateStore())
    {
    }

    internal ServiceLease? Snapshot()
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            // Snapshot only hides an expired lease and leaves it stored; the next mutation clears
            // or replaces it.
            return _lease is not null && _lease.IsExpired(now) ? null : _lease;
        }
    }

    internal (LeaseMutationResult Result, ServiceLease? Lease) Register(OwnerIdentity owner, string host, int port, string? previousLeaseId = null)
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            if (_lease is not null && !_lease.IsExpired(now))
            {
                // A live lease can be replaced only by its owner quoting its current id; the
                // replacement still gets a new id and epoch.
                if (previousLeaseId is null || !FixedEquals(_lease.LeaseId, previousLeaseId) || _lease.Owner != owner)
                {
                    return (LeaseMutationResult.OwnerConflict, null);
                }
            }

            // Expiry is issue time plus 15000 ms, so a lease issued at t expires at t + 15 s.
            var lease = new ServiceLease(
                Guid.NewGuid().ToString("D"),
                _controlState.NextOwnerEpoch(),
                owner,
                host,
                port,
                now,
                now.AddMilliseconds(15000));
            _lease = lease;
            return (LeaseMutationResult.Applied, lease);
        }
    }

    internal (LeaseMutationResult Result, ServiceLease? Lease) Renew(OwnerIdentity owner, string leaseId, long ownerEpoch)
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            if (_lease is null || !FixedEquals(_lease.LeaseId, leaseId))
            {
                return (LeaseMutationResult.LeaseNotFound, null);
            }

            if (_lease.IsExpired(now))
            {
                _lease = null;
                return (LeaseMutationResult.LeaseExpired, null);
            }

            if (_lease.OwnerEpoch != ownerEpoch)
            {
                return (LeaseMutationResult.StaleEpoch, null);
            }

            if (_lease.Owner != owner)
            {
                return (LeaseMutationResult.OwnerConflict, null);
            }

            // Renewal keeps the id and epoch, so the holder's credentials stay valid and only the
            // expiry window moves.
            _lease = _lease with
            {
                IssuedAt = now,
                ExpiresAt = now.AddMilliseconds(15000)
            };
            return (LeaseMutationResult.Applied, _lease);
        }
    }

    internal LeaseMutationResult Release(OwnerIdentity owner, string leaseId, long ownerEpoch)
    {
        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            if (_lease is null || !FixedEquals(_lease.LeaseId, leaseId))
            {
                return LeaseMutationResult.LeaseNotFound;
            }

            if (_lease.IsExpired(now))
            {
                _lease = null;
                return LeaseMutationResult.LeaseExpired;
            }

            if (_lease.OwnerEpoch != ownerEpoch)
            {
                return LeaseMutationResult.StaleEpoch;
            }

            if (_lease.Owner != owner)
            {
                return LeaseMutationResult.OwnerConflict;
            }

            _lease = null;
            return LeaseMutationResult.Applied;
        }
    }

    // Fixed-length comparison for secrets. Lengths differ? Different strings, so return false; otherwise constant-time.
    private static bool FixedEquals(string left, string right)
    {
        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
