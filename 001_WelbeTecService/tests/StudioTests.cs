/*
 * Checks studio presence logic against stub parts. These are a scheduler that records launches and
 * reports fixed readiness, a session lookup that knows one user, and discovery that returns fixed
 * processes or assembles them from a raw scan. The tests cover the exact launch-task arguments and
 * how configuring auto-launch stores and reports state. They also cover how an opened overlay
 * document leads Supervise to one launch in the user's session, and how an incomplete scan blocks
 * launching. The rest cover who may read the studio snapshot and which endpoints belong to a
 * discovered studio.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using WelbeTec.Service.Control;
using WelbeTec.Service.Studio;
using ServiceCaller = WelbeTec.Service.Provisioner.CallerIdentity;
using StudioServiceContext = WelbeTec.Service.Provisioner.StudioSnapshotContext;

namespace WelbeTec.Service.Tests;

/// <summary>
/// Launch always succeeds and records the preference and session; ready fixes what IsReady reports
/// for every preference.
/// </summary>
internal sealed class RecordingTaskScheduler(bool ready = true) : IStudioTaskScheduler
{
    internal readonly List<(StudioLaunchPreference Preference, int SessionId)> Launches = [];

    public bool IsReady(StudioLaunchPreference preference) => ready;

    public bool Launch(StudioLaunchPreference preference, int sessionId)
    {
        Launches.Add((preference, sessionId));
        return true;
    }
}

internal sealed class FixedSessions(string userSid, int sessionId) : IInteractiveSessionDiscovery
{
    /// <summary>
    /// Only the configured SID has an active session; every other SID gets null.
    /// </summary>
    public int? FindActiveSession(string sid) => sid == userSid ? sessionId : null;
}

internal sealed class FixedDiscovery(params WindowsStudioProcess[] processes) : IStudioDiscovery
{
    /// <summary>
    /// Always a complete, available snapshot stamped now with no reason code, listing the given
    /// processes.
    /// </summary>
    public WindowsStudioSnapshot Snapshot(string authenticatedUserSid) => new("available", true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, processes);
}

public sealed class StudioTests : IDisposable
{
    // The path is this OS's, as the store and the handler read file names with the OS's rules.
    private static readonly string ExecutablePath = Path.Combine(Path.GetTempPath(), "WelbeTec", "WelbeTec.exe");
    /// <summary>
    /// Each test gets its own directory and state file, which Dispose deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("welbetec-studio-").FullName;
    private readonly StudioLaunchStateStore _store;

    public StudioTests() => _store = new StudioLaunchStateStore(Path.Combine(_directory, "studio-state-v1.json"));

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// The user's active session is 3, so a launch can be told apart from the caller's session 1.
    /// </summary>
    private StudioPresenceService Presence(RecordingTaskScheduler scheduler, params WindowsStudioProcess[] running) =>
        new(_store, scheduler, new FixedSessions(SignedRequests.UserSid, 3), new FixedDiscovery(running), TimeProvider.System, NullLogger<StudioPresenceService>.Instance);

    /// <summary>
    /// Only the installation id varies; the rest matches SignedRequests, so the caller agrees with
    /// Peer.
    /// </summary>
    private static ServiceCaller Caller(string installationId) =>
        new(installationId, "windows_direct", "x64", "app", SignedRequests.UserSid, 1, 4242, SignedRequests.ExecutableSha256, SignedRequests.SignerThumbprint, "1.0.0");

    private static readonly ServicePeerEvidence Peer = SignedRequests.AppPeer with { ExecutablePath = ExecutablePath };

    [Fact]
    public void OnlyTheLaunchTasksExactArgumentsAreTheStoreActivation()
    {
        // Only the single exact argument counts, matched case-sensitively. An empty list, an extra
        // argument, another casing or another switch does not.
        Assert.True(StudioStoreActivation.IsFixedInvocation(["--studio-activate-store"]));
        Assert.False(StudioStoreActivation.IsFixedInvocation([]));
        Assert.False(StudioStoreActivation.IsFixedInvocation(["--studio-activate-store", "x"]));
        Assert.False(StudioStoreActivation.IsFixedInvocation(["--STUDIO-ACTIVATE-STORE"]));
        Assert.False(StudioStoreActivation.IsFixedInvocation(["--studio-presence-broker"]));
    }

    [Fact]
    public void ConfigureEnablesThePreference_DisablesTheUsersOthers_AndReportsTheTaskStatus()
    {
        var presence = Presence(new RecordingTaskScheduler());
        string first = Guid.NewGuid().ToString("D"), second = Guid.NewGuid().ToString("D");

        Assert.Equal(new WindowsStudioAutoLaunchStatus(true, true, false, "ready"), presence.Configure(Caller(Guid.NewGuid().ToString("D")), Peer, first, true, null));
        // Enabling for a second credential of the same user must disable the first credential's
        // stored preference.
        Assert.Equal(new WindowsStudioAutoLaunchStatus(true, true, false, "ready"), presence.Configure(Caller(Guid.NewGuid().ToString("D")), Peer, second, true, null));

        var stored = _store.Snapshot();
        Assert.False(stored.Single(item => item.CredentialId == first).Enabled);
        var enabled = stored.Single(item => item.CredentialId == second);
        Assert.True(enabled.Enabled);
        // The stored admitted binding must equal one recomputed from the entry, and the path comes
        // from the peer's evidence.
        Assert.Equal(StudioLaunchStateStore.Binding(enabled), enabled.AdmittedBinding);
        Assert.Equal(ExecutablePath, enabled.ExecutablePath);

        var unavailable = Presence(new RecordingTaskScheduler(ready: false));
        // With the task not ready the preference stays enabled but reports task_unavailable;
        // disabling clears every flag.
        Assert.Equal(new WindowsStudioAutoLaunchStatus(true, false, false, "task_unavailable"), unavailable.Configure(Caller(Guid.NewGuid().ToString("D")), Peer, second, true, null));
        Assert.Equal(new WindowsStudioAutoLaunchStatus(false, false, false, "disabled"), unavailable.Configure(Caller(Guid.NewGuid().ToString("D")), Peer, second, false, null));
    }

    [Fact]
    public void OverlayDemandLaunchesTheStudioOnceInTheUsersSession()
    {
        var scheduler = new RecordingTaskScheduler();
        var presence = Presence(scheduler);
        presence.Configure(Caller(SignedRequests.InstallationId), Peer, SignedRequests.CredentialId, true, null);

        // No overlay document is open yet, so supervising launches nothing.
        presence.Supervise();
        Assert.Empty(scheduler.Launches);

        // Opening a document records demand and returns a 64-character lowercase hex token.
        string token = presence.OpenDocument()!;
        Assert.Matches("^[0-9a-f]{64}$", token);
        presence.Supervise();
        // The launch lands in session 3, the user's interactive session, not the caller's session
        // 1.
        Assert.Equal(3, Assert.Single(scheduler.Launches).SessionId);

        // Refreshing the issued token keeps demand alive, yet the next Supervise must not launch
        // again; a token never issued is refused.
        Assert.True(presence.Refresh(token));
        presence.Supervise();
        Assert.Single(scheduler.Launches);
        Assert.False(presence.Refresh(new string('0', 64)));
    }

    private sealed class ScannedDiscovery(StudioScan scan) : IStudioDiscovery
    {
        /// <summary>
        /// Session 3 counts as the user's, matching the session Presence gives FixedSessions.
        /// </summary>
        public WindowsStudioSnapshot Snapshot(string authenticatedUserSid) => WindowsStudioScan.Assemble(scan, session => session == 3);
    }

    [Fact]
    public void AStudioWhoseVersionCannotBeReadMakesTheScanIncomplete_AndDemandThenLaunchesNothing()
    {
        // One WelbeTec.exe in the user's session with a null version field, and no endpoints.
        var scan = new StudioScan(1000, [new(20, 10, "200", 3, "WelbeTec.exe", null)], []);
        var snapshot = new ScannedDiscovery(scan).Snapshot(SignedRequests.UserSid);
        Assert.Equal((false, "discovery_incomplete"), (snapshot.Complete, snapshot.ReasonCode));

        var scheduler = new RecordingTaskScheduler();
        var presence = new StudioPresenceService(_store, scheduler, new FixedSessions(SignedRequests.UserSid, 3), new ScannedDiscovery(scan), TimeProvider.System, NullLogger<StudioPresenceService>.Instance);
        presence.Configure(Caller(SignedRequests.InstallationId), Peer, SignedRequests.CredentialId, true, null);
        // Demand is open, yet Supervise must launch nothing while the scan is incomplete.
        Assert.NotNull(presence.OpenDocument());
        presence.Supervise();
        Assert.Empty(scheduler.Launches);
    }

    [Fact]
    public void TheStudioServiceSnapshotIsAnsweredOnlyToTheProvisioner()
    {
        var handler = SignedRequests.Handler();
        var diagnostic = new StudioServiceSnapshotDiagnostic(new FixedDiscovery(new WindowsStudioProcess(5000, "133000000000000000", 1, "1.0.0", [new WindowsStudioEndpoint("127.0.0.1", 47000)])), new FixedContext(), TimeProvider.System);
        StudioServiceSnapshot Capture() => diagnostic.Capture(SignedRequests.UserSid, CancellationToken.None);
        // Same evidence as the app peer, apart from an executable path ending in the provisioner's
        // file name.
        var provisioner = SignedRequests.AppPeer with { ExecutablePath = Path.Combine(Path.GetTempPath(), "WelbeTec", "WelbeTec.Service.Provisioner.exe") };

        // This Handle overload takes an already parsed request and a callback that captures the
        // snapshot.
        var answered = SignedRequests.Answer(handler.Handle(ServiceRequestParser.Parse(SignedRequests.Sign("studio_service_snapshot", [], role: "provisioner")), provisioner, null, Capture));
        Assert.True(answered.GetProperty("ok").GetBoolean(), answered.ToString());
        var snapshot = answered.GetProperty("result").GetProperty("studioService");
        Assert.Equal("available", snapshot.GetProperty("status").GetString());
        Assert.Equal(47000, snapshot.GetProperty("processes")[0].GetProperty("endpoints")[0].GetProperty("port").GetInt32());

        // Each pair mismatches role and binary: the app role from the provisioner's binary, then
        // the provisioner role from the app's binary. Both must be refused.
        foreach (var (role, peer) in new[] { ("app", provisioner), ("provisioner", SignedRequests.AppPeer with { ExecutablePath = ExecutablePath }) })
        {
            var refused = SignedRequests.Answer(handler.Handle(ServiceRequestParser.Parse(SignedRequests.Sign("studio_service_snapshot", [], role: role)), peer, null, Capture));
            Assert.Equal("authorization_failed", refused.GetProperty("error").GetProperty("code").GetString());
        }
    }

    private sealed class FixedContext : IStudioServiceContextInspector
    {
        public StudioServiceContext Capture() => new(900, "132000000000000000", 0, true, true, true);
    }
}

public sealed class StudioDiscoveryTests
{
    /// <summary>
    /// Only session 1 belongs to the user in this scan.
    /// </summary>
    private static bool UserSession(int session) => session == 1;

    [Fact]
    public void EndpointsOfTheStudioAndItsDescendantsAreItsOwn_OtherUsersAndReusedIdsAreNot()
    {
        // Processes are pid, parent pid, creation id, session, image name and version; endpoints
        // are address, port and owning pid.
        var scan = new StudioScan(1000,
        [
            new(10, 4, "100", 1, "explorer.exe", null),
            new(20, 10, "200", 1, "WelbeTec.exe", "1.2.3"),
            new(30, 20, "300", 1, "overlay-server.exe", null),
            new(40, 99, "400", 1, "unrelated.exe", null),
            new(50, 10, "500", 2, "WelbeTec.exe", "1.2.3"),
            new(60, 20, "150", 1, "reused-parent-id.exe", null),
        ],
        [
            new("127.0.0.1", 47000, 20),
            new("::1", 47001, 30),
            new("127.0.0.1", 47002, 40),
            new("127.0.0.1", 47003, 50),
            new("127.0.0.1", 47004, 60),
        ]);

        // Only pid 20 is the studio; pid 50 is WelbeTec.exe too, but in session 2. Endpoints of 20
        // and its child 30 are kept. The endpoint of 40 (parent 99) is outside the tree, and 50's
        // belongs to the excluded process. Pid 60 names parent 20 but has creation id 150, earlier
        // than the studio's 200, so its parent was an older holder of that id.
        var snapshot = WindowsStudioScan.Assemble(scan, UserSession);
        Assert.True(snapshot.Complete);
        var studio = Assert.Single(snapshot.Processes);
        Assert.Equal((20, "200", 1, "1.2.3"), (studio.Pid, studio.CreationId, studio.SessionId, studio.Version));
        Assert.Equal([new WindowsStudioEndpoint("127.0.0.1", 47000), new WindowsStudioEndpoint("::1", 47001)], studio.Endpoints);
    }
}
