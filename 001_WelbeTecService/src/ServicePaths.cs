/*
 * Computes fixed locations under the machine-wide application data folder for the installed
 * executable, credentials, runtime state and logs. Each path is computed once, at type
 * initialization.
 */
namespace WelbeTec.Service;

internal static class ServicePaths
{
    private static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    internal static readonly string Root = Path.Combine(ProgramData, "WelbeTec", "Service");
    internal static readonly string InstalledServiceFile = Path.Combine(Root, "service", "WelbeTec.Service.exe");
    internal static readonly string CredentialDirectory = Path.Combine(Root, "credentials");
    internal static readonly string RuntimeDirectory = Path.Combine(Root, "runtime");
    internal static readonly string LogDirectory = Path.Combine(Root, "logs");
    /// <summary>
    /// Both state files sit inside RuntimeDirectory, and their names carry a v1 suffix.
    /// </summary>
    internal static readonly string StudioStateFile = Path.Combine(RuntimeDirectory, "studio-state-v1.json");
    internal static readonly string ControlStateFile = Path.Combine(RuntimeDirectory, "control-state-v1.json");
}
