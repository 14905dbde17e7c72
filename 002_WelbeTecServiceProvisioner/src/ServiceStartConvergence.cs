/*
 * Requests a service start through a delegate and accepts a zero result or
 * ErrorServiceAlreadyRunning. It then polls the runtime state, at most every 250 ms, until it
 * reads Running or the timeout elapses. A thrown request, any other result and a timeout each
 * become a retryable ProvisioningException with the caller's failure code. OutOfMemoryException
 * and OperationCanceledException pass through unwrapped.
 */
using System.Diagnostics;

namespace WelbeTec.Service.Provisioner;

internal static class ServiceStartConvergence
{
    private const int ErrorServiceAlreadyRunning = 1056;
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    internal static async Task StartAndWaitAsync(
        Func<int> requestStart,
        Func<WindowsServiceRuntimeState> readState,
        TimeSpan timeout,
        string failureCode,
        CancellationToken cancellationToken,
        Func<TimeSpan>? elapsed = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        cancellationToken.ThrowIfCancellationRequested();
        int startResult;
        try { startResult = requestStart(); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            throw new ProvisioningException(failureCode, retryable: true, innerException: ex);
        }
        if (startResult is not (0 or ErrorServiceAlreadyRunning))
        {
            throw new ProvisioningException(failureCode, retryable: true,
                failureDetail: ServiceLifecycleDiagnostics.FromScmExit(startResult));
        }

        // The stopwatch exists only when no elapsed delegate is supplied, and only then is the
        // default lambda below installed to read it.
        var stopwatch = elapsed is null ? Stopwatch.StartNew() : null;
        elapsed ??= () => stopwatch!.Elapsed;
        delay ??= Task.Delay;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only Running ends the wait. A service that settles in any other state is polled
            // until the deadline and then fails with the timeout detail.
            if (readState() == WindowsServiceRuntimeState.Running) return;
            var remaining = timeout - elapsed();
            if (remaining <= TimeSpan.Zero) break;
            await delay(remaining < DefaultPollInterval ? remaining : DefaultPollInterval, cancellationToken)
                .ConfigureAwait(false);
        }
        throw new ProvisioningException(failureCode, retryable: true,
            failureDetail: new ServiceLifecycleFailureDetail("timeout",
                "managed"));
    }
}
