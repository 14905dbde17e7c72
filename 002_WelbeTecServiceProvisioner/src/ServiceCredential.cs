/*
 * Holds one service credential: allowed roles, channel, identifiers, key version, secret, signer
 * thumbprints and user SID.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// Record equality compares the two array fields by reference, not by their contents.
/// </summary>
internal sealed record ServiceCredential(
    string[] AllowedRoles,
    string Channel,
    string CredentialId,
    string InstallationId,
    int KeyVersion,
    string Secret,
    string[] SignerThumbprints,
    string UserSid);
