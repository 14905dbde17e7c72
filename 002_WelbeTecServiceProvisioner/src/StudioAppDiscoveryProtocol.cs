using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The studio's endpoints as the app's user may see them, with the native evidence that binds
/// each endpoint to its owner: the scan the service uses, each owner's SID from WMI, and each
/// endpoint's process lineage up to its studio.
/// </summary>
internal static class StudioAppDiscovery
{
    internal sealed record Identity(uint Pid, string CreationId, uint Parent);

    private static readonly StudioOwnerMethodEvidence NoMethod = new(null, null, null, null, null, null, null, null, null, null, null, null, null);

    internal static Dictionary<uint, Identity> Identities(StudioScan scan)
    {
        Dictionary<uint, Identity> identities = [];
        foreach (var process in scan.Processes) identities[process.Pid] = new Identity(process.Pid, process.CreationId, process.Parent);
        return identities;
    }

    /// <summary>
    /// The user's studios in the app's session and their endpoints, published only when the
    /// evidence is observed: the scope verified, every owner of this user and session, and every
    /// endpoint's lineage anchored at its studio. Anything less gives an unknown snapshot.
    /// </summary>
    internal static StudioAppSnapshot Discover(
        StudioAppDiscoveryProtocol.Context context,
        StudioScan scan,
        StudioScopeEvidence? scope,
        Func<uint, long, (string Sid, StudioOwnerMethodEvidence? Method)> resolveOwner)
    {
        bool InSession(int session) => session == context.SessionId;
        var identities = Identities(scan);
        var byPid = scan.Processes.ToDictionary(process => process.Pid);
        var studios = WindowsStudioScan.Studios(scan, InSession);
        var attributed = WindowsStudioScan.Attribute(scan, studios);
        var collector = new StudioObservationEvidence.Collector(context.UserSid);
        foreach (var owner in studios.Select(studio => studio.Pid).Concat(attributed.Select(item => item.Endpoint.OwnerPid)).Distinct())
        {
            var process = byPid[owner];
            var (sid, method) = resolveOwner(owner, long.Parse(process.CreationId));
            collector.Add(new StudioOwnerEvidence(owner, process.CreationId, process.SessionId, "wmi_get_owner_sid",
                ProofId(process, sid), scan.CheckedAtMs, scan.CheckedAtMs, null, null, true, method ?? NoMethod), sid);
        }
        foreach (var (studio, endpoint) in attributed)
            collector.AddEndpoint(new StudioAppEndpoint(endpoint.Host, endpoint.Port), identities[endpoint.OwnerPid], identities[studio.Pid], identities, scan.CheckedAtMs);
        var evidence = StudioObservationEvidence.Bind(collector.Finish(), context, scope);
        if (evidence.State != "observed")
            return StudioAppSnapshot.Unknown(evidence.Reason ?? "native_evidence_unobserved") with { Evidence = evidence };
        if (scope is not { AppMedium: true, HelperMedium: true, PrimaryContexts: true, ParentBirthMatched: true, SameUserSessionLogon: true, NoLocalImpersonation: true })
            return StudioAppSnapshot.Unknown("native_scope_unverified") with { Evidence = StudioObservationEvidence.Incomplete(context, scope, "native_scope_unverified") };
        if (evidence.Owners.Any(owner => owner.SidMatchesScope != true))
            return StudioAppSnapshot.Unknown("owner_sid_mismatch") with { Evidence = StudioObservationEvidence.Incomplete(context, scope, "owner_sid_mismatch") };
        var assembled = WindowsStudioScan.Assemble(scan, InSession);
        return new StudioAppSnapshot(assembled.Status, assembled.Complete, assembled.CheckedAtMs, assembled.ReasonCode,
            [.. assembled.Processes.Select(process => new StudioAppProcess(process.Pid, process.CreationId, process.SessionId, process.Version,
                [.. process.Endpoints.Select(endpoint => new StudioAppEndpoint(endpoint.Host, endpoint.Port))]))])
        {
            Evidence = evidence,
        };
    }

    // Binds the owner proof to the process generation and the SID that WMI reported for it.
    private static string ProofId(StudioScanProcess process, string sid) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(process.Pid + ":" + process.CreationId + ":" + sid))).ToLowerInvariant();
}

/// <summary>
/// studio-app-discovery: the app's process is pinned for the whole run, the scope of the run is
/// verified natively, and the one JSON snapshot is written to standard output.
/// </summary>
internal static class StudioAppDiscoveryProtocol
{
    private const int MediumIntegrityRid = 0x2000;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal sealed record Context(int AppProcessId, string AppCreationId, int SessionId, string UserSid);

    /// <summary>
    /// The app's process, held open so that its id cannot pass to another process during the run.
    /// </summary>
    internal sealed class CallerPin(SafeProcessHandle handle, int processId, string creationId) : IDisposable
    {
        internal SafeProcessHandle Handle { get; } = handle;
        internal int ProcessId { get; } = processId;
        internal string CreationId { get; } = creationId;

        internal bool HasExited => NativeProcesses.HasExited(Handle);

        public void Dispose() => Handle.Dispose();
    }

    internal static CallerPin PinCaller(int appProcessId)
    {
        SafeProcessHandle? handle = null;
        try
        {
            handle = NativeProcesses.Open((uint)appProcessId, NativeProcesses.QueryLimitedInformation | NativeProcesses.Synchronize);
            return new CallerPin(handle, appProcessId, NativeProcesses.CreationId(handle));
        }
        catch (Win32Exception)
        {
            handle?.Dispose();
            throw new StudioAppDiscoveryException("caller_unavailable");
        }
    }

    /// <summary>
    /// The work runs on this thread's own token; an impersonating thread could see another
    /// user's processes as its own.
    /// </summary>
    internal static void RequireNoImpersonation()
    {
        using var impersonation = WindowsIdentity.GetCurrent(ifImpersonating: true);
        if (impersonation is not null) throw new StudioAppDiscoveryException("impersonation_present");
    }

    internal static int Run(ProvisioningRequest request, VerifiedBundle bundle, CallerIdentity caller, CallerPin pin)
    {
        RequireNoImpersonation();
        var context = new Context(caller.ProcessId, pin.CreationId, caller.SessionId, caller.UserSid);
        var scan = WindowsStudioScan.Scan();
        var scope = CaptureScope(context, pin, scan);
        using var owners = new StudioOwnerSidClient();
        var snapshot = StudioAppDiscovery.Discover(context, scan, scope, (pid, creation) => (owners.Resolve(pid, creation), owners.LastEvidence));
        // The app must still be the process that was pinned when the snapshot is handed over.
        if (pin.HasExited) throw new StudioAppDiscoveryException("caller_exited");
        Console.Out.WriteLine(JsonSerializer.Serialize(snapshot, JsonOptions));
        return 0;
    }

    /// <summary>
    /// The run's scope: the app and this helper at medium integrity on primary tokens, this helper
    /// started by the app after the app itself, both of one user, session and logon, and this
    /// thread not impersonating.
    /// </summary>
    private static StudioScopeEvidence CaptureScope(Context context, CallerPin pin, StudioScan scan)
    {
        using var helper = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        using (var appToken = NativeProcesses.OpenToken(pin.Handle))
        using (var app = new WindowsIdentity(appToken.DangerousGetHandle()))
        {
            var self = scan.Processes.FirstOrDefault(process => process.Pid == (uint)Environment.ProcessId);
            return new StudioScopeEvidence(
                scan.CheckedAtMs,
                IntegrityRid(app.AccessToken) == MediumIntegrityRid,
                IntegrityRid(helper.AccessToken) == MediumIntegrityRid,
                app.ImpersonationLevel == TokenImpersonationLevel.None && helper.ImpersonationLevel == TokenImpersonationLevel.None,
                self is not null && self.Parent == (uint)context.AppProcessId && ulong.Parse(context.AppCreationId) < ulong.Parse(self.CreationId),
                app.User is not null && app.User.Equals(helper.User) && self?.SessionId == context.SessionId && LogonId(app.AccessToken) == LogonId(helper.AccessToken),
                WindowsIdentity.GetCurrent(ifImpersonating: true) is null);
        }
    }

    private static int IntegrityRid(SafeAccessTokenHandle token)
    {
        var label = TokenInformation(token, 25);
        try
        {
            var sid = new SecurityIdentifier(Marshal.ReadIntPtr(label)).Value;
            return int.Parse(sid[(sid.LastIndexOf('-') + 1)..]);
        }
        finally
        {
            Marshal.FreeHGlobal(label);
        }
    }

    // TOKEN_STATISTICS.AuthenticationId, the logon session, follows the 8-byte token id.
    private static long LogonId(SafeAccessTokenHandle token)
    {
        var statistics = TokenInformation(token, 10);
        try { return Marshal.ReadInt64(statistics, 8); }
        finally { Marshal.FreeHGlobal(statistics); }
    }

    private static IntPtr TokenInformation(SafeAccessTokenHandle token, int informationClass)
    {
        _ = GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out var length);
        var buffer = Marshal.AllocHGlobal(length);
        if (!GetTokenInformation(token, informationClass, buffer, length, out _))
        {
            var error = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }
        return buffer;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returnLength);
}
