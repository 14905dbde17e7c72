using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    internal static readonly string[] UrlReservations = ["http://127.0.0.1:80/", "http://[::1]:80/"];
    private static readonly TimeSpan ServiceStateTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs sc.exe from the system folder and returns its exit code, which is the service control
    /// manager's error code (0 on success). A mutating call requires an administrator first.
    /// </summary>
    internal static int RunSc(bool requireAdministrator, params string[] arguments)
    {
        if (requireAdministrator) RequireAdministrator();
        return WindowsServiceRepairPlatform.RunSystem("sc.exe", arguments, 30_000).ExitCode;
    }

    internal static bool ServiceExists() =>
        WindowsServiceStateProbe.Read(ServiceName, "service_install_failed") != WindowsServiceRuntimeState.Absent;

    /// <summary>
    /// The installed image's file version as major.minor.build, the form the service reports.
    /// </summary>
    internal static string ReadInstalledServiceVersion()
    {
        var info = FileVersionInfo.GetVersionInfo(ServicePath);
        return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
    }

    /// <summary>
    /// Registers the service, or brings an existing registration back to its one configuration:
    /// the installed image, automatic start, LocalService, and an unrestricted service SID (the
    /// URL reservations are granted to that SID).
    /// </summary>
    internal static void ConfigureServiceRegistration()
    {
        var binaryPath = "\"" + ServicePath + "\"";
        var created = ServiceExists()
            ? RunSc(true, "config", ServiceName, "binPath=", binaryPath, "start=", "auto", "obj=", "NT AUTHORITY\\LocalService", "DisplayName=", ServiceDisplayName)
            : RunSc(true, "create", ServiceName, "binPath=", binaryPath, "start=", "auto", "obj=", "NT AUTHORITY\\LocalService", "DisplayName=", ServiceDisplayName);
        // The service restarts after a failure; diagnose checks for these recovery actions.
        if (created != 0 || RunSc(true, "sidtype", ServiceName, "unrestricted") != 0 ||
            RunSc(true, "failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000") != 0)
            throw new ProvisioningException("service_install_failed", true, failureDetail: ServiceLifecycleDiagnostics.FromScmExit(created));
    }

    internal static void EnsureUrlReservations() =>
        WindowsUrlAclReservation.Ensure(UrlReservations, WindowsUrlAclReservation.RunNetsh, retryable => new ProvisioningException("service_install_failed", retryable));

    /// <summary>
    /// Stops the service if it runs, then starts it and waits until it runs.
    /// </summary>
    internal static async Task RestartServiceAsync(CancellationToken cancellationToken)
    {
        if (WindowsServiceStateProbe.Read(ServiceName, "service_start_failed") is not (WindowsServiceRuntimeState.Stopped or WindowsServiceRuntimeState.Absent))
        {
            await ServiceStopConvergence.StopAndWaitAsync(
                () => RunSc(true, "stop", ServiceName),
                () => WindowsServiceStateProbe.Read(ServiceName, "service_start_failed"),
                ServiceStateTimeout,
                "service_start_failed",
                cancellationToken);
        }
        await ServiceStartConvergence.StartAndWaitAsync(
            () => RunSc(true, "start", ServiceName),
            () => WindowsServiceStateProbe.Read(ServiceName, "service_start_failed"),
            ServiceStateTimeout,
            "service_start_failed",
            cancellationToken);
    }

    /// <summary>
    /// Waits until both loopback health endpoints answer as this service with one version.
    /// </summary>
    internal static async Task VerifyHealthAsync()
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if ((await WindowsServiceRepairPlatform.InspectHealthAsync()).Owned) return;
            if (clock.Elapsed > HealthTimeout) throw new ProvisioningException("health_check_failed", true);
            await Task.Delay(TimeSpan.FromMilliseconds(500));
        }
    }

    /// <summary>
    /// Writes the owned hosts block into the hosts file as it was read before the operation.
    /// </summary>
    internal static Task WriteHostsAsync(string hostsBefore)
    {
        WriteOwnedHostsBlock(Encoding.UTF8.GetBytes(hostsBefore));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the request's credential (a fresh key, one version after any earlier one of the same
    /// id) for the app and the provisioner, bound to the caller's user and signer.
    /// </summary>
    internal static void WriteCredential(ProvisioningRequest request, BundleManifest manifest, CallerIdentity caller)
    {
        var credentialId = request.CredentialId.ToString("D");
        var path = Path.Combine(CredentialDirectory, credentialId + ".json");
        EnsureCanonicalFileOrAbsent(path);
        var previousKeyVersion = File.Exists(path)
            ? ValidateRetainedCredential(path, credentialId, caller.UserSid, request.InstallationId.ToString("D"), request.Channel).KeyVersion
            : 0;
        OwnedReplacementPlatform.WriteFreshReplacementCredential(
            new ServiceCredential(["app", "provisioner"], request.Channel, credentialId, request.InstallationId.ToString("D"), previousKeyVersion, "",
                [caller.SignerThumbprint.ToLowerInvariant()], caller.UserSid),
            caller.UserSid,
            path);
    }

    /// <summary>
    /// Runs one read of the existing state; a failure is reported at that stage.
    /// </summary>
    internal static T RunProvisioningValueStage<T>(string stage, Func<T> read)
    {
        try
        {
            return read();
        }
        catch (ProvisioningException exception) when (exception.FailureStage is null)
        {
            throw new ProvisioningException(exception.Code, exception.Retryable, stage, exception);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ProvisioningException)
        {
            throw new ProvisioningException("service_install_failed", true, stage, exception);
        }
    }

    /// <summary>
    /// A running or starting service was active, so a rollback starts it again.
    /// </summary>
    internal static bool WasServiceActiveBeforeMutation(WindowsServiceRuntimeState state) =>
        state is WindowsServiceRuntimeState.Running or WindowsServiceRuntimeState.Pending;

    internal static Task StopRegisteredServiceForPayloadReplacementAsync() =>
        ServiceStopConvergence.StopAndWaitAsync(
            () => RunSc(true, "stop", ServiceName),
            () => WindowsServiceStateProbe.Read(ServiceName, "service_install_failed"),
            ServiceStateTimeout,
            "service_install_failed",
            CancellationToken.None);

    internal static bool HasPendingOwnedReplacement()
    {
        EnsureCanonicalFileOrAbsent(ReplacementPendingPath);
        return File.Exists(ReplacementPendingPath);
    }

    internal static Task<T> WithServiceImageQuiescenceAsync<T>(
        ServiceClientReferenceRegistry registry,
        IReadOnlyCollection<string> approvedThumbprints,
        string operation,
        Func<ServiceImageQuiescence, ServiceLifecycleDiagnosticContext, Task<T>> body,
        bool allowRetiredRegistry = false) =>
        WithServiceUpgradeImageAsync(allowRetiredRegistry, registry, approvedThumbprints, operation, body);

    /// <summary>
    /// Puts the machine back as it was before a failed install: the hosts file, the service image
    /// and credential from their backups (or their removal when there were none), the
    /// registration, and a service that ran running again.
    /// </summary>
    static async Task RollbackAsync(
        string hostsBefore,
        string serviceBackupPath,
        bool serviceFileExisted,
        bool serviceWasRegistered,
        bool serviceWasRunning,
        string credentialPath,
        string credentialBackupPath,
        bool credentialExisted,
        ServiceImageQuiescence image,
        ServiceLifecycleDiagnosticContext diagnostics)
    {
        diagnostics.Begin("restore_hosts");
        var hosts = Encoding.UTF8.GetBytes(hostsBefore);
        if (!File.ReadAllBytes(HostsPath).AsSpan().SequenceEqual(hosts))
            FileServiceFinalRemovalCheckpointStore.WriteExistingFileDurably(HostsPath, hosts);
        if (ServiceExists())
        {
            diagnostics.Begin("stop_service");
            await image.ReleaseImageAsync(CancellationToken.None);
        }
        diagnostics.Begin("restore_service");
        if (serviceFileExisted && File.Exists(serviceBackupPath))
        {
            File.Move(serviceBackupPath, ServicePath, true);
            SecureServiceFile(ServicePath);
        }
        else if (!serviceFileExisted)
        {
            DeleteOrdinaryFileIfPresent(ServicePath, "rollback_failed");
        }
        diagnostics.Begin("restore_credential");
        if (credentialExisted && File.Exists(credentialBackupPath))
        {
            File.Move(credentialBackupPath, credentialPath, true);
            var credential = JsonSerializer.Deserialize<ServiceCredential>(File.ReadAllBytes(credentialPath), RetainedCredentialJsonOptions)
                ?? throw new ProvisioningException("rollback_failed");
            SecureFile(credentialPath, [credential.UserSid]);
        }
        else if (!credentialExisted)
        {
            DeleteOrdinaryFileIfPresent(credentialPath, "rollback_failed");
        }
        if (!serviceWasRegistered)
        {
            diagnostics.Begin("delete_service");
            await EnsureServiceDeletedForFinalRemovalAsync(new FinalSharedRemovalState());
            RemoveOwnedUrlReservations();
            return;
        }
        diagnostics.Begin("configure_service");
        ConfigureServiceRegistration();
        if (serviceWasRunning)
        {
            diagnostics.Begin("restore_service_running");
            await ServiceStartConvergence.StartAndWaitAsync(
                () => RunSc(true, "start", ServiceName),
                () => WindowsServiceStateProbe.Read(ServiceName, "rollback_failed"),
                ServiceStateTimeout,
                "rollback_failed",
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Replaces any owned block in the given hosts content with the one owned block that maps the
    /// service's host name to both loopback addresses, and writes the result durably.
    /// </summary>
    internal static void WriteOwnedHostsBlock(byte[] current)
    {
        // Any existing owned block is stripped first, so repeated runs do not stack blocks.
        var hosts = MachineProvisioning.RemoveOwnedHostsBlockBytes(current);
        // Adds a newline only when the file is non-empty and does not end in one. For "a" that
        // gives "a\r\n" before the marker; an empty file gets no prefix.
        var prefix = hosts.Length != 0 && hosts[^1] != (byte)'\n' ? Environment.NewLine : string.Empty;
        var block = Encoding.UTF8.GetBytes($"{prefix}{MarkerStart}{Environment.NewLine}127.0.0.1 overlay-host.example{Environment.NewLine}::1 overlay-host.example{Environment.NewLine}{MarkerEnd}{Environment.NewLine}");
        var newHosts = new byte[hosts.Length + block.Length];
        hosts.CopyTo(newHosts, 0);
        block.CopyTo(newHosts, hosts.Length);
        FileServiceFinalRemovalCheckpointStore.WriteExistingFileDurably(MachineProvisioning.HostsPath, newHosts);
    }
}
