/*
 * Immutable records that carry a studio window's identity, a versioned broker report, a target
 * binding, and the stored state of one broker connection.
 */
namespace WelbeTec.Service.Studio;

internal sealed record StudioWindowIdentity(
    int Pid,
    string CreationId,
    int SessionId)
{
    /// <summary>
    /// Joins the three fields with colons, for example Pid 42, CreationId "a", SessionId 1 gives
    /// "42:a:1".
    /// </summary>
    internal string Generation => Pid + ":" + CreationId + ":" + SessionId;
}

internal sealed record StudioBrokerReport(
    int SchemaVersion,
    string Binding,
    bool? AppRunning,
    bool WindowKnown,
    StudioWindowIdentity? Window);

internal sealed record StudioBrokerTarget(
    string Binding,
    string? ExecutablePath,
    bool StoreChannel);

internal sealed record StudioBrokerState(
    string ConnectionId,
    string UserSid,
    int SessionId,
    string BrokerGeneration,
    DateTimeOffset ReceivedAt,
    StudioBrokerReport Report);
