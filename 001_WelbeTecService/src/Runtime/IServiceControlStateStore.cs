namespace WelbeTec.Service.Runtime;

/// <summary>
/// Durable control state: the rising owner epoch of route leases and the replay guard for request
/// nonces, scoped to the credential.
/// </summary>
internal interface IServiceControlStateStore
{
    long NextOwnerEpoch();

    bool TryAcceptNonce(string credentialId, string nonce, DateTimeOffset now);
}
