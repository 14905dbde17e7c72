using System.Security.Principal;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    // The service's own paths (ServicePaths, compiled into both programs) are the machine state
    // that the provisioner installs, secures and removes.
    internal static readonly string Root = ServicePaths.Root;
    internal static readonly string ServicePath = ServicePaths.InstalledServiceFile;
    internal static readonly string ServiceDirectory = Path.GetDirectoryName(ServicePaths.InstalledServiceFile)!;
    internal static readonly string CredentialDirectory = ServicePaths.CredentialDirectory;
    internal static readonly string RuntimeDirectory = ServicePaths.RuntimeDirectory;
    internal static readonly string LogDirectory = ServicePaths.LogDirectory;
    internal static readonly string ControlStatePath = ServicePaths.ControlStateFile;
    internal static readonly string StudioStatePath = ServicePaths.StudioStateFile;
    internal static readonly string HostsPath = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
    // An owned replacement keeps its recovery state beside the service root, not in it, so the
    // retained-storage rules of the root stay as they are while it runs.
    internal static readonly string ReplacementRecoveryRoot = Path.Combine(Path.GetDirectoryName(ServicePaths.Root)!, "Service-replacement-recovery-v1");
    internal static readonly string ReplacementPendingPath = Path.Combine(Path.GetDirectoryName(ServicePaths.Root)!, "Service-replacement-pending-v1.json");
    internal static readonly TimeSpan MachineOperationLockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Machine operations run only in the elevated child: an administrator token with the
    /// Administrators group enabled.
    /// </summary>
    internal static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new ProvisioningException("helper_failed");
    }
}
