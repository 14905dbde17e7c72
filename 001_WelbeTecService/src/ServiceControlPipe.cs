namespace WelbeTec.Service;

/// <summary>
/// The control pipe's one name. Compiled into both programs: the service serves it and the
/// provisioner's studio snapshot client connects to it.
/// </summary>
internal static class ServiceControlPipe
{
    internal const string Name = "WelbeTec.Service.Control.v1";
}
