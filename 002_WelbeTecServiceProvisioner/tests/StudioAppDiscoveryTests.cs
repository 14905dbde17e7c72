/*
 * Checks how the app's processes and loopback endpoints are found from one fixed scan. In the
 * scan, the caller (4242) is the parent of WelbeTec.exe (20), which is the parent of
 * overlay-server.exe (30), while process 40 hangs under parent 99, which is not in the scan.
 * Evidence is collected per owner and endpoint and then bound to the caller's context and scope.
 * Only endpoints that are unique, anchored under process 20 and owned in the caller's session come
 * out as "observed". Discover must also produce the same shape as WindowsStudioScan.Assemble and
 * publish nothing when an owner belongs to another user.
 */
using System.Text.Json;
using WelbeTec.Service.Studio;

namespace WelbeTec.Service.Provisioner.Tests;

public sealed class StudioAppDiscoveryTests
{
    private const string UserSid = "S-1-5-21-1000-2000-3000-1001";
    /// <summary>
    /// The caller is process 4242 with creation id "100" in session 1, matching the explorer.exe
    /// entry in the scan.
    /// </summary>
    private static readonly StudioAppDiscoveryProtocol.Context Context = new(4242, "100", 1, UserSid);
    private static readonly StudioScopeEvidence Scope = new(1000, true, true, true, true, true, true);

    /// <summary>
    /// Each endpoint is bound to exactly one of processes 20, 30 and 40.
    /// </summary>
    private static readonly StudioScan Scan = new(1000,
    [
        new(4242, 4, "100", 1, "explorer.exe", null),
        new(20, 4242, "200", 1, "WelbeTec.exe", "1.4.2"),
        new(30, 20, "300", 1, "overlay-server.exe", null),
        new(40, 99, "400", 1, "unrelated.exe", null),
    ],
    [
        new("127.0.0.1", 47000, 20),
        new("::1", 47001, 30),
        new("127.0.0.1", 47002, 40),
    ]);

    /// <summary>
    /// Only the process id, creation id and session vary between owners; the rest of the evidence
    /// is fixed.
    /// </summary>
    private static StudioOwnerEvidence Owner(uint pid, string creation, int session) =>
        new(pid, creation, session, "wmi_get_owner_sid", new string('e', 64), 1000, 1000, null, null, true, new(null, null, null, null, null, null, null, null, null, null, null, null, null));

    [Fact]
    public void EvidenceIsObservedOnlyForAnchoredUniqueEndpointsOfOwnersInTheCallersSession()
    {
        // Identities are indexed by process id, as in identities[20].
        var identities = StudioAppDiscovery.Identities(Scan);
        // Uses a fresh collector for each case, so the cases share no evidence.
        StudioNativeEvidence Observe(Action<StudioObservationEvidence.Collector> collect)
        {
            var collector = new StudioObservationEvidence.Collector(UserSid);
            collect(collector);
            return StudioObservationEvidence.Bind(collector.Finish(), Context, Scope);
        }

        var clean = Observe(collector =>
        {
            collector.Add(Owner(20, "200", 1), UserSid);
            collector.Add(Owner(30, "300", 1), UserSid);
            collector.AddEndpoint(new("127.0.0.1", 47000), identities[20], identities[20], identities, 1000);
            collector.AddEndpoint(new("::1", 47001), identities[30], identities[20], identities, 1000);
        });
        Assert.Equal("observed", clean.State);
        Assert.Equal([20u, 30u], clean.Endpoints[1].Lineage.Select(link => link.Pid));

        // Process 40 does not descend from process 20, so its endpoint leaves the evidence
        // incomplete.
        Assert.Equal("incomplete", Observe(collector =>
        {
            collector.Add(Owner(40, "400", 1), UserSid);
            collector.AddEndpoint(new("127.0.0.1", 47002), identities[40], identities[20], identities, 1000);
        }).State);
        // Adding the same endpoint twice breaks uniqueness and leaves the evidence incomplete.
        Assert.Equal("incomplete", Observe(collector =>
        {
            collector.Add(Owner(20, "200", 1), UserSid);
            collector.AddEndpoint(new("127.0.0.1", 47000), identities[20], identities[20], identities, 1000);
            collector.AddEndpoint(new("127.0.0.1", 47000), identities[20], identities[20], identities, 1000);
        }).State);
        // An owner in session 2, when the caller is in session 1, leaves the evidence incomplete.
        Assert.Equal("incomplete", Observe(collector => collector.Add(Owner(20, "200", 2), UserSid)).State);
    }

    [Fact]
    public void TheDiscoveryOutputHasTheServicesSnapshotShape_AndAnotherUsersOwnerIsNotPublished()
    {
        // The owner resolver returns the caller's SID for every process, so every owner passes the
        // SID check.
        var snapshot = StudioAppDiscovery.Discover(Context, Scan, Scope, (pid, creation) => (UserSid, null));
        Assert.Equal("observed", snapshot.Evidence!.State);
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // Compared as camel-case JSON, the discovery output equals the assembled scan limited to
        // the caller's session.
        Assert.Equal(
            JsonSerializer.Serialize(WindowsStudioScan.Assemble(Scan, session => session == Context.SessionId), options),
            JsonSerializer.Serialize(snapshot, options));

        // Every owner resolving to another SID gives an incomplete result with reason
        // owner_sid_mismatch and no processes.
        var foreign = StudioAppDiscovery.Discover(Context, Scan, Scope, (pid, creation) => ("S-1-5-21-1000-2000-3000-1002", null));
        Assert.Equal((false, "owner_sid_mismatch"), (foreign.Complete, foreign.ReasonCode));
        Assert.Empty(foreign.Processes);
    }
}
