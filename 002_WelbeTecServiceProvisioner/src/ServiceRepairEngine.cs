/*
 * Runs the approved machine repair and keeps a crash-visible journal of it. The diagnosis is
 * recomputed first, with the prior journal passed in, and checked against the approval. Each phase
 * is then saved as a snapshot before its work starts: stop the port owner, repair, verify. Success
 * clears the journal. Failure saves it as failed, and the thrown exception carries a fresh report.
 * The file store writes each snapshot through a temporary file that replaces the journal, and it
 * rejects any file it cannot fully validate on load.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// What a machine repair ends with: the diagnosis after it, its final progress, and the client
/// registration it made.
/// </summary>
internal sealed record ServiceRepairResult(ServiceDiagnosticReport Report, ServiceRepairProgress Progress, ServiceReferenceMutation? Mutation);

internal static class ServiceRepairEngine
{
    /// <summary>
    /// The elevated machine repair. It runs only for the diagnosis the user approved (the same
    /// diagnostic id, and for a foreign port owner the same owner fingerprint), journals each
    /// phase, stops a stale or approved port owner, repairs the installation, and requires the
    /// repaired machine to be ready for the app. A failure is journaled and reported with a fresh
    /// diagnosis.
    /// </summary>
    internal static async Task<ServiceRepairResult> ExecuteAsync(
        ProvisioningRequest request,
        IServiceRepairPlatform platform,
        IServiceRepairJournalStore journalStore,
        TimeProvider? clock = null)
    {
        clock ??= TimeProvider.System;
        // Load throws journal_invalid for an unreadable or malformed file, and this runs outside
        // the try, so a bad journal stops the run before any probe or change.
        var prior = journalStore.Load();
        var probe = await platform.CaptureAsync();
        // The diagnosis is rebuilt here rather than taken from the caller, and only its id is
        // matched against the approved one.
        var diagnostic = ServiceRepairEvaluator.Diagnose(probe, prior, clock.GetUtcNow());
        // A missing or different id throws approval_stale carrying the new diagnosis, with the
        // default retryable flag.
        if (request.DiagnosticId is null || !FixedEquals(diagnostic.DiagnosticId, request.DiagnosticId))
            throw new ServiceRepairOperationException("approval_stale", diagnostic);
        // A protected owner is never stopped, and this refusal alone is marked not retryable.
        if (diagnostic.PortOwner.Kind == "protected")
            throw new ServiceRepairOperationException("protected_owner", diagnostic, false);
        // A foreign owner also needs an approved fingerprint equal to this diagnosis's owner
        // fingerprint, so approval given for another process does not carry over.
        if (diagnostic.PortOwner.Kind == "foreign" &&
            (request.ApprovedOwnerFingerprint is null || !FixedEquals(diagnostic.PortOwner.Fingerprint ?? "", request.ApprovedOwnerFingerprint)))
            throw new ServiceRepairOperationException(ProvisioningErrorCodes.ApprovalRequired, diagnostic);

        var operationId = Guid.NewGuid().ToString("D");
        var startedAtMs = clock.GetUtcNow().ToUnixTimeMilliseconds();
        // The first snapshot uses startedAtMs for both timestamps, is marked interrupted and has
        // no completed actions.
        var journal = new ServiceRepairJournalSnapshot(operationId, "diagnosing", startedAtMs, startedAtMs, true, []);
        var completed = new List<string>();
        // This save sits before the try, so if it fails nothing has changed and no failure journal
        // or report is attempted.
        journalStore.Save(journal);
        try
        {
            // Only these three owner kinds are stopped; any other kind goes straight to repairing.
            if (diagnostic.PortOwner.Kind is "foreign" or "verified_stale_welbetec" or "stale_welbetec_registration")
            {
                // Each phase is saved before its work, so an interruption leaves the phase in
                // progress and the actions already finished.
                journal = Update(journal, "stopping_owner", completed, clock);
                journalStore.Save(journal);
                await platform.StopOwnerAsync(diagnostic.PortOwner);
                completed.Add(diagnostic.PortOwner.Kind == "foreign" ? "stop_approved_foreign" : "stop_verified_stale");
            }
            journal = Update(journal, "repairing_service", completed, clock);
            journalStore.Save(journal);
            // The four repair actions are recorded only after this call returns, so a failure
            // inside it records none of them.
            var mutation = await platform.ApplyMachineRepairAsync();
            completed.AddRange(["repair_service", "restore_hosts", "restore_url_reservations", "restart_service"]);
            journal = Update(journal, "verifying", completed, clock);
            journalStore.Save(journal);
            // A completed repair leaves no journal behind, so the repaired machine is judged as
            // the next diagnosis will see it.
            var verified = ServiceRepairEvaluator.Diagnose(await platform.CaptureAsync(), null, clock.GetUtcNow());
            // A repair that runs but leaves the machine not ready becomes a retryable
            // repair_failed and goes through the same catch as any other failure.
            if (!ServiceRepairEvaluator.IsReadyForAppActivation(verified)) throw new ProvisioningException("repair_failed", true);
            journal = Update(journal, "complete", completed, clock);
            journalStore.Save(journal);
            // If Clear throws, the catch still runs and rewrites the journal as failed.
            journalStore.Clear();
            // completed[^1] is restart_service, the last action appended above.
            return new ServiceRepairResult(verified, Progress(operationId, "complete", 100, completed[^1], false), mutation);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A journal write error is swallowed here, so the original exception's code still
            // reaches the caller.
            var failed = TrySaveFailure(journalStore, journal, completed, clock);
            var report = await CaptureFailureReportAsync(platform, probe, failed, clock);
            // A ProvisioningException keeps its code and retryable flag; any other exception
            // becomes a retryable repair_failed.
            throw exception is ProvisioningException provisioning
                ? new ServiceRepairOperationException(provisioning.Code, report, provisioning.Retryable)
                : new ServiceRepairOperationException("repair_failed", report);
        }
    }

    internal static ServiceRepairProgress Progress(string operationId, string phase, int percent, string action, bool retryable, string? errorCode = null) =>
        new(1, operationId, phase, percent, action, retryable, errorCode);

    /// <summary>
    /// Interrupted stays true for every phase except complete. Actions are deduplicated ordinally
    /// and capped at 16, the limit Load enforces. For example, repeating stop_verified_stale stores
    /// it once.
    /// </summary>
    private static ServiceRepairJournalSnapshot Update(ServiceRepairJournalSnapshot journal, string phase, IReadOnlyCollection<string> completed, TimeProvider clock) =>
        journal with { Phase = phase, UpdatedAtMs = clock.GetUtcNow().ToUnixTimeMilliseconds(), Interrupted = phase != "complete", CompletedActions = completed.Distinct(StringComparer.Ordinal).Take(16).ToArray() };

    /// <summary>
    /// Only ProvisioningException is swallowed, which FileServiceRepairJournalStore.Save raises for
    /// every error other than out-of-memory. The failed snapshot is returned even if it was not
    /// saved, so the report still reflects the failure.
    /// </summary>
    private static ServiceRepairJournalSnapshot TrySaveFailure(IServiceRepairJournalStore journalStore, ServiceRepairJournalSnapshot journal, IReadOnlyCollection<string> completed, TimeProvider clock)
    {
        var failed = Update(journal, "failed", completed, clock);
        try { journalStore.Save(failed); }
        catch (ProvisioningException) { }
        return failed;
    }

    private static async Task<ServiceDiagnosticReport> CaptureFailureReportAsync(IServiceRepairPlatform platform, ServiceRepairProbeSnapshot fallback, ServiceRepairJournalSnapshot failedJournal, TimeProvider clock)
    {
        // A fresh capture is preferred; if it fails, the probe taken before approval is diagnosed
        // instead, with the same failed journal.
        try { return ServiceRepairEvaluator.Diagnose(await platform.CaptureAsync(), failedJournal, clock.GetUtcNow()); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return ServiceRepairEvaluator.Diagnose(fallback, failedJournal, clock.GetUtcNow());
        }
    }

    /// <summary>
    /// Compares the ASCII bytes with FixedTimeEquals, whose running time does not depend on where
    /// the first difference lies.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}

/// <summary>
/// Carries the diagnosis report with the error code so callers get the machine state alongside the
/// failure.
/// </summary>
internal sealed class ServiceRepairOperationException(string code, ServiceDiagnosticReport report, bool retryable = true) : ProvisioningException(code, retryable)
{
    internal ServiceDiagnosticReport Report { get; } = report;
}

/// <summary>
/// The machine that diagnose and repair act on: capture its state, stop an approved port owner,
/// and apply the machine repair.
/// </summary>
internal interface IServiceRepairPlatform
{
    Task<ServiceRepairProbeSnapshot> CaptureAsync();
    Task StopOwnerAsync(ServicePortOwnerEvidence owner);
    Task<ServiceReferenceMutation> ApplyMachineRepairAsync();
}

internal interface IServiceRepairJournalStore
{
    /// <summary>
    /// Returns null when no journal exists.
    /// </summary>
    ServiceRepairJournalSnapshot? Load();
    void Save(ServiceRepairJournalSnapshot snapshot);
    void Clear();
}

/// <summary>
/// The optional secureFile callback receives each temporary file before it replaces the journal.
/// </summary>
internal sealed class FileServiceRepairJournalStore(string path, Action<string>? secureFile = null) : IServiceRepairJournalStore
{
    /// <summary>
    /// Unknown JSON properties make deserialization throw, which Load reports as journal_invalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Phase names Load accepts; any other phase rejects the whole file.
    /// </summary>
    private static readonly HashSet<string> ServiceRepairJournalPhases = new(StringComparer.Ordinal)
    {
        "idle", "diagnosing", "awaiting_approval", "requesting_elevation", "stopping_owner", "repairing_hosts", "repairing_reservations", "repairing_service", "verifying", "recovering", "complete", "cancelled", "failed"
    };
    /// <summary>
    /// Action names Load accepts in CompletedActions.
    /// </summary>
    private static readonly HashSet<string> ServiceRepairJournalActions = new(StringComparer.Ordinal)
    {
        "none", "stop_verified_stale", "stop_approved_foreign", "restore_hosts", "restore_url_reservations", "repair_service", "restart_service", "resume_interrupted", "rollback_interrupted", "reconcile_retained_storage"
    };
    private readonly string _path = path;
    private readonly Action<string>? _secureFile = secureFile;

    /// <summary>
    /// Under CommonApplicationData, a machine-wide folder shared by all users.
    /// </summary>
    internal static FileServiceRepairJournalStore Production(Action<string>? secureFile = null) =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelbeTec", "Service", "repair-journal-v1.json"), secureFile);

    public ServiceRepairJournalSnapshot? Load()
    {
        // No file means no interrupted repair, so null rather than an error.
        if (!File.Exists(_path)) return null;
        try
        {
            var info = new FileInfo(_path);
            // Accepts 1 to 16384 bytes only, and no reparse point such as a symbolic link.
            if (info.Length is <= 0 or > 16 * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new ProvisioningException("journal_invalid", false);
            var journal = JsonSerializer.Deserialize<ServiceRepairJournalSnapshot>(File.ReadAllBytes(_path), JsonOptions) ?? throw new ProvisioningException("journal_invalid", false);
            // Requires a D-format operation id, ordered non-negative timestamps, at most 16
            // actions, and only known phase and action names.
            if (!Guid.TryParseExact(journal.OperationId, "D", out _) || journal.StartedAtMs < 0 || journal.UpdatedAtMs < journal.StartedAtMs ||
                journal.CompletedActions.Length > 16 || !ServiceRepairJournalPhases.Contains(journal.Phase) || journal.CompletedActions.Any(action => !ServiceRepairJournalActions.Contains(action)))
                throw new ProvisioningException("journal_invalid", false);
            // Interrupted is derived from the phase, not trusted from the file.
            return journal with { Interrupted = journal.Phase != "complete" };
        }
        catch (ProvisioningException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { throw new ProvisioningException("journal_invalid", false); }
    }

    public void Save(ServiceRepairJournalSnapshot snapshot)
    {
        // Stays non-null while a temporary file may exist, which tells finally to delete it.
        string? temporaryPath = null;
        try
        {
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            // A reparse-point directory is refused so the journal is not written through a link.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new ProvisioningException("journal_invalid", false);
            // A random 32-hex suffix beside the journal keeps the temporary name unique and in the
            // same directory as the final move.
            temporaryPath = _path + $".{Guid.NewGuid():N}.tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions);
            // CreateNew fails if the name already exists. WriteThrough and Flush(true) push the
            // bytes to disk before the move.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            _secureFile?.Invoke(temporaryPath);
            File.Move(temporaryPath, _path, overwrite: true);
            // After the move the temporary file is gone, so finally must not delete anything.
            temporaryPath = null;
        }
        catch (ProvisioningException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            throw new ProvisioningException("journal_invalid", false);
        }
        finally
        {
            if (temporaryPath is not null)
                try { File.Delete(temporaryPath); }
                catch { }
        }
    }

    public void Clear()
    {
        // Missing file is a no-op; any deletion error becomes journal_invalid.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception error) when (error is not OutOfMemoryException) { throw new ProvisioningException("journal_invalid", false); }
    }
}
