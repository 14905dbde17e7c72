/*
 * Immutable record of one calling app process's identity: installation, channel, platform, user,
 * session, binary hash, signer and version.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record CallerIdentity(
    string InstallationId,
    string Channel,
    string Architecture,
    string Role,
    string UserSid,
    int SessionId,
    int ProcessId,
    string ExecutableSha256,
    string SignerThumbprint,
    string AppVersion);
