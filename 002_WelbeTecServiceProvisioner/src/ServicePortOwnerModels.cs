/*
 * Two records: evidence about the process or service holding a port, and one diagnostic check's
 * finding with its evidence lines and remediation.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed record ServicePortOwnerEvidence(string Kind, int? ProcessId, long? ProcessStartedAtMs, string? ExecutablePath, string? ExecutableName, string? ServiceName, string? Publisher, string? SignerThumbprint, bool SignatureVerified, string LeaseState, string Fingerprint, string ImpactCode);

internal sealed record ServiceDiagnosticFinding(string Check, string Status, string Severity, string Code, string Summary, string[] Evidence, string Remediation);
