/*
 * Requests a service deletion through a caller-supplied delegate, checks its integer result, then
 * polls the runtime state until the service reads Absent or the timeout runs out. The elapsed-time
 * and delay delegates are optional; without them a local stopwatch and Task.Delay are used. A
 * thrown request, a rejected result and a timeout each surface as a retryable
 * ProvisioningException with the caller's failure code. OutOfMemoryException and
 * OperationCanceledException are not wrapped.
 */
using System.Diagnostics;

namespace WelbeTec.Service.Provisioner;

internal static class ServiceDeleteConvergence
{
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceMarkedForDelete = 1072;
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    internal static async Task DeleteAndWaitAsync(
        Func<int> requestDelete,
        Func<WindowsServiceRuntimeState> readState,
        TimeSpan timeout,
        string failureCode,
        CancellationToken cancellationToken,
        Func<TimeSpan>? elapsed = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action? deletionAccepted = null)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        cancellationToken.ThrowIfCancellationRequested();

        int deleteResult;
        try
        {
            deleteResult = requestDelete();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            throw new ProvisioningException(failureCode, retryable: true, innerException: ex);
        }
        // Zero and the two named results are all accepted, so a service that is already gone or
        // already pending deletion still goes on to the wait instead of failing.
        if (deleteResult is not (0 or
            ErrorServiceDoesNotExist or
            ErrorServiceMarkedForDelete))
        {
            throw new ProvisioningException(failureCode, retryable: true,
                failureDetail: ServiceLifecycleDiagnostics.FromScmExit(deleteResult));
        }

        // Runs once, after the request is accepted and before the first state read.
        deletionAccepted?.Invoke();
        var stopwatch = elapsed is null ? Stopwatch.StartNew() : null;
        elapsed ??= () => stopwatch!.Elapsed;
        delay ??= Task.Delay;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (readState() == WindowsServiceRuntimeState.Absent)
            {
                return;
            }
            var remaining = timeout - elapsed();
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            // Each wait is capped at the remaining time. With a 600 ms timeout, reads happen at 0,
            // 250 and 500 ms, then a 100 ms delay, then a final read at 600 ms before the timeout
            // is thrown.
            await delay(remaining < DefaultPollInterval ? remaining : DefaultPollInterval,
                cancellationToken).ConfigureAwait(false);
        }
        throw new ProvisioningException(failureCode, retryable: true,
            failureDetail: new ServiceLifecycleFailureDetail(
                "timeout",
                "managed"));
    }
}
