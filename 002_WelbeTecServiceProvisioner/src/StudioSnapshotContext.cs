namespace WelbeTec.Service.Provisioner;

// Compiled into both programs: the service builds these records (as StudioServiceContext and
// StudioServiceEndpoint) and the provisioner reads them back from the service's answer.
internal sealed record StudioSnapshotContext(
    int ProcessId,
    string CreationId,
    int SessionId,
    bool LocalService,
    bool Unimpersonated,
    bool RegisteredScmProcess);

internal sealed record StudioSnapshotEndpoint(string Host, int Port);
