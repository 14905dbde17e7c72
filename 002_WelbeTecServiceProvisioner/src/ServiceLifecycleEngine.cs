/*
 * Drives a service update through lease drain, backup, stop, replace, start, health check and
 * commit, saving a journal record before risky steps so an interrupted run can be resumed.
 * UpdateAsync advances the journal phase, and on failure RollbackAsync restores the previous
 * version. A journal left behind is picked up by RecoverAsync, which rolls forward from
 * health_verified or committed and otherwise restores the backup. RecoverAsync counts its runs in
 * the journal and stops at three. The file store runs ValidateJournal on save and on load, so the
 * journals it writes and reads share one set of allowed phases, error codes and version formats.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;
/// <summary>
/// Persisted state of one lifecycle operation: Phase is the last step recorded, RecoveryAttempts
/// counts recovery runs from 0 to MaximumRecoveryAttempts, and ErrorCode must come from ErrorCodes.
/// </summary>
internal sealed record ServiceLifecycleJournal(int SchemaVersion, Guid OperationId, string Operation,
    string Phase, string? SourceVersion, string? TargetVersion, long ExpectedRegistryGeneration,
    int RecoveryAttempts, long UpdatedAtMs, string? ErrorCode);
/// <summary>
/// Result handed back to the caller; ServiceVersion is the version expected to be running, or null
/// when recovery found no journal.
/// </summary>
internal sealed record ServiceLifecycleOutcome(string Operation, string Outcome, string Phase,
    string? ServiceVersion, int RecoveryAttempts, string? ErrorCode);
internal interface IServiceLifecyclePlatform {
    Task DrainLeaseAsync(TimeSpan timeout, CancellationToken cancellationToken);
    Task StopServiceAsync(CancellationToken cancellationToken);
    Task BackupServiceAsync(CancellationToken cancellationToken);
    Task ReplaceServiceAsync(CancellationToken cancellationToken);
    Task StartServiceAsync(CancellationToken cancellationToken);
    Task VerifyHealthAsync(string expectedVersion, CancellationToken cancellationToken);
    Task RestoreServiceAsync(CancellationToken cancellationToken);
    Task CommitServiceAsync(CancellationToken cancellationToken);
    bool RollbackAvailable { get; }
    /// <summary>
    /// Default no-op, so a platform overrides it only when forward recovery needs work before the
    /// health check.
    /// </summary>
    Task PrepareForwardRecoveryAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
internal interface IServiceLifecycleJournalStore {
    ServiceLifecycleJournal? Load();
    void Save(ServiceLifecycleJournal journal);
    void Clear();
}
/// <summary>
/// Keeps the journal as camelCase JSON in a single file, handing secureFile to the atomic writer on
/// each save.
/// </summary>
internal sealed class FileServiceLifecycleJournalStore(string path, Action<string> secureFile)
    : IServiceLifecycleJournalStore {
    internal static FileServiceLifecycleJournalStore Production(string root, Action<string> secureFile)
        => new(Path.Combine(root, "lifecycle-v1.json"), secureFile);
    /// <summary>
    /// No file means no interrupted operation; a link, an oversized file or a journal that its
    /// own Save would refuse fails the load.
    /// </summary>
    public ServiceLifecycleJournal? Load() {
        // IO, permission, JSON and argument errors all become lifecycle_journal_invalid with false
        // as the second argument, so callers see one code for an unreadable journal.
        try {
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // A reparse point such as a symbolic link, or a file over 64 KiB, is refused before
            // any bytes are read, so such a file is never parsed.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 65536) throw new ProvisioningException("lifecycle_journal_invalid", false);
            // A JSON document that is just null deserializes to null and is rejected as well.
            var journal = JsonSerializer.Deserialize<ServiceLifecycleJournal>(File.ReadAllBytes(path), JsonOptions) ?? throw new ProvisioningException("lifecycle_journal_invalid", false);
            ServiceLifecycleEngine.ValidateJournal(journal);
            return journal;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
                or ArgumentException) { throw new ProvisioningException("lifecycle_journal_invalid", false); }
    }
    public void Save(ServiceLifecycleJournal journal) {
        // Validating before writing means anything Save writes also passes the check Load applies.
        ServiceLifecycleEngine.ValidateJournal(journal); // nosemgrep: semgrep.csharp.security.windows.acl-secret-write
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text ends with a newline and is UTF-8 without a byte order mark; write failures
            // become lifecycle_journal_write_failed with true as the second argument, unlike the
            // load error.
            ProvisioningAtomicFile.WriteAllText(path, JsonSerializer.Serialize(journal, JsonOptions) + Environment.NewLine,
                new System.Text.UTF8Encoding(false), secureFile);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
                or ArgumentException) { throw new ProvisioningException("lifecycle_journal_write_failed", true); }
    }
    /// <summary>
    /// When no file exists nothing happens, so a second Clear is harmless; delete failures map to
    /// the same code as Save.
    /// </summary>
    public void Clear() { try { if (File.Exists(path)) File.Delete(path); } catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException) { throw new ProvisioningException("lifecycle_journal_write_failed", true); } } // nosemgrep: semgrep.csharp.security.windows.acl-secret-write
    /// <summary>
    /// Disallowing unmapped members makes a journal with extra or misspelled properties fail to
    /// load instead of loading with defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
}
internal static class ServiceLifecycleEngine {
    /// <summary>
    /// Upper bound handed to DrainLeaseAsync; a lease_drain_timeout code raised by the drain is
    /// kept by BoundFailure as the journal error code.
    /// </summary>
    internal static readonly TimeSpan LeaseDrainTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Caps RecoveryAttempts both in RecoverAsync and in ValidateJournal, whose accepted range is 0
    /// to 3 inclusive.
    /// </summary>
    internal const int MaximumRecoveryAttempts = 3;
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal) { "update", "remove" };
    private static readonly HashSet<string> Phases = new(StringComparer.Ordinal) {
        "prepared", "draining", "stopped", "replaced",
        "health_verified", "committed", "rolling_back",
        "rolled_back", "removing", "recovered", "failed"
    };
    /// <summary>
    /// Only these codes may be stored; BoundFailure and RecoverAsync map other failures onto them
    /// before saving.
    /// </summary>
    private static readonly HashSet<string> ErrorCodes = new(StringComparer.Ordinal) {
        "lease_drain_timeout",
        "replacement_failed",
        "health_check_failed",
        "rollback_failed",
        "recovery_exhausted"
    };
    /// <summary>
    ///     Loads and validates the recovery journal. A remove request gets no
    ///     journal back; any other command receives the stored journal.
    /// </summary>
    internal static ServiceLifecycleJournal? LoadRecoveryJournalForCommand(
        string command,
        IServiceLifecycleJournalStore store) {
        // An invalid journal throws here even for remove, so a corrupt journal blocks remove while
        // a valid one does not.
        var journal = store.Load();
        if (journal is not null) ValidateJournal(journal);
        return command == "remove" ? null : journal;
    }
    internal static async Task<ServiceLifecycleOutcome> UpdateAsync(string sourceVersion, string targetVersion,
        long expectedRegistryGeneration, IServiceLifecyclePlatform platform, IServiceLifecycleJournalStore journalStore,
        Func<long> nowMs, CancellationToken cancellationToken = default,
        IServiceLifecycleDiagnosticStore? diagnosticStore = null) {
        // Only strict upgrades pass: equal versions give 0 and an unparseable version gives -2.
        // Target 1.2.3 against source 1.2.3 is rejected, and so is target 1.2, which lacks a build
        // part.
        if (CompareVersions(targetVersion, sourceVersion) <= 0)
            throw new ProvisioningException("downgrade_rejected");
        // A leftover journal is recovered first. Its outcome is discarded, and if recovery throws,
        // the update never starts.
        if (journalStore.Load() is not null)
            await RecoverAsync(platform, journalStore, nowMs, cancellationToken, diagnosticStore).ConfigureAwait(false);
        var journal = NewJournal("update", "prepared", sourceVersion, targetVersion,
            expectedRegistryGeneration, nowMs());
        // The prepared journal is saved before the try, so a failure to write it propagates with
        // no rollback; no platform call has run yet.
        var diagnostics = new ServiceLifecycleDiagnosticContext(journal.OperationId, journal.Operation,
            "update", 0, diagnosticStore, nowMs);
        // nosemgrep: semgrep.csharp.security.windows.acl-secret-write
        SaveJournal(journalStore, journal, diagnostics);
        try {
            // Each phase is saved before the platform calls that follow it, so a crash leaves the
            // last recorded phase for RecoverAsync. Any phase before health_verified is recovered
            // by restoring rather than rolling forward.
            journal = Advance(journal, "draining", nowMs());
            SaveJournal(journalStore, journal, diagnostics);
            diagnostics.Begin("drain_lease");
            await platform.DrainLeaseAsync(LeaseDrainTimeout, cancellationToken).ConfigureAwait(false);
            // The backup runs after the drain and before stop and replace, while the journal still
            // reads draining.
            diagnostics.Begin("backup_service");
            await platform.BackupServiceAsync(cancellationToken).ConfigureAwait(false);
            diagnostics.Begin("stop_service");
            await platform.StopServiceAsync(cancellationToken).ConfigureAwait(false);
            journal = Advance(journal, "stopped", nowMs());
            SaveJournal(journalStore, journal, diagnostics);
            diagnostics.Begin("replace_service");
            await platform.ReplaceServiceAsync(cancellationToken).ConfigureAwait(false);
            journal = Advance(journal, "replaced", nowMs());
            SaveJournal(journalStore, journal, diagnostics);
            diagnostics.Begin("start_service");
            await platform.StartServiceAsync(cancellationToken).ConfigureAwait(false);
            diagnostics.Begin("verify_health");
            // Health is checked against targetVersion, and only after it passes is health_verified
            // saved, the phase from which recovery rolls forward instead of back.
            await platform.VerifyHealthAsync(targetVersion, cancellationToken).ConfigureAwait(false);
            journal = Advance(journal, "health_verified", nowMs());
            SaveJournal(journalStore, journal, diagnostics);
            diagnostics.Begin("commit_service");
            await platform.CommitServiceAsync(cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException exception) {
            diagnostics.Capture(exception);
            // Rollback runs with CancellationToken.None because the original token is already
            // cancelled and could stop the restore steps at once.
            return await RollbackAsync(journal, "replacement_failed", platform, journalStore, nowMs,
                CancellationToken.None, diagnostics).ConfigureAwait(false);
        } catch (ProvisioningException exception) {
            diagnostics.Capture(exception);
            // BoundFailure keeps lease_drain_timeout and health_check_failed and turns any other
            // code, such as lifecycle_journal_write_failed, into replacement_failed, because
            // ValidateJournal would refuse to save an unlisted code.
            return await RollbackAsync(journal, BoundFailure(exception.Code), platform, journalStore,
                nowMs, cancellationToken, diagnostics).ConfigureAwait(false);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            diagnostics.Capture(exception);
            // Any other exception except OutOfMemoryException is likewise recorded as
            // replacement_failed.
            return await RollbackAsync(journal, "replacement_failed", platform, journalStore,
                nowMs, cancellationToken, diagnostics).ConfigureAwait(false);
        }
        // The committed journal is written before the clear, and neither write rolls back the
        // committed update. If either fails, recovery finds a health_verified or committed phase
        // and rolls forward.
        SaveJournal(journalStore, Advance(journal, "committed", nowMs()), diagnostics);
        ClearJournal(journalStore, diagnostics);
        return new ServiceLifecycleOutcome("update", "complete", "committed", targetVersion,
            0, null);
    }
    internal static async Task<ServiceLifecycleOutcome> RecoverAsync(IServiceLifecyclePlatform platform,
        IServiceLifecycleJournalStore journalStore, Func<long> nowMs, CancellationToken cancellationToken = default,
        IServiceLifecycleDiagnosticStore? diagnosticStore = null) {
        // With no journal there is nothing to resume, and the outcome reports recovered with no
        // version.
        var journal = journalStore.Load();
        if (journal is null)
            return new ServiceLifecycleOutcome("recover", "complete", "recovered", null, 0, null);
        // The attempt number given to diagnostics is capped, so a journal already at 3 reports
        // attempt 3 rather than 4.
        var diagnostics = new ServiceLifecycleDiagnosticContext(journal.OperationId, journal.Operation,
            "recovery", Math.Min(journal.RecoveryAttempts + 1, MaximumRecoveryAttempts), diagnosticStore, nowMs, true);
        // A journal at three attempts is marked failed with recovery_exhausted and no platform
        // call is made; the count stays at 3, so a later run with this journal lands here again.
        if (journal.RecoveryAttempts >= MaximumRecoveryAttempts) {
            diagnostics.Begin("recovery_limit");
            diagnostics.Capture(new ProvisioningException("recovery_exhausted"));
            var exhausted = journal with {Phase = "failed", ErrorCode = "recovery_exhausted",
                UpdatedAtMs = nowMs()};
            SaveJournal(journalStore, exhausted, diagnostics);
            throw new ProvisioningException("recovery_exhausted");
        }
        // The incremented count is saved before any platform call, so a crash during recovery
        // still uses up an attempt; a journal at 2 is saved at 3, and a failure then yields
        // recovery_exhausted.
        var recovering = journal with { RecoveryAttempts = journal.RecoveryAttempts + 1, UpdatedAtMs = nowMs() };
        SaveJournal(journalStore, recovering, diagnostics);
        var committed = false;
        try {
            // Only health_verified and committed roll forward. Every other phase, including
            // prepared, draining, rolling_back and failed, takes the restore path below.
            if (recovering.Phase is "health_verified" or "committed") {
                diagnostics.Begin("start_service");
                // The platform first prepares, which by default does nothing, and then the target
                // version is verified and committed again; the diagnostics label this preparation
                // start_service.
                await platform.PrepareForwardRecoveryAsync(cancellationToken).ConfigureAwait(false);
                diagnostics.Begin("verify_health");
                await platform.VerifyHealthAsync(recovering.TargetVersion!, cancellationToken).ConfigureAwait(false);
                diagnostics.Begin("commit_service");
                await platform.CommitServiceAsync(cancellationToken).ConfigureAwait(false);
                // A committed update whose journal cannot be cleared is not marked failed, so the
                // next recovery rolls forward again rather than back.
                committed = true;
                ClearJournal(journalStore, diagnostics);
                return new ServiceLifecycleOutcome("recover", "complete", "recovered",
                    recovering.TargetVersion, recovering.RecoveryAttempts, null);
            }
            diagnostics.Begin("rollback_available");
            // Without a rollback the restore cannot run, so this throw reaches the catch below and
            // the journal is marked failed.
            if (!platform.RollbackAvailable) {
                throw new ProvisioningException("rollback_failed");
            }
            diagnostics.Begin("stop_service");
            await platform.StopServiceAsync(cancellationToken).ConfigureAwait(false);
            diagnostics.Begin("restore_service");
            await platform.RestoreServiceAsync(cancellationToken).ConfigureAwait(false);
            diagnostics.Begin("start_service");
            await platform.StartServiceAsync(cancellationToken).ConfigureAwait(false);
            diagnostics.Begin("verify_health");
            // The restored service must report SourceVersion; the journal is then cleared
            // directly, with no rolled_back record as RollbackAsync writes.
            await platform.VerifyHealthAsync(recovering.SourceVersion!, cancellationToken).ConfigureAwait(false);
            ClearJournal(journalStore, diagnostics);
            return new ServiceLifecycleOutcome("recover", "rolled_back", "rolled_back",
                recovering.SourceVersion, recovering.RecoveryAttempts, null);
        } catch (Exception exception) when (exception is not OutOfMemoryException && !committed) {
            // The !committed filter lets a clear failure after a successful forward commit escape
            // unchanged, leaving the health_verified or committed journal in place for another
            // roll-forward.
            diagnostics.Capture(exception);
            // Exhaustion is judged on the incremented count: a failure at attempt 3 becomes
            // recovery_exhausted and earlier ones rollback_failed. The second exception argument
            // is false only for exhaustion.
            var code = recovering.RecoveryAttempts >= MaximumRecoveryAttempts
                ? "recovery_exhausted" : "rollback_failed";
            var failed = recovering with { Phase = "failed", ErrorCode = code, UpdatedAtMs = nowMs() };
            SaveJournal(journalStore, failed, diagnostics);
            throw new ProvisioningException(code, code != "recovery_exhausted", innerException: exception);
        }
    }
    /// <summary>
    /// Restores the source version after an update failure. It records rolling_back with the
    /// bounded failure code, then rolled_back or failed, and the returned outcome carries that
    /// failure code.
    /// </summary>
    private static async Task<ServiceLifecycleOutcome> RollbackAsync(ServiceLifecycleJournal journal,
        string failure, IServiceLifecyclePlatform platform, IServiceLifecycleJournalStore journalStore,
        Func<long> nowMs, CancellationToken cancellationToken, ServiceLifecycleDiagnosticContext diagnostics) {
        var rollingBack = journal with {
            Phase = "rolling_back",
            ErrorCode = failure,
            UpdatedAtMs = nowMs()
        };
        // The journal here comes from UpdateAsync, so RecoveryAttempts is the 0 set by NewJournal.
        diagnostics.SetPhase("rollback", journal.RecoveryAttempts);
        // This save sits outside the try, so if it fails the write error propagates and no restore
        // is attempted.
        SaveJournal(journalStore, rollingBack, diagnostics);
        try {
            diagnostics.Begin("rollback_available");
            // When RollbackAvailable is false the platform steps are skipped, and the journal
            // still moves to rolled_back and is cleared.
            if (platform.RollbackAvailable) {
                diagnostics.Begin("stop_service");
                await platform.StopServiceAsync(cancellationToken).ConfigureAwait(false);
                diagnostics.Begin("restore_service");
                await platform.RestoreServiceAsync(cancellationToken).ConfigureAwait(false);
                diagnostics.Begin("start_service");
                await platform.StartServiceAsync(cancellationToken).ConfigureAwait(false);
                diagnostics.Begin("verify_health");
                await platform.VerifyHealthAsync(journal.SourceVersion!, cancellationToken).ConfigureAwait(false);
            }
            SaveJournal(journalStore, rollingBack with {
                Phase = "rolled_back",
                UpdatedAtMs = nowMs()
            }, diagnostics);
            ClearJournal(journalStore, diagnostics);
            return new ServiceLifecycleOutcome("update", "rolled_back", "rolled_back",
                journal.SourceVersion, 0, failure);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            diagnostics.Capture(exception);
            // A failed restore leaves a failed journal with rollback_failed and zero attempts, so
            // the next RecoverAsync retries the restore.
            SaveJournal(journalStore, rollingBack with {
                Phase = "failed",
                ErrorCode = "rollback_failed",
                UpdatedAtMs = nowMs()
            }, diagnostics);
            throw new ProvisioningException("rollback_failed", false, innerException: exception);
        }
    }
    /// <summary>
    /// Marks journal_write as the current diagnostic step, records any store failure and rethrows
    /// it with its original stack.
    /// </summary>
    private static void SaveJournal(
        IServiceLifecycleJournalStore journalStore,
        ServiceLifecycleJournal journal,
        ServiceLifecycleDiagnosticContext diagnostics) {
        diagnostics.Begin("journal_write");
        try {
            journalStore.Save(journal);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            diagnostics.Capture(exception);
            throw;
        }
    }
    /// <summary>
    /// Same pattern as SaveJournal, for the journal_clear step.
    /// </summary>
    private static void ClearJournal(
        IServiceLifecycleJournalStore journalStore,
        ServiceLifecycleDiagnosticContext diagnostics) {
        diagnostics.Begin("journal_clear");
        try {
            journalStore.Clear();
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            diagnostics.Capture(exception);
            throw;
        }
    }
    /// <summary>
    /// A version compared with itself gives a negative result only when it fails to parse (-2), so
    /// the last two checks require each present version to parse: 1.2.3-rc passes, while 1.2 fails
    /// for lacking a build number.
    /// </summary>
    internal static void ValidateJournal(ServiceLifecycleJournal journal) {
        if (journal.SchemaVersion != 1 || journal.OperationId == Guid.Empty || !Operations.Contains(journal.Operation)
            || !Phases.Contains(journal.Phase) || journal.ExpectedRegistryGeneration < 0
            || journal.RecoveryAttempts is < 0 or > MaximumRecoveryAttempts || journal.UpdatedAtMs < 0
            || journal.ErrorCode is not null && !ErrorCodes.Contains(journal.ErrorCode)
            || journal.SourceVersion is not null && CompareVersions(journal.SourceVersion, journal.SourceVersion) < 0
            || journal.TargetVersion is not null
                && CompareVersions(journal.TargetVersion, journal.TargetVersion) < 0)
            throw new ProvisioningException("lifecycle_journal_invalid");
    }
    /// <summary>
    /// Fresh journals use schema 1, a new operation id, zero recovery attempts and no error code.
    /// </summary>
    private static ServiceLifecycleJournal NewJournal(string operation, string phase, string? source, string? target,
        long generation, long nowMs)
        => new(1, Guid.NewGuid(), operation, phase, source, target, generation, 0, nowMs, null);
    private static ServiceLifecycleJournal Advance(ServiceLifecycleJournal journal, string phase, long nowMs)
        => journal with { Phase = phase, UpdatedAtMs = nowMs };
    private static string BoundFailure(string code) => code is "lease_drain_timeout" or "health_check_failed"
        ? code : "replacement_failed";
    /// <summary>
    /// Numeric parts are compared first. On a tie, a version containing '-' sorts below one
    /// without, and otherwise the full strings are compared ordinally: 2.0.0-rc against 2.0.0 gives
    /// -1, and 2.0.0-a against 2.0.0-b is negative.
    /// </summary>
    internal static int CompareVersions(string left, string right) {
        var leftVersion = ParseVersion(left);
        var rightVersion = ParseVersion(right);
        // -2 for either side failing to parse, which callers read as less than.
        if (leftVersion is null || rightVersion is null) return -2;
        var result = leftVersion.CompareTo(rightVersion);
        if (result != 0) return result;
        var leftPre = left.Contains('-', StringComparison.Ordinal);
        var rightPre = right.Contains('-', StringComparison.Ordinal);
        if (leftPre != rightPre) return leftPre ? -1 : 1;
        return string.CompareOrdinal(left, right);
    }
    internal static Version? ParseVersion(string value) {
        var numeric = value.Split('-', 2, StringSplitOptions.None)[0];
        return Version.TryParse(numeric, out var version) && version.Build >= 0 ? version : null;
    }
}
