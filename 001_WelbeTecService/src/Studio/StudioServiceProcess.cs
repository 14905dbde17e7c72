/*
 * Holds one validated process: identity fields plus its loopback endpoint list.
 */
namespace WelbeTec.Service.Studio;

internal sealed record StudioServiceProcess(
    int Pid,
    string CreationId,
    int SessionId,
    string Version,
    IReadOnlyList<StudioServiceEndpoint> Endpoints);
