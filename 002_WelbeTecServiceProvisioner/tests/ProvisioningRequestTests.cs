/*
 * Checks that ProvisioningRequest.Parse accepts each supported command form and turns every
 * malformed form into a ProvisioningException coded helper_failed. It also checks that each
 * accepted request other than the two studio commands survives a round trip through its elevated
 * argument form. A second class walks a client-reference registry through register, refresh, a
 * conflicting register, a stale remove and a remove, checking outcome strings and the generation
 * counter at each step. Arguments builds the base command line that the other test classes in this
 * namespace reuse.
 */
namespace WelbeTec.Service.Provisioner.Tests;

public sealed class ProvisioningRequestTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 hex digest; its upper-case form is among
    /// the rejected forms below.
    /// </summary>
    private static readonly string Sha = new('c', 64);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static readonly string Pipe = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The command goes first, then the fixed required options, then whatever the caller adds in
    /// extra, so an option repeated in extra (such as --channel) appears twice on the line.
    /// </summary>
    internal static string[] Arguments(string command, string channel = "windows_direct", params string[] extra) =>
    [
        command,
        "--installation-id", "0f8fad5b-d9cb-469f-a165-70867728950e",
        "--credential-id", "7c9e6679-7425-40de-944b-e07fc1f90ae7",
        "--channel", channel,
        "--architecture", "x64",
        "--app-version", "1.4.2",
        "--app-process-id", "4242",
        .. extra,
    ];

    /// <summary>
    /// Each form exercises options that the rejected forms show are not valid everywhere:
    /// --native-qualification with update on windows_store, --expected-registry-generation with
    /// remove, a diagnostic id and owner fingerprint with repair, and --elevated paired with
    /// --result-pipe.
    /// </summary>
    public static TheoryData<string[]> AcceptedForms => new()
    {
        Arguments("diagnose"),
        Arguments("install"),
        Arguments("update", "windows_store", "--native-qualification"),
        Arguments("remove", "windows_direct", "--expected-registry-generation", "3"),
        Arguments("repair", "windows_direct", "--diagnostic-id", Sha, "--approved-owner-fingerprint", Sha),
        Arguments("install", "windows_direct", "--elevated", "--result-pipe", Pipe),
        Arguments("studio-service-snapshot"),
        Arguments("studio-app-discovery"),
    };

    [Theory]
    [MemberData(nameof(AcceptedForms))]
    public void EachCommandFormParses_AndItsElevatedFormRoundTrips(string[] arguments)
    {
        var request = ProvisioningRequest.Parse(arguments);
        Assert.Equal(arguments[0], request.Command);
        Assert.Equal(4242, request.AppProcessId);
        // The two studio commands parse but have no elevated form, so asking for one fails with
        // helper_failed.
        if (request.Command is "studio-service-snapshot" or "studio-app-discovery")
        {
            Assert.Equal("helper_failed", Assert.Throws<ProvisioningException>(() => request.ToElevatedArguments(Pipe)).Code);
            return;
        }
        var elevated = ProvisioningRequest.Parse(request.ToElevatedArguments(Pipe));
        // Record equality requires the re-parsed elevated request to differ from the original only
        // in Elevated and ResultPipe.
        Assert.Equal(request with { Elevated = true, ResultPipe = Pipe }, elevated);
    }

    /// <summary>
    /// In order: an unknown option, a repeated --channel, --elevated with no --result-pipe,
    /// --native-qualification outside the accepted update/windows_store form, an elevated studio
    /// discovery, remove with no expected generation, and repair with an upper-case diagnostic id.
    /// </summary>
    public static TheoryData<string[]> RejectedForms => new()
    {
        Arguments("install", "windows_direct", "--unknown", "x"),
        Arguments("install", "windows_direct", "--channel", "windows_direct"),
        Arguments("install", "windows_direct", "--elevated"),
        Arguments("install", "windows_direct", "--native-qualification"),
        Arguments("studio-app-discovery", "windows_direct", "--elevated", "--result-pipe", Pipe),
        Arguments("remove"),
        Arguments("repair", "windows_direct", "--diagnostic-id", Sha.ToUpperInvariant()),
    };

    [Theory]
    [MemberData(nameof(RejectedForms))]
    public void RejectedFormsAllFailAsHelperFailed(string[] arguments) =>
        Assert.Equal("helper_failed", Assert.Throws<ProvisioningException>(() => ProvisioningRequest.Parse(arguments)).Code);
}

public sealed class ServiceClientReferenceRegistryPolicyTests
{
    /// <summary>
    /// RegisteredAtMs and VerifiedAtMs are both set to nowMs, so the refresh step below can show
    /// which of the two timestamps survives.
    /// </summary>
    private static ServiceClientReference Reference(string installationId, string credentialId, long nowMs) =>
        new(1, installationId, credentialId, "windows_direct", "x64", "1.4.2", [2, 1], new string('a', 64), new string('b', 40), "S-1-5-21-1-2-3-1001", nowMs, nowMs);

    [Fact]
    public void RegisterThenRefreshThenRemove_AndTheirRefusals()
    {
        string installation = Guid.NewGuid().ToString("D"), credential = Guid.NewGuid().ToString("D");
        var registered = ServiceClientReferenceRegistryPolicy.Register(ServiceClientReferenceRegistry.Empty(1000), Reference(installation, credential, 1000), 1000);
        // Registering into an empty registry moves its generation from 0 to 1.
        Assert.Equal(("registered", 1L), (registered.Outcome, registered.Registry.Generation));

        // The same installation and credential registered again count as a refresh: generation 2,
        // and still a single entry.
        var refreshed = ServiceClientReferenceRegistryPolicy.Register(registered.Registry, Reference(installation, credential, 5000), 5000);
        Assert.Equal(("refreshed", 2L), (refreshed.Outcome, refreshed.Registry.Generation));
        var kept = Assert.Single(refreshed.Registry.References);
        // The refresh keeps the first registration time (1000) and moves only the verification
        // time (5000).
        Assert.Equal((1000L, 5000L), (kept.RegisteredAtMs, kept.VerifiedAtMs));

        // The same credential id under a different installation id is refused with
        // reference_conflict.
        var conflict = Assert.Throws<ProvisioningException>(() => ServiceClientReferenceRegistryPolicy.Register(refreshed.Registry, Reference(Guid.NewGuid().ToString("D"), credential, 6000), 6000));
        Assert.Equal("reference_conflict", conflict.Code);

        // Remove takes the generation the caller expects; passing 1 while the registry is at 2
        // gives a retryable reference_registry_stale.
        var stale = Assert.Throws<ProvisioningException>(() => ServiceClientReferenceRegistryPolicy.Remove(refreshed.Registry, Guid.Parse(installation), 1, true, 7000));
        Assert.Equal(("reference_registry_stale", true), (stale.Code, stale.Retryable));

        // With the matching generation 2, the last reference is removed, the outcome is
        // remove_shared_service and the generation moves to 3.
        var removed = ServiceClientReferenceRegistryPolicy.Remove(refreshed.Registry, Guid.Parse(installation), 2, true, 7000);
        Assert.Equal(("remove_shared_service", 3L), (removed.Outcome, removed.Registry.Generation));
        Assert.Empty(removed.Registry.References);
    }
}
