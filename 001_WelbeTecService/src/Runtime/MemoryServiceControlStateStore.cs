/*
 * In-memory counterpart of the file-backed store: the same owner-epoch counter and 60-second nonce
 * replay window under one lock, but nothing survives a restart and the number of stored nonces has
 * no cap.
 */
using WelbeTec.Service.Control;

namespace WelbeTec.Service.Runtime;

internal sealed class MemoryServiceControlStateStore : IServiceControlStateStore
{
    private readonly object _gate = new();
    private readonly Dictionary<(string CredentialId, string Nonce), DateTimeOffset> _nonces = [];
    private long _epoch;

    public long NextOwnerEpoch()
    {
        lock (_gate) { return _epoch = checked(_epoch + 1); }
    }

    public bool TryAcceptNonce(string credentialId, string nonce, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Prunes pairs whose expiry is at or before now; ToArray snapshots the keys, so the
            // dictionary is not changed while it is being enumerated.
            foreach (var entry in _nonces.Where(entry => entry.Value <= now).Select(entry => entry.Key).ToArray())
            {
                _nonces.Remove(entry);
            }
            // Unlike the file store, the raw pair is the key.
            var key = (credentialId, nonce);
            if (_nonces.ContainsKey(key)) return false;
            _nonces[key] = now.AddMilliseconds(60000);
            return true;
        }
    }
}
