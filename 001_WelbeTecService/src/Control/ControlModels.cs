/*
 * Defines the records and interfaces that carry a control request, the stored credential it is
 * checked against and the evidence gathered about the connecting pipe client, plus the exception
 * used to report protocol failures with a code and a message.
 */
namespace WelbeTec.Service.Control;

using System.Text.Json;

internal sealed record ServiceRequest(int ProtocolVersion, string RequestId, string Operation, long SentAtMs, ServiceCaller Caller, ServiceAuthentication Authentication, JsonElement Payload, JsonElement Envelope);

internal sealed record ServiceAuthentication(string CredentialId, int KeyVersion, string Nonce, string Signature);

/// <summary>
/// Record equality compares Secret, Roles and SignerThumbprints by reference, so two credentials
/// with equal contents in separate instances are not equal.
/// </summary>
internal sealed record ServiceCredential(string CredentialId, int KeyVersion, string InstallationId, string Channel, string UserSid, IReadOnlySet<string> Roles, IReadOnlySet<string> SignerThumbprints, byte[] Secret);

/// <summary>
/// Publisher and path default to null, so an inspector may leave them out.
/// </summary>
internal sealed record ServicePeerEvidence(int ProcessId, int SessionId, string UserSid, string ExecutableSha256, string SignerThumbprint, string? SignerPublisher = null, string? ExecutablePath = null);

internal interface ICredentialStore
{
    ServiceCredential Load(string credentialId);
}

internal interface IServiceSignerAnchor
{
    string? PublisherSubject { get; }
}

internal interface IWindowsPeerInspector
{
    ServicePeerEvidence Inspect(System.IO.Pipes.NamedPipeServerStream pipe);
}

internal sealed class ServiceProtocolException : Exception {
    /// <summary>
    /// The safe message also becomes the base exception Message, so both expose the same text.
    /// </summary>
    public ServiceProtocolException(string code, string safeMessage, string? authenticationFailureStage = null) : base(safeMessage) {
        Code = code;
        SafeMessage = safeMessage;
        // The stage is kept only when the code is exactly "authentication_failed" and is then
        // passed through Normalize; for any other code it is null whatever argument was given.
        AuthenticationFailureStage = code == "authentication_failed" ? ServiceAuthenticationFailureStage.Normalize(authenticationFailureStage) : null;
    }

    internal string Code { get; }

    internal string SafeMessage { get; }

    internal string? AuthenticationFailureStage { get; }
}
