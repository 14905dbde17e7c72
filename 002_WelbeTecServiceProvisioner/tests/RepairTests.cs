/*
 * Checks repair diagnosis and execution along with several Windows evidence parsers.
 * ServiceRepairEvaluator derives a diagnostic id from a probe snapshot. ServiceRepairEngine
 * repairs only when the request carries that id, journals the repair while it runs, and clears the
 * journal afterwards. TestPlatform acts as the machine: it reports a broken snapshot until
 * ApplyMachineRepairAsync runs and records the journal phase seen at that moment. Other tests feed
 * text shaped like netsh and netstat reports to the parsers. The health-reader test starts the
 * real service HTTP listener through the service assembly reached by the extern alias.
 */
extern alias service;

using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceProxy = service::WelbeTec.Service.Proxy;
using ServiceRuntime = service::WelbeTec.Service.Runtime;

namespace WelbeTec.Service.Provisioner.Tests;

public sealed class RepairTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("welbetec-repair-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Process id 2400 is the live owner, and it is the same id the request-queue test uses for its
    /// attributed case.
    /// </summary>
    private static readonly ServiceRawPortOwner LiveService = new(2400, 1_700_000_000_000, @"C:\ProgramData\WelbeTec\Service\service\WelbeTec.Service.exe",
        "WelbeTec.Service.exe", "WelbeTecService", "CN=WelbeTec", new string('a', 40), true, true, false, "none");

    /// <summary>
    /// A baseline that diagnoses as healthy; tests derive broken machines from it with `with`, for
    /// example HostsIpv6 = false.
    /// </summary>
    internal static ServiceRepairProbeSnapshot Healthy => new(
        true, true, true, true, true, true, true, true, true, true,
        true, true, true, true, false, true,
        "none", true, true, "1.4.2", 1, LiveService, []);

    private sealed class TestPlatform(ServiceRepairProbeSnapshot broken, IServiceRepairJournalStore journal) : IServiceRepairPlatform
    {
        internal bool Repaired;
        internal string? PhaseDuringRepair;

        /// <summary>
        /// Once the repair has run, the engine's follow-up capture sees Healthy, which the
        /// ready-for-activation assertion relies on.
        /// </summary>
        public Task<ServiceRepairProbeSnapshot> CaptureAsync() => Task.FromResult(Repaired ? Healthy : broken);

        /// <summary>
        /// Throwing here makes the test fail if the engine ever tries to stop the live service
        /// owner.
        /// </summary>
        public Task StopOwnerAsync(ServicePortOwnerEvidence owner) => throw new InvalidOperationException("A live service owner is never stopped.");

        public Task<ServiceReferenceMutation> ApplyMachineRepairAsync()
        {
            // Reads the journal in the middle of the repair; the test expects "repairing_service",
            // which shows the journal entry is written before the machine is changed.
            PhaseDuringRepair = journal.Load()?.Phase;
            Repaired = true;
            return Task.FromResult(new ServiceReferenceMutation(ServiceClientReferenceRegistry.Empty(0), "refreshed"));
        }
    }

    /// <summary>
    /// Builds an elevated repair request that carries the given diagnostic id and a fresh result
    /// pipe name.
    /// </summary>
    private static ProvisioningRequest Repair(string diagnosticId) =>
        ProvisioningRequest.Parse(ProvisioningRequestTests.Arguments("repair", "windows_direct", "--diagnostic-id", diagnosticId, "--elevated", "--result-pipe", Guid.NewGuid().ToString("N")));

    [Fact]
    public void TheDiagnosticIdIsStableForOneMachineStateAndChangesWithIt()
    {
        var now = DateTimeOffset.UtcNow;
        var first = ServiceRepairEvaluator.Diagnose(Healthy, null, now);
        Assert.Equal("healthy", first.Overall);
        Assert.True(ServiceRepairEvaluator.IsReadyForAppActivation(first));
        // The id depends on the snapshot and not on the time: the same state five minutes later
        // gives the same id.
        Assert.Equal(first.DiagnosticId, ServiceRepairEvaluator.Diagnose(Healthy, null, now.AddMinutes(5)).DiagnosticId);
        var broken = ServiceRepairEvaluator.Diagnose(Healthy with { HostsIpv6 = false }, null, now);
        Assert.Equal("repair_available", broken.Overall);
        // Changing one probe (HostsIpv6) turns the result into repair_available and changes the
        // id.
        Assert.NotEqual(first.DiagnosticId, broken.DiagnosticId);
    }

    [Fact]
    public async Task TheApprovedDiagnosisIsRepairedAndJournaled_AndAStaleOneIsRefused()
    {
        var journal = new FileServiceRepairJournalStore(Path.Combine(_directory, "repair-journal-v1.json"));
        var broken = Healthy with { HostsIpv4 = false, UrlReservationValid = false };
        var platform = new TestPlatform(broken, journal);
        // The approved id is computed from the same broken snapshot that the platform will report,
        // so it is current.
        var approved = ServiceRepairEvaluator.Diagnose(broken, null, DateTimeOffset.UtcNow).DiagnosticId;

        // An id of 64 'f' characters does not match the current state, so the engine stops with
        // approval_stale and never calls the repair.
        var stale = await Assert.ThrowsAsync<ServiceRepairOperationException>(() => ServiceRepairEngine.ExecuteAsync(Repair(new string('f', 64)), platform, journal));
        Assert.Equal("approval_stale", stale.Code);
        Assert.False(platform.Repaired);

        var result = await ServiceRepairEngine.ExecuteAsync(Repair(approved), platform, journal);
        Assert.Equal("repairing_service", platform.PhaseDuringRepair);
        Assert.True(ServiceRepairEvaluator.IsReadyForAppActivation(result.Report));
        Assert.Equal(("complete", 100), (result.Progress.Phase, result.Progress.ProgressPercent));
        Assert.Equal("refreshed", result.Mutation!.Outcome);
        // A finished repair reports complete at 100 percent, passes on the platform's mutation,
        // and leaves no journal behind.
        Assert.Null(journal.Load());
    }

    [Fact]
    public void UrlReservationsAreExactOnlyForTheServiceSidAlone()
    {
        // The per-service SID algorithm gives TrustedInstaller's well-known SID.
        Assert.Equal("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", WindowsUrlAclReservation.ComputeServiceSid("TrustedInstaller"));
        var ServiceSidSddl = WindowsUrlAclReservation.ExactSddl;
        // Builds one reservation block for NT SERVICE\WelbeTecService; extra is inserted inside
        // that block, for example as a second user entry.
        string Output(string url, string sddl, string extra = "") =>
            $"\r\nURL Reservations: \r\n----------------- \r\n\r\n    Reserved URL            : {url} \r\n        User: NT SERVICE\\WelbeTecService\r\n            Listen: Yes\r\n            Delegate: No\r\n            SDDL: {sddl} \r\n{extra}\r\n";

        var exact = Output("http://127.0.0.1:80/", ServiceSidSddl);
        Assert.True(WindowsUrlAclReservation.ContainsExactReservation(exact, "http://127.0.0.1:80/"));
        Assert.True(WindowsUrlAclReservation.HasExactServiceSidAcl(exact, "http://127.0.0.1:80/"));
        // The URL must match exactly: the IPv6 loopback URL is not found in a block reserving
        // 127.0.0.1.
        Assert.False(WindowsUrlAclReservation.ContainsExactReservation(exact, "http://[::1]:80/"));
        // The same SDDL on port 8080 does not count for port 80.
        Assert.False(WindowsUrlAclReservation.HasExactServiceSidAcl(Output("http://127.0.0.1:8080/", ServiceSidSddl), "http://127.0.0.1:80/"));
        Assert.False(WindowsUrlAclReservation.HasExactServiceSidAcl(Output("http://127.0.0.1:80/", "D:(A;;GX;;;WD)"), "http://127.0.0.1:80/"));
        // An added Everyone entry in the same block is refused even though the service SID's own
        // SDDL is exact.
        Assert.False(WindowsUrlAclReservation.HasExactServiceSidAcl(Output("http://127.0.0.1:80/", ServiceSidSddl, "        User: Everyone\r\n            SDDL: D:(A;;GX;;;WD)"), "http://127.0.0.1:80/"));
    }

    internal static string ServiceState(int processId, string secondPrefix) => string.Join("\r\n",
        "",
        "Snapshot of HTTP service state (Request Queue View): ",
        "----------------------------------------------------- ",
        "",
        "Request queue:",
        "    Name: Request queue is unnamed.",
        "    Version: 2.0",
        "    State: Active",
        "    Request queue 503 verbosity level: Basic",
        "    Max requests: 1000",
        "    Number of active processes attached: 1",
        "    Processes:",
        $"        ID: {processId}, image: C:\\ProgramData\\WelbeTec\\Service\\service\\WelbeTec.Service.exe",
        "    Registered URL groups:",
        "    URL group ID: FF00000140000001",
        "        State: Active",
        "        Request queue name: Request queue is unnamed.",
        "        Number of registered URLs: 2",
        "        Registered URLs:",
        "            HTTP://127.0.0.1:80/",
        $"            {secondPrefix}",
        "");

    [Fact]
    public void TheRequestQueueIsAttributedOnlyToTheServiceOnItsExactLoopbackPair()
    {
        // The queue is attributed when the attached process id matches and the second URL is the
        // IPv6 loopback on port 80.
        var attributed = WindowsServiceRepairPlatform.EvaluateHttpSysRequestQueueAttribution(ServiceState(2400, "HTTP://[::1]:80/"), 2400);
        Assert.Equal(HttpSysRequestQueueAttributionStatus.Attributed, attributed.Status);
        // A wildcard second prefix is not attributed, and process 2401 against an expected 2400
        // gives ProcessMismatch.
        Assert.NotEqual(HttpSysRequestQueueAttributionStatus.Attributed, WindowsServiceRepairPlatform.EvaluateHttpSysRequestQueueAttribution(ServiceState(2400, "HTTP://+:80/"), 2400).Status);
        Assert.Equal(HttpSysRequestQueueAttributionStatus.ProcessMismatch, WindowsServiceRepairPlatform.EvaluateHttpSysRequestQueueAttribution(ServiceState(2401, "HTTP://[::1]:80/"), 2400).Status);
    }

    [Fact]
    public async Task TheHealthReaderKeepsTheServicesPendingForwardingForAFreshLease()
    {
        // Binding port 0 lets the operating system pick a free port; the listener is released when
        // it is disposed.
        static int FreePort()
        {
            using var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            return ((IPEndPoint)socket.LocalEndpoint).Port;
        }
        int port = FreePort();
        var routes = new ServiceRuntime.ServiceRouteRegistry(TimeProvider.System);
        var health = new ServiceRuntime.ServiceHealthState();
        // The reader sends the fixed Host name, which only a wildcard prefix matches off Windows;
        // the requests themselves go to loopback. Two listeners, as the service has.
        var configuration = new ServiceProxy.ServiceListenerConfiguration([$"http://+:{port}/", $"http://127.0.0.1:{FreePort()}/"], ServiceProxy.ServiceListenerConfiguration.Production.ReportedListeners, ServiceProxy.ServiceListenerConfiguration.Production.AcceptedHosts);
        var service = new ServiceProxy.ServiceHttpService(routes, health, new ServiceProxy.ServiceHttpProxy(health), configuration, NullLogger<ServiceProxy.ServiceHttpService>.Instance);
        await service.StartAsync(CancellationToken.None);
        try
        {
            // Polls at most 200 times, 10 ms apart, and stops early once both listeners report
            // ready.
            for (int attempt = 0; attempt < 200 && !health.BothListenersReady; attempt++) await Task.Delay(10);
            // Registers a route for an owner, so the health endpoint reports a lease; the
            // assertions expect it active, with forwarding still pending.
            routes.Register(new ServiceRuntime.OwnerIdentity("0f8fad5b-d9cb-469f-a165-70867728950e", "windows_direct", "S-1-5-21-1000-2000-3000-1001", 1, 4242), "127.0.0.1", 47000);
            using var client = new HttpClient();
            var evidence = await WindowsServiceRepairPlatform.InspectHealthEndpointAsync(client, $"http://127.0.0.1:{port}/__welbetec_service/health/v1");
            Assert.True(evidence.Owned);
            Assert.Equal(("active", "pending"), (evidence.LeaseState, evidence.ForwardingState));
            // Combining two identical pieces of evidence keeps the forwarding state pending.
            Assert.True(WindowsServiceRepairPlatform.IsPendingForwardingState(WindowsServiceRepairPlatform.CombineHealthEvidence(evidence, evidence).ForwardingState));
        }
        finally
        {
            // Stopping in finally releases both listeners even when an assertion fails.
            await service.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void NetstatListenersOfBothLoopbackFamiliesAreRead()
    {
        // The ESTABLISHED TCP row and the UDP row also mention [::1]:80 with process 4, yet the
        // IPv6 owner list holds process 4 only once.
        var evidence = WindowsServiceRepairPlatform.ParseListenerEvidence(string.Join("\r\n",
            "Active Connections", "", "  Proto  Local Address          Foreign Address        State           PID",
            "  TCP    127.0.0.1:80           0.0.0.0:0              LISTENING       4",
            "  TCP    [::1]:80               [::]:0                 LISTENING       4",
            "  TCP    [::1]:80               [::1]:50000            ESTABLISHED     4",
            "  UDP    [::1]:80               *:*                                    4"));
        Assert.Equal([4], evidence.Ipv4OwnerProcessIds);
        Assert.Equal([4], evidence.Ipv6OwnerProcessIds);
        Assert.True(evidence.Ipv4 && evidence.Ipv6 && evidence.InspectionSucceeded);
    }
}
