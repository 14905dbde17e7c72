/*
 * Runs a Windows-only provisioning helper that parses arguments into a request, verifies the
 * bundle and then the caller, and dispatches by command. Studio discovery, service snapshot and
 * diagnose run in-process. An unelevated repair first diagnoses the service and escalates only
 * when the diagnosis calls for it. Other commands either relaunch this executable elevated through
 * UAC or, when already elevated, run the machine operation under a machine-wide lock. The elevated
 * child sends its serialized result through a named pipe that the parent created, and the parent
 * checks the client process and the payload before using it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using WelbeTec.Service.Provisioner;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        // Declared outside the try so the catch blocks and the output step can see whether parsing
        // succeeded.
        ProvisioningRequest? request = null;
        // Set only just before the elevated machine operation, so a ProvisioningException from
        // repair carries repair progress only if it arose in that operation, not during
        // verification.
        var machineOperationAttempted = false;
        // Captured before any work so a failed snapshot can still report when the invocation
        // started and ended.
        var invocationStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        ProvisioningResult result;
        try
        {
            if (!OperatingSystem.IsWindows()) throw new ProvisioningException("unsupported_platform");
            request = ProvisioningRequest.Parse(args);
            // Only discovery takes a caller pin, and it does so before verification; the using
            // keeps it alive until Main leaves the try.
            using var studioAppCallerPin = request.Command == "studio-app-discovery"
                ? StudioAppDiscoveryProtocol.PinCaller(request.AppProcessId)
                : null;
            // The bundle is verified first because caller verification needs the bundle's signer
            // thumbprint.
            var verified = SecurityVerifier.VerifyBundle(request);
            var caller = SecurityVerifier.VerifyCaller(request, verified.SignerThumbprint);
            if (request.Command == "studio-app-discovery")
                return StudioAppDiscoveryProtocol.Run(request, verified, caller, studioAppCallerPin!);
            if (request.Command == "studio-service-snapshot")
            {
                var snapshotOutput = await StudioServiceSnapshotClient.ExecuteAsync(request, verified, caller);
                Console.Out.WriteLine(JsonSerializer.Serialize(snapshotOutput, jsonOptions));
                // The snapshot prints its own output shape and exits 0 when Ok, otherwise 2.
                return snapshotOutput.Ok ? 0 : 2;
            }
            if (request.Command == "diagnose")
            {
                var platform = new WindowsServiceRepairPlatform(request, verified, caller);
                // Diagnosis combines a fresh capture of machine state with the stored repair
                // journal; caller identity is reported only when the service is installed.
                var journal = FileServiceRepairJournalStore.Production().Load();
                var diagnostic = ServiceRepairEvaluator.Diagnose(await platform.CaptureAsync(), journal, DateTimeOffset.UtcNow);
                result = ProvisioningResult.Success(request, diagnostic.Installed, diagnostic.Installed ? caller : null, diagnostic.ServiceVersion, diagnostic);
            }
            else if (request.Command == "repair" && !request.Elevated)
            {
                var platform = new WindowsServiceRepairPlatform(request, verified, caller);
                var journal = FileServiceRepairJournalStore.Production().Load();
                // Repair re-diagnoses without elevation so that no UAC prompt appears when nothing
                // needs fixing or the user's approval is out of date.
                var diagnostic = ServiceRepairEvaluator.Diagnose(await platform.CaptureAsync(), journal, DateTimeOffset.UtcNow);
                // Checks run in order: a diagnostic id different from the approved one gives a
                // retryable approval_stale; a foreign port owner whose fingerprint was not
                // approved asks for approval; a protected owner fails; a state ready for app
                // activation succeeds; manual_required fails; only the remaining cases escalate.
                if (!string.Equals(diagnostic.DiagnosticId, request.DiagnosticId, StringComparison.Ordinal))
                    result = ProvisioningResult.Failure(
                        request,
                        "approval_stale",
                        true,
                        diagnostic,
                        new ServiceRepairProgress(1, null, "failed", 100, "none", true, "approval_stale"));
                else if (diagnostic.PortOwner.Kind == "foreign" &&
                    !string.Equals(diagnostic.PortOwner.Fingerprint, request.ApprovedOwnerFingerprint, StringComparison.Ordinal))
                    result = ProvisioningResult.AwaitingApproval(request, diagnostic);
                else if (diagnostic.PortOwner.Kind == "protected")
                    result = ProvisioningResult.Failure(
                        request,
                        "protected_owner",
                        false,
                        diagnostic,
                        new ServiceRepairProgress(1, null, "failed", 100, "none", false, "protected_owner"));
                else if (ServiceRepairEvaluator.IsReadyForAppActivation(diagnostic))
                    result = ProvisioningResult.Success(
                        request,
                        installed: true,
                        caller,
                        diagnostic.ServiceVersion,
                        diagnostic,
                        new ServiceRepairProgress(1, null, "complete", 100, "none", false, null));
                else if (diagnostic.Overall == "manual_required")
                    result = ProvisioningResult.Failure(
                        request,
                        "repair_failed",
                        false,
                        diagnostic,
                        new ServiceRepairProgress(1, null, "failed", 100, "none", false, "repair_failed"));
                else result = await LaunchElevatedChildAsync(request, caller);
            }
            else if (ProcessElevationPolicy.ShouldLaunchElevatedChild(request.Elevated))
                result = await LaunchElevatedChildAsync(request, caller);
            else
            {
                // Reached when elevated, since the policy does not ask for another child.
                machineOperationAttempted = true;
                result = await RunMachineOperationAsync(request, verified, caller);
            }
        }
        catch (ServiceRepairOperationException exception)
        {
            // Repair engine failures carry a full report, and the progress record reuses the
            // journal's operation id when the report has one.
            result = ProvisioningResult.Failure(
                request!,
                exception.Code,
                exception.Retryable,
                exception.Report,
                new ServiceRepairProgress(1, exception.Report.Journal?.OperationId, "failed", 100, "none", exception.Retryable, exception.Code));
        }
        catch (ProvisioningException exception)
        {
            // Retained-storage failures tell the caller that reconciliation of retained storage is
            // the remaining scope.
            var scope = MachineProvisioning.IsRetainedStorageFailureCode(exception.Code)
                ? "reconcile_retained_storage" : "none";
            var repairFailureProgress = request?.Command == "repair" && machineOperationAttempted
                ? new ServiceRepairProgress(1, null, "failed", 100, scope, exception.Retryable, exception.Code)
                : null;
            result = ProvisioningResult.Failure(
                request!,
                exception.Code,
                exception.Retryable,
                repairProgress: repairFailureProgress,
                failureStage: exception.FailureStage);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other exception except OutOfMemoryException collapses to a generic helper_failed
            // code.
            result = ProvisioningResult.Failure(request!, "helper_failed");
        }
        // Successful discovery already returned inside the try, so reaching here means failure;
        // discovery prints nothing and exits 2.
        if (args.FirstOrDefault() == "studio-app-discovery") return 2;
        if (args.FirstOrDefault() == "studio-service-snapshot")
        {
            // A failed snapshot still emits snapshot-shaped JSON, using the error code or
            // snapshot_unavailable.
            var output = StudioServiceSnapshotOutput.Unknown(
                result.ErrorCode ?? "snapshot_unavailable",
                invocationStartedAtMs,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Console.Out.WriteLine(JsonSerializer.Serialize(output, jsonOptions));
            return 2;
        }
        var output2 = JsonSerializer.Serialize(result, jsonOptions);
        // An elevated child with a result pipe writes to the parent instead of stdout.
        if (request is { Elevated: true, ResultPipe: not null })
        {
            try
            {
                // The pipe name joins a fixed prefix with the request's ResultPipe value, which
                // must match the server name the parent created.
                using var pipe = new NamedPipeClientStream(
                    ".",
                    $"WelbeTec.Service.Provisioner.{request.ResultPipe}",
                    PipeDirection.Out,
                    PipeOptions.Asynchronous);
                // Waits up to 5000 ms to connect; any pipe failure exits 3 because the parent
                // cannot be told otherwise.
                await pipe.ConnectAsync(5000);
                // Writes UTF-8 without a byte-order mark as a single line, which is what the
                // parent's ReadLineAsync consumes.
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
                await writer.WriteLineAsync(output2);
            }
            catch
            {
                return 3;
            }
        }
        else Console.Out.WriteLine(output2);
        // Exit 0 only when the result has no error code, otherwise 2.
        return result.ErrorCode is null ? 0 : 2;
    }

    /// <summary>
    /// Requires administrator rights and holds the machine operation lock until the operation
    /// finishes. Repair runs the journaled repair engine, while remove and apply first reconcile
    /// any earlier lifecycle state and report that outcome alongside their own.
    /// </summary>
    internal static async Task<ProvisioningResult> RunMachineOperationAsync(
        ProvisioningRequest machineRequest,
        VerifiedBundle verified,
        CallerIdentity caller)
    {
        MachineProvisioning.RequireAdministrator();
        using var machineOperationLock = MachineProvisioning.AcquireMachineOperationLock();
        if (machineRequest.Command == "repair")
        {
            var journalStore = MachineProvisioning.PrepareRepairStorage(machineRequest, caller);
            var repairPlatform = new WindowsServiceRepairPlatform(machineRequest, verified, caller);
            var repairResult = await ServiceRepairEngine.ExecuteAsync(machineRequest, repairPlatform, journalStore);
            return ProvisioningResult.Success(
                machineRequest,
                repairResult.Report.Installed,
                caller,
                repairResult.Report.ServiceVersion,
                repairResult.Report,
                repairResult.Progress,
                repairResult.Mutation);
        }
        // Reconciliation runs before remove or apply so they start from a consistent state.
        var recovered = await MachineProvisioning.ReconcileLifecycleAsync(
            machineRequest,
            verified.Manifest,
            verified.ServicePath,
            caller);
        if (machineRequest.Command == "remove")
        {
            var mutation = await MachineProvisioning.RemoveAsync(machineRequest, caller, verified.Manifest.PublisherThumbprints);
            // Remove reports the service as not installed and gives no version.
            return ProvisioningResult.Success(machineRequest, false, caller, referenceMutation: mutation, lifecycleOutcome: recovered);
        }
        var applied = await MachineProvisioning.ApplyAsync(
            machineRequest,
            verified.Manifest,
            verified.ServicePath,
            caller);
        return ProvisioningResult.Success(machineRequest, true, caller, verified.Manifest.Version, referenceMutation: applied, lifecycleOutcome: recovered);
    }

    internal static async Task<ProvisioningResult> LaunchElevatedChildAsync(ProvisioningRequest original, CallerIdentity caller)
    {
        // A fresh 32-hex-digit nonce ties this launch's pipe server to the arguments handed to the
        // child.
        var nonce = Guid.NewGuid().ToString("N");
        // The server exists before the child starts, so the child can connect as soon as it runs.
        await using var pipe = ElevatedResultPipe.CreateServer(nonce, caller.UserSid);
        // Verb runas needs UseShellExecute and raises the UAC prompt for the same executable.
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var argument in original.ToElevatedArguments(nonce)) startInfo.ArgumentList.Add(argument);
        Process? process;
        try
        {
            // Win32 error 1223 (ERROR_CANCELLED) is what Process.Start raises when the user
            // declines the UAC prompt.
            process = Process.Start(startInfo);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return ProvisioningResult.Failure(original, "uac_cancelled");
        }
        if (process is null) return ProvisioningResult.Failure(original, "helper_failed");
        using (process)
        {
            // A single 115-second budget covers the connection, the child's exit and reading the
            // result.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(115));
            try
            {
                var connectOrExit = pipe.WaitForConnectionAsync(cts.Token);
                var exitTask = process.WaitForExitAsync(cts.Token);
                // Races the child connecting against the child exiting.
                var first = await Task.WhenAny(connectOrExit, exitTask);
                // If the child exited first and is not connected, the parent allows a 2-second
                // grace period for a late connection before it reports helper_failed.
                if (ReferenceEquals(first, exitTask) && !pipe.IsConnected &&
                    !ReferenceEquals(
                        await Task.WhenAny(connectOrExit, Task.Delay(TimeSpan.FromSeconds(2))),
                        connectOrExit))
                    return ProvisioningResult.Failure(original, "helper_failed");
                await connectOrExit;
                // Rejects a result unless the connected client is the process that was launched,
                // and marks that failure as not retryable.
                if (!ElevatedResultPipe.IsExpectedClient(pipe, process.Id))
                    return ProvisioningResult.Failure(original, "helper_failed", false);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var text = await reader.ReadLineAsync(cts.Token);
                // A missing line or one above 65536 UTF-8 bytes is treated as malformed JSON.
                if (text is null || Encoding.UTF8.GetByteCount(text) > 65536) throw new JsonException();
                var parsed = JsonSerializer.Deserialize<ProvisioningResult>(
                    text,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                // The result must use schema version 1 and match this request's command and
                // installation id (in "D" format), so a result for a different request is refused.
                if (parsed is null || parsed.SchemaVersion != 1 || parsed.Command != original.Command ||
                    parsed.InstallationId != original.InstallationId.ToString("D")) throw new JsonException();
                return parsed;
            }
            catch (OperationCanceledException) { return ProvisioningResult.Failure(original, "helper_failed"); }
            catch (JsonException) { return ProvisioningResult.Failure(original, "helper_failed"); }
        }
    }
}
