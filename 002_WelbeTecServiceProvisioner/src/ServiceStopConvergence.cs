/*
 * Requests a service stop through a delegate and waits for the service to reach Stopped or Absent,
 * polling at most every 250 ms until the timeout. Unlike the start and delete paths, two named
 * results end the call at once with no polling; a zero result starts the wait. Other results,
 * thrown requests and timeouts become retryable ProvisioningException instances with the caller's
 * failure code.
 */
using System.Diagnostics;

namespace WelbeTec.Service.Provisioner;

internal static class ServiceStopConvergence
{
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    internal static async Task StopAndWaitAsync(
        Func<int> requestStop,
        Func<WindowsServiceRuntimeState> readState,
        TimeSpan timeout,
        string failureCode,
        CancellationToken cancellationToken,
        Func<TimeSpan>? elapsed = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        cancellationToken.ThrowIfCancellationRequested();

        int stopResult;
        try
        {
            stopResult = requestStop();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            throw new ProvisioningException(failureCode, retryable: true, innerException: ex);
        }
        // A service reported as nonexistent or not active needs no wait, so the method returns
        // before the stopwatch is created.
        if (stopResult is ErrorServiceDoesNotExist or
            ErrorServiceNotActive)
        {
            return;
        }
        if (stopResult != 0)
        {
            throw new ProvisioningException(failureCode, retryable: true,
                failureDetail: ServiceLifecycleDiagnostics.FromScmExit(stopResult));
        }

        var stopwatch = elapsed is null ? Stopwatch.StartNew() : null;
        elapsed ??= () => stopwatch!.Elapsed;
        delay ??= Task.Delay;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = readState();
            // Absent also counts as done, so a service that disappears during the wait ends it
            // successfully.
            if (state is WindowsServiceRuntimeState.Stopped or
                WindowsServiceRuntimeState.Absent)
            {
                return;
            }
            // The state is read before the deadline check on every pass, so a service that stops
            // exactly at the deadline still succeeds.
            var remaining = timeout - elapsed();
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            await delay(remaining < DefaultPollInterval ? remaining : DefaultPollInterval,
                cancellationToken).ConfigureAwait(false);
        }
        throw new ProvisioningException(failureCode, retryable: true,
            failureDetail: new ServiceLifecycleFailureDetail(
                "timeout",
                "managed"));
    }
}
