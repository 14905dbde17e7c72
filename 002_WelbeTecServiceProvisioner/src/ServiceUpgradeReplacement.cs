using System.Diagnostics;

namespace WelbeTec.Service.Provisioner;

// Upgrade replacement is intentionally a strict state machine. Older-client admission,
// old-service quiescence, exact registration cleanup, and old-payload archival happen
// before a single byte of the verified new payload is installed.
/// <summary>
/// The steps of an owned replacement, in the order ExecuteAsync runs them.
/// </summary>
internal interface IServiceUpgradeReplacementPlatform
{
    void AdmitNewTarget();
    void PrepareBackup();
    Task QuiesceAsync();
    Task DeleteRegistrationAsync();
    void ProveRegistrationAbsent();
    void ArchiveOwnedInstallation();
    void DeleteOwnedTasksAndRoutes();
    void InstallNewTarget();
    Task VerifyNewTargetAsync();
    void RestoreOwnedTasks();
    ServiceReferenceMutation Commit();
    void RecordFailure(Exception failure);
}

internal static class ServiceUpgradeReplacement
{
    internal static async Task WaitForPendingDeletionAsync(
        Func<WindowsServiceRuntimeState> readState,
        CancellationToken token = default,
        Func<TimeSpan>? elapsed = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        token.ThrowIfCancellationRequested();
        // A service that is not delete-pending returns at once, whatever its state.
        if (readState() != WindowsServiceRuntimeState.DeletePending)
        {
            return;
        }

        // An injected elapsed function replaces the stopwatch, which lets tests control time.
        Stopwatch? start = elapsed is null ? Stopwatch.StartNew() : null;
        elapsed ??= () => start!.Elapsed;
        delay ??= Task.Delay;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // The total wait is capped at 20 seconds and polls every 250 ms, with the last delay
            // shortened so the deadline is not overshot.
            var remaining = TimeSpan.FromSeconds(20) - elapsed();
            if (remaining <= TimeSpan.Zero)
            {
                throw new ProvisioningException("service_remove_failed", true,
                    failureDetail: new ServiceLifecycleFailureDetail("timeout", "managed"));
            }
            await delay(remaining < TimeSpan.FromMilliseconds(250) ? remaining :
                TimeSpan.FromMilliseconds(250), token);
            token.ThrowIfCancellationRequested();

            var state = readState();
            // A finished deletion leaves the service absent.
            if (state is WindowsServiceRuntimeState.Stopped or WindowsServiceRuntimeState.Absent)
            {
                return;
            }
            // Any state other than Stopped, Absent or DeletePending means something else has
            // claimed the service name.
            if (state is not WindowsServiceRuntimeState.DeletePending)
            {
                throw new ProvisioningException("service_remove_failed", true);
            }
        }
    }

    internal static async Task<ServiceReferenceMutation> ExecuteAsync(
        IServiceUpgradeReplacementPlatform platform)
    {
        try
        {
            // The order is fixed: the old registration is removed and proven absent, and the old
            // payload archived, before any new payload is installed.
            platform.AdmitNewTarget();
            platform.PrepareBackup();
            await platform.QuiesceAsync();
            await platform.DeleteRegistrationAsync();
            platform.ProveRegistrationAbsent();
            platform.ArchiveOwnedInstallation();
            platform.DeleteOwnedTasksAndRoutes();
            platform.InstallNewTarget();
            await platform.VerifyNewTargetAsync();
            platform.RestoreOwnedTasks();
            return platform.Commit();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            try
            {
                platform.RecordFailure(exception);
            }
            catch
            {
                // The original failure remains authoritative.
            }
            // The original exception is rethrown with its stack intact.
            throw;
        }
    }
}
