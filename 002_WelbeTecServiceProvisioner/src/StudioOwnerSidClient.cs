/*
 * Resolves the security identifier of a process's owner by invoking the WMI GetOwnerSid method on
 * the matching Win32_Process instance, turning the outcome into either a SID string or a
 * StudioAppDiscoveryException with a coded reason. Resolve keeps one in-flight semisynchronous
 * call between invocations, so a call that timed out can be waited on again by the next Resolve
 * for the same process id and creation value. The native transport connects to ROOT\CIMV2 once,
 * records the thread that initialized COM, and refuses use from any other thread. Each proxy gets
 * an explicit security blanket that is re-checked around every wait, and Validate turns the raw
 * HRESULTs, CIM types and method return code into the final answer.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace WelbeTec.Service.Provisioner;

// Owner SID retrieval through explicit WMI GetOwnerSid method invocation.
// WMI is owned and used by the same MTA worker thread.
// Query.Read rejects any inherited thread impersonation immediately before
// WMI and every required proxy check.
internal sealed class StudioOwnerSidClient : IDisposable {
    /// <summary>
    /// Defaults to NativeTransport when the constructor gets null, and is disposed together with
    /// this client.
    /// </summary>
    readonly ITransport transport;
    /// <summary>
    /// The call started for pendingPid and pendingCreation that has not yet completed. It survives
    /// a timed-out Resolve so the next Resolve can keep waiting on it instead of starting another.
    /// </summary>
    IQuery? pending;
    uint pendingPid;
    long pendingCreation;
    /// <summary>
    /// Set by any transport error or by a wait failure other than a timeout. Once set, every later
    /// Resolve throws owner_fatal_unresolved, and nothing in this class clears it.
    /// </summary>
    bool unresolved;

    [DllImport("ole32.dll")]
    static extern int CoInitializeEx(IntPtr reserved, uint model);

    [DllImport("ole32.dll")]
    static extern void CoUninitialize();

    /// <summary>
    /// Thread id comparisons keep COM initialization, the WMI proxies and every read on one thread.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("ole32.dll")]
    static extern int CoSetProxyBlanket(IntPtr proxy, uint authentication,
        uint authorization, IntPtr principal, uint level, uint impersonation,
        IntPtr identity, uint capabilities);

    [DllImport("ole32.dll")]
    static extern int CoQueryProxyBlanket(IntPtr proxy,
        out uint authentication, out uint authorization,
        out IntPtr principal, out uint level, out uint impersonation,
        out IntPtr identity, out uint capabilities);

    /// <summary>
    /// Cleared at the start of each Resolve and set only when the read belonged to the requested
    /// target. It stays null after an argument rejection, a fatal error or a read of a stale call.
    /// </summary>
    internal StudioOwnerMethodEvidence? LastEvidence { get; private set; }

    internal StudioOwnerSidClient(ITransport? transport = null) {
        this.transport = transport ?? new NativeTransport();
    }

    /// <summary>
    /// Example: Resolve(100, 5) starts a call and waits 1500 ms. On timeout it throws owner_timeout
    /// but keeps the call, so a repeat Resolve(100, 5) waits on that same call. If Resolve(200, 7)
    /// comes next, the old call is only polled; once it has finished it is dropped and
    /// owner_target_changed is thrown, and the following Resolve(200, 7) starts a fresh call.
    /// </summary>
    internal string Resolve(uint pid, long creation) {
        LastEvidence = null;
        // Invalid arguments are rejected before the unresolved check, so they never mark the
        // client unresolved.
        if (pid == 0 || creation <= 0) {
            throw new StudioAppDiscoveryException("owner_target_invalid");
        }
        if (unresolved) {
            throw new StudioAppDiscoveryException("owner_fatal_unresolved");
        }
        Result result;
        try {
            // Only a new call captures the target. While a call is pending, pendingPid and
            // pendingCreation describe that call, not the current arguments.
            if (pending is null) {
                pendingPid = pid;
                pendingCreation = creation;
                pending = transport.Begin(pid);
            }
            // A read for the pending target waits up to 1500 ms. A read for a different target
            // polls with a zero timeout, so a stale call cannot delay the new request.
            result = pending.Read(
                pendingPid == pid && pendingCreation == creation ? 1500 : 0);
            if (pendingPid == pid && pendingCreation == creation) {
                LastEvidence = result.Evidence;
            }
        } catch (Exception error) when (error is not OutOfMemoryException) {
            unresolved = true;
            throw new StudioAppDiscoveryException(
                error is StudioAppDiscoveryException discovery
                    ? "owner_fatal_" + discovery.Reason
                    : "owner_fatal_transport");
        }
        // The status the code treats as a timeout: the pending call stays in place for a later
        // Resolve, and Validate reports owner_timeout.
        if (result.WaitHResult == 0x40004) {
            return Validate(result);
        }
        if (result.WaitHResult != 0) {
            unresolved = true;
            throw new StudioAppDiscoveryException(
                Code("owner_fatal_wait", result.WaitHResult));
        }
        // Captured before disposing because the call has completed either way. A completed call
        // for another target is released and its result discarded.
        var current = pendingPid == pid && pendingCreation == creation;
        pending.Dispose();
        pending = null;
        if (!current) {
            throw new StudioAppDiscoveryException("owner_target_changed");
        }
        return Validate(result);
    }

    public void Dispose() {
        pending?.Dispose();
        pending = null;
        transport.Dispose();
    }

    /// <summary>
    /// Checks run in a fixed order (wait, operation status, result retrieval, return value, SID),
    /// so the first failing stage names the exception. ReturnType 19 is the CIM uint32 type and
    /// SidType 8 is the CIM string type.
    /// </summary>
    internal static string Validate(Result result) {
        if (result.WaitHResult != 0) {
            throw new StudioAppDiscoveryException(
                result.WaitHResult == 0x40004
                    ? "owner_timeout"
                    : Code("owner_wait", result.WaitHResult));
        }
        if (result.OperationStatus != 0) {
            throw new StudioAppDiscoveryException(
                Code("owner_operation", result.OperationStatus));
        }
        if (result.ResultHResult != 0) {
            throw new StudioAppDiscoveryException(
                Code("owner_result", result.ResultHResult));
        }
        if (result.ReturnHResult != 0 || result.ReturnType != 19) {
            throw new StudioAppDiscoveryException("owner_return_invalid");
        }
        // A non-negative int is accepted as well as a uint. A negative int, null or any other type
        // maps to uint.MaxValue, which falls into owner_method_failed.
        var returnCode = result.ReturnValue switch {
            uint value => value,
            int value when value >= 0 => (uint)value,
            _ => uint.MaxValue,
        };
        switch (returnCode) {
            case 0:
                if (result.SidHResult == 0 && result.SidType == 8 &&
                    result.Sid is string sid && ValidSid(sid)) {
                    return sid;
                }
                throw new StudioAppDiscoveryException("owner_sid_invalid");
            // Return codes 2 and 3 get their own reasons; every other nonzero code becomes
            // owner_method_failed.
            case 2:
                throw new StudioAppDiscoveryException("owner_method_access_denied");
            case 3:
                throw new StudioAppDiscoveryException(
                    "owner_method_privilege_missing");
            default:
                throw new StudioAppDiscoveryException("owner_method_failed");
        }
    }

    /// <summary>
    /// Writes the status as eight lowercase hex digits of its unsigned value, so Code("owner_wait",
    /// -1) gives owner_wait_ffffffff.
    /// </summary>
    static string Code(string phase, int status) {
        return phase + "_" + ((uint)status).ToString("x8");
    }

    static bool ValidSid(string sid) {
        // The regex requires one to fifteen subauthorities after the authority, so the shortest
        // accepted form has seven characters, such as S-1-5-1.
        if (sid.Length is < 7 or > 184 ||
            !System.Text.RegularExpressions.Regex.IsMatch(sid,
                "^S-1-[0-9]+(?:-[0-9]+){1,15}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)) {
            return false;
        }
        var parts = sid.Split('-');
        // parts[0] is "S" and parts[1] is "1". parts[2] is the identifier authority, limited to 48
        // bits, and each later subauthority must fit a uint and have no leading zero. Example:
        // "S-1-5-18" passes, while "S-1-5-018" and "S-1-5-4294967296" fail.
        return ulong.TryParse(parts[2], out var authority) && authority <=
            0xFFFFFFFFFFFFUL && parts[3..].All(part =>
                uint.TryParse(part, out _) && (part == "0" || part[0] != '0'));
    }

    /// <summary>
    /// Holds one WMI services proxy per transport and remembers the thread that initialized COM;
    /// Begin, Connect and Dispose all compare against it.
    /// </summary>
    sealed class NativeTransport : ITransport {
        IWbemServices? services;
        uint thread;
        bool initialized;

        public IQuery Begin(uint pid) {
            // The check comes before Connect, so it also precedes COM initialization and the
            // connection.
            StudioAppDiscoveryProtocol.RequireNoImpersonation();
            Connect();
            // Needed even after Connect, because Connect returns early without a thread check once
            // services exists.
            if (thread != GetCurrentThreadId()) {
                throw new StudioAppDiscoveryException("owner_context_changed");
            }
            RequireBlanket(services!, typeof(IWbemServices));
            IWbemCallResult? call = null;
            try {
                // Flag 0x10 makes WMI return at once with an IWbemCallResult, so the method runs
                // semisynchronously and its completion is observed later through Query.Read. The
                // pid is used as the Win32_Process key.
                var status = services!.ExecMethod(
                    $"Win32_Process.Handle=\"{pid}\"", "GetOwnerSid", 0x10,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out call);
                if (status != 0 || call is null) {
                    throw new StudioAppDiscoveryException(Code("owner_start", status));
                }
                SetBlanket(call, typeof(IWbemCallResult));
                return new Query(services!, call, thread);
            } catch {
                Release(call);
                throw;
            }
        }

        /// <summary>
        /// CoInitializeEx with 0 selects the multithreaded apartment. A result of 1 (S_FALSE) means
        /// the thread was already initialized and is accepted.
        /// </summary>
        void Connect() {
            if (services is not null) return;
            if (initialized && thread != GetCurrentThreadId()) {
                throw new StudioAppDiscoveryException("owner_context_changed");
            }
            // If an earlier Connect failed after COM initialization, initialized stays true. A
            // retry then skips CoInitializeEx but must come from the same thread.
            if (!initialized) {
                thread = GetCurrentThreadId();
                var status = CoInitializeEx(IntPtr.Zero, 0);
                if (status is not (0 or 1)) {
                    throw new StudioAppDiscoveryException(Code("owner_com", status));
                }
                initialized = true;
            }
            IWbemLocator? locator = null;
            try {
                // The CLSID is the WMI locator class. The locator is released in finally because
                // only the services proxy is kept.
                locator = (IWbemLocator)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid(
                        "4590f811-1d3a-11d0-891f-00aa004b2e24"), true)!)!;
                // Null user, password and authority make the connection use the calling thread's
                // own identity.
                var hr = locator.ConnectServer("ROOT\\CIMV2", null, null, null,
                    0x80, null, IntPtr.Zero, out services);
                if (hr != 0 || services is null) {
                    throw new StudioAppDiscoveryException(Code("owner_connect", hr));
                }
                SetBlanket(services, typeof(IWbemServices));
            } catch {
                // A services proxy whose blanket cannot be set or verified is released and
                // cleared, so the next Connect starts over.
                Release(services);
                services = null;
                throw;
            } finally {
                Release(locator);
            }
        }

        /// <summary>
        /// CoUninitialize runs only on the initializing thread. From another thread, the services
        /// proxy is still released but COM initialization is left in place.
        /// </summary>
        public void Dispose() {
            Release(services);
            services = null;
            if (initialized && thread == GetCurrentThreadId()) {
                CoUninitialize();
                initialized = false;
            }
        }

        /// <summary>
        /// Owns the call proxy but shares the transport's services proxy, so its Dispose releases
        /// only the call.
        /// </summary>
        sealed class Query : IQuery {
            IWbemServices? services;
            IWbemCallResult? call;
            readonly uint thread;

            public Query(IWbemServices services, IWbemCallResult call, uint thread) {
                this.services = services;
                this.call = call;
                this.thread = thread;
            }

            /// <summary>
            /// The impersonation, thread and blanket checks are repeated after GetCallStatus
            /// because the wait can block for up to the timeout. The observed timestamp is taken
            /// after those checks.
            /// </summary>
            public Result Read(int timeoutMilliseconds) {
                StudioAppDiscoveryProtocol.RequireNoImpersonation();
                if (thread != GetCurrentThreadId()) {
                    throw new StudioAppDiscoveryException("owner_context_changed");
                }
                RequireBlanket(services!, typeof(IWbemServices));
                RequireBlanket(call!, typeof(IWbemCallResult));
                var wait = call!.GetCallStatus(timeoutMilliseconds, out var status);
                StudioAppDiscoveryProtocol.RequireNoImpersonation();
                RequireBlanket(services!, typeof(IWbemServices));
                RequireBlanket(call!, typeof(IWbemCallResult));
                var observed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // wait is the result of the wait itself and status is the call's own outcome. If
                // either is nonzero, no result object is fetched and the remaining fields stay
                // zero.
                if (wait != 0 || status != 0) {
                    return new Result(wait, status, 0, 0, 0, null, 0, 0, null) {
                        Evidence = Evidence(wait, status, null, null, null, null,
                            null, null, observed),
                    };
                }
                IWbemClassObject? result = null;
                try {
                    var retrieved = call.GetResultObject(0, out result);
                    // A success code with a null object is recorded as 0x80004005, so
                    // ResultHResult is nonzero and Validate rejects it as owner_result_80004005.
                    if (retrieved != 0 || result is null) {
                        return new Result(wait, status, retrieved == 0
                            ? unchecked((int)0x80004005) : retrieved, 0, 0, null,
                            0, 0, null) {
                            Evidence = Evidence(wait, status, retrieved, null,
                                null, null, null, null, observed),
                        };
                    }
                    // Both properties are read even if the first read fails. Their HRESULTs travel
                    // in the Result, and Validate decides what they mean.
                    var returnHr = result.Get("ReturnValue", 0,
                        out var returnValue, out var returnType, out _);
                    var sidHr = result.Get("Sid", 0, out var sid, out var sidType, out _);
                    // Uses the same return-code conversion as Validate, but yields null instead of
                    // uint.MaxValue, so the evidence shows no code when the value was unusable.
                    uint? method = returnHr == 0 && returnType == 19
                        ? returnValue switch {
                            uint value => value,
                            int value when value >= 0 => (uint)value,
                            _ => null,
                        }
                        : null;
                    return new Result(wait, status, retrieved, returnHr,
                        returnType, returnValue, sidHr, sidType, sid) {
                        Evidence = Evidence(wait, status, retrieved, returnHr,
                            returnHr == 0 ? returnType : null, method, sidHr,
                            sidHr == 0 ? sidType : null, observed),
                    };
                } finally {
                    // The values were already marshaled into managed objects, so the class object
                    // can be released before the Result is used.
                    Release(result);
                }
            }

            public void Dispose() {
                Release(call);
            }

            /// <summary>
            /// The operation status is recorded only when the wait succeeded. Read passes a type
            /// field only when the matching Get succeeded.
            /// </summary>
            internal static StudioOwnerMethodEvidence Evidence(
                int wait,
                int status,
                int? retrieved,
                int? returnHr,
                int? returnType,
                uint? method,
                int? sidHr,
                int? sidType,
                long observed) {
                return new(observed, true, true, true, true,
                    wait, wait == 0 ? status : null, retrieved, returnHr,
                    returnType, method, sidHr, sidType);
            }
        }
    }

    /// <summary>
    /// Raw outcome of one Read. The zero defaults in early returns are never inspected, because
    /// Validate stops at the earlier nonzero wait, status or retrieval code.
    /// </summary>
    internal sealed record Result(int WaitHResult, int OperationStatus,
        int ResultHResult, int ReturnHResult, int ReturnType,
        object? ReturnValue, int SidHResult, int SidType,
        object? Sid) {
        internal StudioOwnerMethodEvidence? Evidence { get; init; }
    }

    internal interface ITransport : IDisposable {
        IQuery Begin(uint pid);
    }

    internal interface IQuery : IDisposable {
        Result Read(int timeoutMilliseconds);
    }

    [ComImport]
    [Guid("dc12a687-737f-11cf-884d-00aa004b2e24")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWbemLocator {
        [PreserveSig] int ConnectServer(
            [MarshalAs(UnmanagedType.BStr)] string resource,
            [MarshalAs(UnmanagedType.BStr)] string? user,
            [MarshalAs(UnmanagedType.BStr)] string? password,
            [MarshalAs(UnmanagedType.BStr)] string? locale,
            int flags,
            [MarshalAs(UnmanagedType.BStr)] string? authority,
            IntPtr context,
            out IWbemServices services
        );
    }

    /// <summary>
    /// Methods are declared in vtable order, with IntPtr placeholders, so that ExecMethod lands in
    /// its correct slot. ExecMethod is the only one called.
    /// </summary>
    [ComImport]
    [Guid("9556dc99-828c-11cf-a37e-00aa003240c7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWbemServices {
        [PreserveSig] int OpenNamespace(IntPtr name, int flags, IntPtr context,
            IntPtr working, IntPtr result);
        [PreserveSig] int CancelAsyncCall(IntPtr sink);
        [PreserveSig] int QueryObjectSink(int flags, out IntPtr sink);
        [PreserveSig] int GetObject(IntPtr path, int flags, IntPtr context,
            IntPtr value, IntPtr result);
        [PreserveSig] int GetObjectAsync(IntPtr path, int flags, IntPtr context,
            IntPtr sink);
        [PreserveSig] int PutClass(IntPtr value, int flags, IntPtr context,
            IntPtr result);
        [PreserveSig] int PutClassAsync(IntPtr value, int flags, IntPtr context,
            IntPtr sink);
        [PreserveSig] int DeleteClass(IntPtr path, int flags, IntPtr context,
            IntPtr result);
        [PreserveSig] int DeleteClassAsync(IntPtr path, int flags, IntPtr context,
            IntPtr sink);
        [PreserveSig] int CreateClassEnum(IntPtr superclass, int flags,
            IntPtr context, out IntPtr result);
        [PreserveSig] int CreateClassEnumAsync(IntPtr superclass, int flags,
            IntPtr context, IntPtr sink);
        [PreserveSig] int PutInstance(IntPtr value, int flags, IntPtr context,
            IntPtr result);
        [PreserveSig] int PutInstanceAsync(IntPtr value, int flags,
            IntPtr context, IntPtr sink);
        [PreserveSig] int DeleteInstance(IntPtr path, int flags, IntPtr context,
            IntPtr result);
        [PreserveSig] int DeleteInstanceAsync(IntPtr path, int flags,
            IntPtr context, IntPtr sink);
        [PreserveSig] int CreateInstanceEnum(IntPtr className, int flags,
            IntPtr context, out IntPtr result);
        [PreserveSig] int CreateInstanceEnumAsync(IntPtr className, int flags,
            IntPtr context, IntPtr sink);
        [PreserveSig] int ExecQuery(IntPtr language, IntPtr query, int flags,
            IntPtr context, out IntPtr result);
        [PreserveSig] int ExecQueryAsync(IntPtr language, IntPtr query,
            int flags, IntPtr context, IntPtr sink);
        [PreserveSig] int ExecNotificationQuery(IntPtr language, IntPtr query,
            int flags, IntPtr context, out IntPtr result);
        [PreserveSig] int ExecNotificationQueryAsync(IntPtr language,
            IntPtr query, int flags, IntPtr context, IntPtr sink);
        [PreserveSig]
        int ExecMethod(
            [MarshalAs(UnmanagedType.BStr)] string path,
            [MarshalAs(UnmanagedType.BStr)] string method,
            int flags,
            IntPtr context,
            IntPtr input,
            IntPtr output,
            out IWbemCallResult result
        );
    }

    /// <summary>
    /// Declares only the slots up to Get, the only method called.
    /// </summary>
    [ComImport]
    [Guid("dc12a681-737f-11cf-884d-00aa004b2e24")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWbemClassObject {
        [PreserveSig] int GetQualifierSet(out IntPtr result);
        [PreserveSig]
        int Get(
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            int flags,
            [MarshalAs(UnmanagedType.Struct)] out object? value,
            out int type,
            out int flavor
        );
    }

    /// <summary>
    /// Slot order matters: GetCallStatus and GetResultObject are the two members used by
    /// Query.Read.
    /// </summary>
    [ComImport]
    [Guid("44aca675-e8fc-11d0-a07c-00c04fb68820")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWbemCallResult {
        [PreserveSig]
        int GetResultObject(
            int timeout,
            [MarshalAs(UnmanagedType.Interface)] out IWbemClassObject? result
        );

        [PreserveSig] int GetResultString(int timeout, out IntPtr result);
        [PreserveSig] int GetResultServices(int timeout, out IntPtr result);
        [PreserveSig] int GetCallStatus(int timeout, out int status);
    }

    /// <summary>
    /// FinalReleaseComObject drops every wrapper reference, so the object is unusable through any
    /// other managed reference afterwards. Non-COM objects are ignored.
    /// </summary>
    static void Release(object? value) {
        if (value is not null && Marshal.IsComObject(value)) {
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// GetComInterfaceForObject adds a reference, which the finally releases. The blanket is then
    /// read back through RequireBlanket, so a proxy that kept other settings still fails.
    /// </summary>
    static void SetBlanket(object proxy, Type type) {
        var unknown = Marshal.GetComInterfaceForObject(proxy, type);
        try {
            const uint RPC_C_AUTHN_WINNT = 10;
            const uint RPC_C_AUTHZ_NONE = 0;
            const uint RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
            const uint RPC_C_IMP_LEVEL_IMPERSONATE = 3;
            const uint EOAC_NONE = 0;
            var hr = CoSetProxyBlanket(unknown, RPC_C_AUTHN_WINNT,
                RPC_C_AUTHZ_NONE, IntPtr.Zero, RPC_C_AUTHN_LEVEL_PKT_PRIVACY,
                RPC_C_IMP_LEVEL_IMPERSONATE, IntPtr.Zero, EOAC_NONE);
            if (hr is not 0) {
                throw new StudioAppDiscoveryException(Code("owner_security", hr));
            }
        } finally {
            Marshal.Release(unknown);
        }
        RequireBlanket(proxy, type);
    }

    /// <summary>
    /// Requires exactly NTLM authentication, no authorization service, packet privacy, impersonate
    /// level and no capabilities. A failed query or any other value throws
    /// owner_proxy_context_invalid.
    /// </summary>
    static void RequireBlanket(object proxy, Type type) {
        const uint RPC_C_AUTHN_WINNT = 10;
        const uint RPC_C_AUTHZ_NONE = 0;
        const uint RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
        const uint RPC_C_IMP_LEVEL_IMPERSONATE = 3;
        const uint EOAC_NONE = 0;
        var unknown = Marshal.GetComInterfaceForObject(proxy, type);
        var principal = IntPtr.Zero;
        try {
            var hr = CoQueryProxyBlanket(unknown, out var authentication,
                out var authorization, out principal,
                out var authenticationLevel, out var impersonationLevel,
                out _, out var capabilities);
            if (hr != 0 ||
                authentication != RPC_C_AUTHN_WINNT ||
                authorization != RPC_C_AUTHZ_NONE ||
                authenticationLevel != RPC_C_AUTHN_LEVEL_PKT_PRIVACY ||
                impersonationLevel != RPC_C_IMP_LEVEL_IMPERSONATE ||
                capabilities != EOAC_NONE) {
                throw new StudioAppDiscoveryException(
                    "owner_proxy_context_invalid");
            }
        } finally {
            // CoQueryProxyBlanket allocates the principal name for the caller, so it is freed here
            // whether or not the check passed.
            if (principal != IntPtr.Zero)
                Marshal.FreeCoTaskMem(principal);
            Marshal.Release(unknown);
        }
    }
}
