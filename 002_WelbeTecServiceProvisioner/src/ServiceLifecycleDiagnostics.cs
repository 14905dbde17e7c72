/*
 * Turns exceptions into bounded failure details, checks actions and reports against fixed string
 * allowlists, and records them per operation. A context loads any stored report for its operation.
 * Each Begin then stamps the current action, and each Capture turns an exception into a failure
 * tied to that action; both save at once. The first failure of a main phase is kept once set,
 * while recovery-type phases overwrite the latest recovery failure. The file store holds up to
 * eight validated reports in one size-capped JSON ledger, and the context discards its errors so
 * store failures do not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

internal static class ServiceLifecycleDiagnostics
{
    /// <summary>
    /// Each set below is an exact, case-sensitive allowlist; Validate and IsValid reject any phase,
    /// action, code, classification or source not listed, so reports that are saved or loaded carry
    /// only these strings.
    /// </summary>
    internal const int MaximumBytes = 8 * 1024; private static readonly HashSet<string> Phases = new(StringComparer.Ordinal) { "update","rollback","recovery","install","remove","removal_recovery","outer_rollback" };
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal) { "replacement_admission","replacement_optional_migration","journal_write","journal_clear","drain_lease","backup_service","stop_service","replace_service","start_service","verify_health","commit_service","rollback_available","restore_service","recovery_limit","quiesce_broker","resume_broker","validate_broker_task","delete_service","delete_payload","restore_hosts","restore_credential","restore_registry","configure_service","restore_service_running","write_hosts","write_credential","backup_credential","save_reference","reconcile","prepare_removal","complete_removal","image_checkpoint_load","image_checkpoint_validate","image_checkpoint_write","image_checkpoint_clear","image_discover_tasks","image_validate_tasks","image_bind_start_mode","image_task_read","image_task_fence","image_task_stop","image_task_restore","image_task_resume","image_task_delete","image_capture_owners","image_trust","image_ownership","image_owner_admit","image_process_identity","image_wmi_scan","image_scm_open","image_wmi_activate","image_wmi_connect","image_wmi_query","image_wmi_enumerate","image_wmi_project","image_wmi_release","image_wmi_pid_read","image_wmi_pid_convert","image_wmi_parent_read","image_wmi_parent_convert","image_wmi_command_read","image_wmi_command_convert","image_wmi_creation_read","image_wmi_creation_convert","image_scm_config","image_scm_status","image_service_stop","image_service_fence","image_service_restore","image_wait_exit","image_force_exit" };
    /// <summary>
    /// Failure codes accepted from ProvisioningException.Code; BoundCode drops any other code to
    /// null.
    /// </summary>
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal) { "lease_drain_timeout","replacement_failed","health_check_failed","rollback_failed","recovery_exhausted","service_install_failed","service_remove_failed","service_start_failed","hosts_update_failed","credential_install_failed","lifecycle_journal_invalid","lifecycle_journal_write_failed","final_removal_checkpoint_invalid","final_removal_checkpoint_write_failed","final_removal_completion_receipt_invalid","final_removal_completion_receipt_write_failed","reference_registry_invalid","reference_registry_write_failed","reference_registry_stale","reference_unverified","payload_signature_invalid","payload_hash_mismatch","payload_size_mismatch","service_incompatible","incompatible_clients" };
    /// <summary>
    /// Every value that Native, Com, FromScmExit and Classify can produce is listed here, plus
    /// bound_limit, which none of these methods produce.
    /// </summary>
    private static readonly HashSet<string> Classifications = new(StringComparer.Ordinal) { "sharing_violation","lock_violation","access_denied","file_not_found","path_not_found","native_error","scm_error","timeout","cancelled","permission_denied","io_error","provisioning_error","unknown","com_error","runtime_binding_error","invalid_cast","arithmetic_overflow","bound_limit","not_implemented","no_interface","dispatch_member_missing","dispatch_type_mismatch","dispatch_unknown_name","dispatch_bad_variant_type","dispatch_exception","wmi_failure","wmi_not_found","wmi_access_denied","wmi_type_mismatch","wmi_namespace","wmi_class","wmi_query" };
    private static readonly HashSet<string> Sources = new(StringComparer.Ordinal) { "win32", "hresult_win32", "scm_exit", "managed", "provisioning", "unknown", "com" };
    /// <summary>
    /// A null observer does nothing, and any exception the observer throws is swallowed so
    /// observation cannot break the caller.
    /// </summary>
    internal static void Observe(Action<string> observer, string action) { try { observer?.Invoke(action); } catch { } }
    /// <summary>
    /// Gives Capture a code only when it is on the Codes allowlist, so Validate never sees an
    /// unknown code from there.
    /// </summary>
    internal static string? BoundCode(Exception exception) => exception is ProvisioningException known && Codes.Contains(known.Code) ? known.Code : null;
    /// <summary>
    /// Only a positive exit code is kept, as scm_error with the code; zero or negative becomes
    /// unknown with no code.
    /// </summary>
    internal static ServiceLifecycleFailureDetail FromScmExit(int exitCode) => exitCode > 0
        ? new("scm_error", "scm_exit", ScmExitCode: exitCode) : new("unknown", "unknown");
    internal static ServiceLifecycleFailureDetail FromWin32Error(int errorCode) => Native(errorCode, "win32");
    /// <summary>
    /// Walks the exception and its inner exceptions, eight levels at most. A valid authored detail,
    /// a Win32Exception or a Win32-wrapping HRESULT ends the walk at once; other recognised types
    /// only set a fallback that deeper levels may replace.
    /// </summary>
    internal static ServiceLifecycleFailureDetail Classify(Exception exception)
    {
        Exception? current = exception; ServiceLifecycleFailureDetail? fallback = null;
        for (int depth = 0; current is not null && depth < 8; current = current.InnerException, depth += 1)
        {
            // An authored detail that fails IsValid is ignored, and the exception goes on to the
            // checks below.
            if (current is ProvisioningException { FailureDetail: { } authored } && IsValid(authored)) return authored;
            if (current is System.ComponentModel.Win32Exception win32) return Native(win32.NativeErrorCode, "win32");
            // An HRESULT whose high word is 0x8007 wraps a Win32 error in its low word, and a zero
            // low word is not treated as Win32. For example, a ProvisioningException without
            // detail wrapping an IOException with HResult 0x80070020 first sets a
            // provisioning_error fallback, then returns sharing_violation from hresult_win32 with
            // code 32.
            if (current is IOException or UnauthorizedAccessException or COMException && unchecked((uint)current.HResult) is var hr &&
                (hr & 0xFFFF0000u) == 0x80070000u && (hr & 0xFFFFu) != 0) return Native(unchecked((int)hr) & 0xFFFF, "hresult_win32");
            if (current is COMException comException)
            {
                ServiceLifecycleFailureDetail detail = Com(comException.HResult);
                // A COM detail replaces only a missing, provisioning or io_error fallback, so the
                // first more specific fallback stays, and the walk goes on so a deeper Win32 error
                // still wins.
                if (fallback is null || fallback.Source == "provisioning" || fallback.Classification == "io_error") fallback = detail;
                continue;
            }
            var classified = current is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ? new ServiceLifecycleFailureDetail("runtime_binding_error", "managed") : current is InvalidCastException ? new ServiceLifecycleFailureDetail("invalid_cast", "managed") : current is OverflowException ? new ServiceLifecycleFailureDetail("arithmetic_overflow", "managed") : null;
            if (classified is not null)
            {
                // Binding, cast and overflow details follow the same replacement rule as COM
                // details.
                if (fallback is null || fallback.Source == "provisioning" || fallback.Classification == "io_error") fallback = classified;
                continue;
            }
            // Cancellation and timeout overwrite whatever fallback exists, while an IOException
            // only upgrades a provisioning fallback to io_error. The remaining types set a
            // fallback just when none exists.
            if (current is OperationCanceledException) fallback = new("cancelled", "managed");
            else if (current is TimeoutException) fallback = new("timeout", "managed");
            else if (current is IOException && fallback?.Source == "provisioning") fallback = new("io_error", "managed");
            else if (fallback is null) fallback = current switch
            {
                UnauthorizedAccessException => new("permission_denied", "managed"), IOException => new("io_error", "managed"),
                ProvisioningException => new("provisioning_error", "provisioning"), _ => null,
            };
        }
        // With nothing recognised in the levels walked, the result is unknown from an unknown
        // source.
        return fallback ?? new("unknown", "unknown");
    }
    /// <summary>
    /// Codes of zero or below become unknown with no code; 2, 3, 5, 32 and 33 get names, and any
    /// other positive code is native_error, each keeping the code and the given source.
    /// </summary>
    private static ServiceLifecycleFailureDetail Native(int code, string source) => code <= 0 ? new("unknown", "unknown") : new(code switch
    {
        2 => "file_not_found", 3 => "path_not_found", 5 => "access_denied", 32 => "sharing_violation", 33 => "lock_violation", _ => "native_error",
    }, source, code);
    /// <summary>
    /// The HRESULT is compared as unsigned; an unlisted value becomes com_error, and the HRESULT
    /// itself is not stored in the detail.
    /// </summary>
    private static ServiceLifecycleFailureDetail Com(int hresult) => new(unchecked((uint)hresult) switch
    {
        0x80004001 => "not_implemented", // E_NOTIMPL
        0x80004002 => "no_interface",    // E_NOINTERFACE
        0x80020003 => "dispatch_member_missing", // DISP_E_MEMBERNOTFOUND
        0x80020005 => "dispatch_type_mismatch",  // DISP_E_TYPEMISMATCH
        0x80020006 => "dispatch_unknown_name",   // DISP_E_UNKNOWNNAME
        0x80020008 => "dispatch_bad_variant_type", // DISP_E_BADVARTYPE
        0x80020009 => "dispatch_exception",  // DISP_E_EXCEPTION
        0x80041001 => "wmi_failure",     // WBEM_E_FAILED
        0x80041002 => "wmi_not_found",   // WBEM_E_NOT_FOUND
        0x80041003 => "wmi_access_denied", // WBEM_E_ACCESS_DENIED
        0x80041005 => "wmi_type_mismatch", // WBEM_E_TYPE_MISMATCH
        0x8004100E => "wmi_namespace",   // WBEM_E_INVALID_NAMESPACE
        0x80041010 => "wmi_class",       // WBEM_E_INVALID_CLASS
        0x80041017 => "wmi_query",       // WBEM_E_INVALID_QUERY
        _ => "com_error",
    }, "com");
    /// <summary>
    /// Checks that each field is allowed and that the fields agree. Win32 sources must carry a
    /// native code and equal what Native builds for it, so access_denied/win32/5 passes but
    /// native_error/win32/5 does not. scm_exit needs an exit code and scm_error, and every other
    /// source carries no codes and only its own classifications.
    /// </summary>
    private static bool IsValid(ServiceLifecycleFailureDetail detail)
    {
        bool fieldsValid = Classifications.Contains(detail.Classification) && Sources.Contains(detail.Source) &&
                           detail.NativeErrorCode is not < 1 && detail.ScmExitCode is not < 1;
        bool coherent = fieldsValid && (detail.Source is "win32" or "hresult_win32"
            ? detail.NativeErrorCode is { } nativeCode && detail.ScmExitCode is null &&
              Native(nativeCode, detail.Source) == detail
            : detail.Source == "scm_exit"
                ? detail.ScmExitCode is not null && detail.NativeErrorCode is null && detail.Classification == "scm_error"
                : detail.NativeErrorCode is null && detail.ScmExitCode is null &&
                  (detail.Source switch
                  {
                      "managed" => detail.Classification is "timeout"or "cancelled"or "permission_denied"or "io_error"or "runtime_binding_error"or "invalid_cast"or "arithmetic_overflow"or "bound_limit",
                      "com" => detail.Classification is "com_error"or "wmi_class"or "wmi_query"or "not_implemented"or "no_interface"or "dispatch_member_missing"or "dispatch_type_mismatch"or "dispatch_unknown_name"or "dispatch_bad_variant_type"or "dispatch_exception"or "wmi_failure"or "wmi_not_found"or "wmi_namespace"or "wmi_access_denied"or "wmi_type_mismatch",
                      "provisioning" => detail.Classification == "provisioning_error",
                      _ => detail.Classification == "unknown",
                  }));
        return coherent;
    }
    /// <summary>
    /// Throws ArgumentException for an unlisted phase or action, an attempt outside 0 to 3, or a
    /// negative timestamp.
    /// </summary>
    internal static void ValidateAction(ServiceLifecycleDiagnosticAction action)
    {
        if (!Phases.Contains(action.Phase) || !Actions.Contains(action.Action) ||
            action.Attempt is < 0 or > 3 || action.AtMs < 0)
            throw new ArgumentException("Invalid lifecycle diagnostic action.");
    }
    internal static void Validate(ServiceLifecycleDiagnosticReport report)
    {
        // The operation names differ from the phase names: recover is an operation, recovery a
        // phase.
        if (report.SchemaVersion != 1 || report.OperationId == Guid.Empty ||
            report.Operation is not ("update" or "remove" or "install" or "recover"))
            throw new ArgumentException("Invalid lifecycle diagnostic report.");
        if (report.CurrentAction is not null) ValidateAction(report.CurrentAction);
        // Each failure that is present needs an action and a valid detail; its code may be null
        // but otherwise must be on the allowlist.
        foreach (var failure in new[] { report.FirstFailure, report.LatestRecoveryFailure })
        {
            if (failure is null) continue;
            if (failure.Action is null || failure.Detail is null || !IsValid(failure.Detail) ||
                failure.Code is not null && !Codes.Contains(failure.Code)) throw new ArgumentException("Invalid lifecycle diagnostic failure.");
            ValidateAction(failure.Action);
        }
        // A report flagged as having lost its first failure may not also carry one.
        if (report.HistoricalFirstFailureUnavailable && report.FirstFailure is not null) throw new ArgumentException("Historical failure cannot be invented.");
    }
}
/// <summary>
/// Holds the report for one operation together with the current phase and attempt, which SetPhase
/// changes and Begin stamps into each new action.
/// </summary>
internal sealed class ServiceLifecycleDiagnosticContext
{
    private readonly IServiceLifecycleDiagnosticStore? store; private readonly Func<long> nowMs;
    private string phase; private int attempt;
    internal ServiceLifecycleDiagnosticReport Report { get; private set; }
    internal ServiceLifecycleDiagnosticContext(Guid operationId, string operation, string phase, int attempt,
        IServiceLifecycleDiagnosticStore? store, Func<long> nowMs, bool historicalFirstFailureUnavailable = false)
    {
        this.store = store; this.nowMs = nowMs; this.phase = phase; this.attempt = attempt;
        // A stored report is reused only if it validates and matches both the id and the
        // operation. Any load or validation error other than OutOfMemoryException starts a fresh
        // schema-1 report instead.
        ServiceLifecycleDiagnosticReport? loaded; try
        {
            loaded = store?.Load(operationId); if (loaded is not null)
            {
                ServiceLifecycleDiagnostics.Validate(loaded);
                if (loaded.OperationId != operationId || loaded.Operation != operation) loaded = null;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { loaded = null; }
        Report = loaded ?? new(1, operationId, operation, historicalFirstFailureUnavailable, null, null, null);
        // The flag is added to a loaded report only while it has no first failure, because
        // Validate forbids both together.
        if (historicalFirstFailureUnavailable && Report.FirstFailure is null)
            Report = Report with { HistoricalFirstFailureUnavailable = true };
    }
    internal void SetPhase(string nextPhase, int nextAttempt) { phase = nextPhase; attempt = nextAttempt; }
    /// <summary>
    /// The action is checked before Report changes, so an unlisted action or a bad phase from
    /// SetPhase throws and leaves the report as it was.
    /// </summary>
    internal void Begin(string action)
    {
        ServiceLifecycleDiagnosticAction current = new(phase, action, attempt, nowMs());
        ServiceLifecycleDiagnostics.ValidateAction(current); Report = Report with { CurrentAction = current };
        Persist();
    }
    internal void Capture(Exception exception)
    {
        // Before the first Begin there is no action to tie a failure to, so the exception is not
        // recorded.
        if (Report.CurrentAction is null) return;
        ServiceLifecycleDiagnosticFailure failure = new(Report.CurrentAction,
            ServiceLifecycleDiagnostics.BoundCode(exception), ServiceLifecycleDiagnostics.Classify(exception));
        // Failures in update, install or remove fill FirstFailure once, and never when history is
        // marked unavailable. Failures in any other phase replace LatestRecoveryFailure, so two
        // update failures keep the first and two rollback failures keep the second.
        Report = phase is "update" or "install" or "remove" ?
            (Report.FirstFailure is not null || Report.HistoricalFirstFailureUnavailable ? Report : Report with { FirstFailure = failure }) :
            Report with { LatestRecoveryFailure = failure };
        Persist();
    }
    /// <summary>
    /// Store errors other than OutOfMemoryException are dropped; Report still holds the in-memory
    /// state.
    /// </summary>
    private void Persist() { try { store?.Save(Report); } catch (Exception exception) when (exception is not OutOfMemoryException) { } }
}
/// <summary>
/// Load may return null when nothing is stored; Save may throw, which the context absorbs.
/// </summary>
internal interface IServiceLifecycleDiagnosticStore
{
    ServiceLifecycleDiagnosticReport? Load(Guid operationId);
    void Save(ServiceLifecycleDiagnosticReport report);
}
internal sealed partial class FileServiceLifecycleDiagnosticStore : IServiceLifecycleDiagnosticStore
{
    /// <summary>
    /// One JSON ledger file at path holds the reports of all operations; secureFile is passed
    /// through to the atomic write.
    /// </summary>
    internal const string FileName = "lifecycle-diagnostics-v1.json"; private readonly string path; private readonly Action<string> secureFile;
    /// <summary>
    /// Because unmapped members are disallowed, a file with any extra property fails to deserialize
    /// and ReadLedger treats it as unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
    internal const int MaximumReports = 8; internal const int MaximumFileBytes = 64 * 1024;
    internal FileServiceLifecycleDiagnosticStore(string path, Action<string> secureFile) { this.path = path; this.secureFile = secureFile; }
    internal static FileServiceLifecycleDiagnosticStore Production(string root, Action<string> secureFile) =>
        new(Path.Combine(root, FileName), secureFile);
    /// <summary>
    /// A missing or unreadable ledger gives null. Two reports sharing an id would make
    /// SingleOrDefault throw, which the context's constructor catches.
    /// </summary>
    public ServiceLifecycleDiagnosticReport? Load(Guid operationId) => ReadLedger()?.Reports.SingleOrDefault(r => r.OperationId == operationId);
    public void Save(ServiceLifecycleDiagnosticReport report)
    {
        ServiceLifecycleDiagnostics.Validate(report); var ledgerResult = ReadLedger();
        // An existing ledger that cannot be read is not overwritten; Save throws instead and
        // leaves the file on disk as it is.
        if (ledgerResult is null && File.Exists(path)) throw new ArgumentException("Lifecycle diagnostic ledger unavailable.");
        var list = ledgerResult?.Reports.ToList() ?? [];
        int existingIndex = list.FindIndex(r => r.OperationId == report.OperationId);
        if (existingIndex >= 0)
        {
            ServiceLifecycleDiagnosticReport previous = list[existingIndex];
            // Replacing in place keeps the count unchanged. The operation cannot change, and a
            // first failure already recorded must stay equal.
            if (previous.Operation != report.Operation || previous.FirstFailure is not null && previous.FirstFailure != report.FirstFailure)
                throw new ArgumentException("First lifecycle failure is immutable.");
            list[existingIndex] = report;
        }
        else
        {
            // New operations are refused, not evicted, once eight reports are stored.
            if (list.Count >= MaximumReports) throw new ArgumentException("Lifecycle diagnostic count bound exceeded.");
            list.Add(report);
        }
        string json = JsonSerializer.Serialize(new Ledger(1, [.. list]), JsonOptions) + Environment.NewLine;
        // The cap is checked on the serialized UTF-8 text, trailing newline included, before
        // anything is written, so the file stays within the length ReadLedger accepts.
        if (Encoding.UTF8.GetByteCount(json) > MaximumFileBytes)
            throw new ArgumentException("Lifecycle diagnostic size bound exceeded.");
        // Written without a byte-order mark through ProvisioningAtomicFile, which also receives
        // secureFile.
        ProvisioningAtomicFile.WriteAllText(path, json, new UTF8Encoding(false), secureFile);
    }
    /// <summary>
    /// Null when there is no ledger or it cannot be read: a link, more than MaximumFileBytes, an
    /// unknown schema, too many reports or a report that fails validation.
    /// </summary>
    private Ledger? ReadLedger()
    {
        // Any exception from the file checks, JSON parsing or Validate also ends in null, which
        // Save treats as unreadable when the file exists.
        try
        {
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > MaximumFileBytes) return null;
            var ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllBytes(path), JsonOptions);
            if (ledger is null || ledger.SchemaVersion != 1 || ledger.Reports is null || ledger.Reports.Length > MaximumReports) return null;
            foreach (var report in ledger.Reports) ServiceLifecycleDiagnostics.Validate(report);
            return ledger;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }
    /// <summary>
    /// With the camelCase policy, the ledger is stored as an object with schemaVersion and reports
    /// properties.
    /// </summary>
    private sealed record Ledger(int SchemaVersion, ServiceLifecycleDiagnosticReport[] Reports);
}
