/*
 * Collects evidence about one Windows service installation and the machine's port-80 state, and
 * carries out the repairs a repair evaluator has approved. Most probes run sc.exe, netstat.exe or
 * netsh.exe through RunSystem and parse the text output into evidence records: service
 * configuration, TCP listeners, URL reservations and HTTP.sys request-queue residents. Other
 * probes read the hosts file and check the installed executable's signature, path and storage
 * ACLs. The static parsers and evaluators take plain text, flags or delegates, so they can be run
 * without touching the machine. StopOwnerAsync captures a fresh snapshot and checks it against the
 * approved fingerprint before it stops anything, and ApplyMachineRepairAsync passes the
 * constructor's request, bundle and caller to MachineProvisioning.
 */
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Set once by the constructor and read only by ApplyMachineRepairAsync, together with bundle
    /// and caller.
    /// </summary>
    private ProvisioningRequest request;
    private VerifiedBundle bundle;
    private CallerIdentity caller;
    private const string ServiceName = "WelbeTecService";
    private const string ServiceFileName = "WelbeTec.Service.exe";
    private const string MarkerStart = "# BEGIN WELBETEC SERVICE";
    private const string MarkerEnd = "# END WELBETEC SERVICE";
    private const int HttpSysServiceStateMaximumBytes = 4 * 1024 * 1024;
    private const int HttpSysMaximumUrlPrefixes = 2048;
    /// <summary>
    /// Well-known SID of the local Builtin Users group, passed to the ACL checks as the one
    /// principal allowed to read the helper's storage.
    /// </summary>
    private const string BuiltinUsersSid = "S-1-5-32-545";
    internal const string HttpSysServiceStateDocumentHeader =
        "Snapshot of HTTP service state (Request Queue View):";
    private string? trustedPublisherSubject;
    private bool trustedPublisherSubjectResolved;

    public WindowsServiceRepairPlatform(
        ProvisioningRequest request,
        VerifiedBundle bundle,
        CallerIdentity caller
    )
    {
        this.request = request;
        this.bundle = bundle;
        this.caller = caller;
    }

    /// <summary>
    /// The machine's state as diagnose and repair evaluate it.
    /// </summary>
    public Task<ServiceRepairProbeSnapshot> CaptureAsync() => ProbeAsync(CancellationToken.None);

    /// <summary>
    /// Ordinal, case-sensitive match, so "Healthy" or " healthy" is not treated as healthy.
    /// </summary>
    internal static bool IsHealthyForwardingState(string state) =>
        string.Equals(state, "healthy", StringComparison.Ordinal);

    internal static bool IsPendingForwardingState(string state) =>
        string.Equals(state, "pending", StringComparison.Ordinal);

    /// <summary>
    /// Combines listener facts into four results: IPv4 reachability, IPv6 reachability, a third
    /// flag that marks the listener picture as unresolved or conflicting, and whether the enforced
    /// URL-pair topology holds. The first two require a successful inspection and either a raw
    /// loopback listener or port 80 plus owned health on that family. For example, with inspection
    /// succeeded, rawIpv4 false, rawPort80Observed true and ipv4OwnedHealth true, the first result
    /// is true.
    /// </summary>
    internal static ServiceListenerPolicyEvidence EvaluateListenerPolicy(
        bool rawIpv4,
        bool rawIpv6,
        IReadOnlyCollection<int> wildcardOwnerProcessIds,
        IReadOnlyCollection<int> lanOwnerProcessIds,
        bool listenerInspectionSucceeded,
        bool rawPort80Observed,
        bool httpSysRequestQueueAttributed,
        bool ipv4OwnedHealth,
        bool ipv6OwnedHealth,
        bool coherentDualStackOwnedHealth,
        bool exactUrlReservations,
        bool canonicalSignedServiceRunning,
        bool canonicalSignedServiceStopped = false,
        bool httpSysReservationOnlyProtected = false
    )
    {
        var hasWildcardListener = wildcardOwnerProcessIds.Count > 0;
        var hasLan = lanOwnerProcessIds.Count > 0;
        // Owned health counts toward the third flag only when no raw port-80 listener was seen.
        // When port 80 is visible, health has to be explained by one of the enforced pairs
        // instead.
        var ownedServiceHealth = coherentDualStackOwnedHealth && !rawPort80Observed;
        // Wildcard listeners are acceptable only when every owner is PID 0 through 4, the idle and
        // System range. An empty list fails through hasWildcardListener even though All is true on
        // an empty sequence.
        var wildcardOwnersValid =
            hasWildcardListener &&
            wildcardOwnerProcessIds.All(processId => processId is >= 0 and <= 4);
        // Every condition must hold at once: port 80 is served through a kernel-owned wildcard,
        // there are no LAN listeners, the HTTP.sys queue is attributed and the reservations are
        // exact, the signed service is running, and health checks pass on IPv4, IPv6 and dual
        // stack.
        var enforcedUrlPair =
            listenerInspectionSucceeded &&
            rawPort80Observed &&
            wildcardOwnersValid &&
            !hasLan &&
            httpSysRequestQueueAttributed &&
            exactUrlReservations &&
            canonicalSignedServiceRunning &&
            ipv4OwnedHealth &&
            ipv6OwnedHealth &&
            coherentDualStackOwnedHealth;
        // A reservation-only proof cannot distinguish a stopped WelbeTec
        // service from a later consumer selected by URL-ACL priority.
        var enforcedStoppedServicePair =
            listenerInspectionSucceeded &&
            rawPort80Observed &&
            !rawIpv4 &&
            !rawIpv6 &&
            wildcardOwnersValid &&
            !hasLan &&
            httpSysReservationOnlyProtected &&
            exactUrlReservations &&
            canonicalSignedServiceStopped &&
            !canonicalSignedServiceRunning &&
            !ipv4OwnedHealth &&
            !ipv6OwnedHealth &&
            !coherentDualStackOwnedHealth;
        // The third argument is true when inspection failed, when health holds without a visible
        // port-80 listener, when any LAN listener exists, or when a wildcard listener matches
        // neither enforced pattern. For example, wildcard owner 4, no LAN and enforcedUrlPair true
        // give false.
        return new ServiceListenerPolicyEvidence(
            listenerInspectionSucceeded &&
                (rawIpv4 || (rawPort80Observed && ipv4OwnedHealth)),
            listenerInspectionSucceeded &&
                (rawIpv6 || (rawPort80Observed && ipv6OwnedHealth)),
            !listenerInspectionSucceeded ||
                ownedServiceHealth ||
                hasLan ||
                (hasWildcardListener && !enforcedUrlPair && !enforcedStoppedServicePair),
            enforcedUrlPair
        );
    }

    /// <summary>
    /// Decides which process counts as the port-80 owner. With no listener owner, it returns the
    /// registered service owner only when health, reservations, running state and the canonical
    /// identity all agree. A user-mode listener (PID above 4) or invalid reservations always keep
    /// the listener owner. For a kernel listener, it prefers the canonical service owner when
    /// health holds; otherwise it keeps the kernel owner only while the service runs.
    /// </summary>
    private static ServiceRawPortOwner? ResolvePortOwner(
        ServiceRawPortOwner? listenerOwner,
        ServiceRawPortOwner? serviceOwner,
        ServiceEvidence service,
        bool urlReservationsValid,
        bool ownedHealth
    )
    {
        if (listenerOwner is null)
        {
            return ownedHealth &&
                urlReservationsValid &&
                service.Running &&
                serviceOwner?.CanonicalWelbeTecIdentity == true
                    ? serviceOwner
                    : null;
        }

        if (listenerOwner.ProcessId > 4 || !urlReservationsValid)
        {
            return listenerOwner;
        }

        if (ownedHealth && serviceOwner?.CanonicalWelbeTecIdentity == true)
        {
            return serviceOwner;
        }

        return service.Running ? listenerOwner : null;
    }

    public async Task StopOwnerAsync(ServicePortOwnerEvidence owner)
    {
        // Reclassifies from a new capture so the action applies to the machine as it is now, not
        // as it was when approved. A null approved fingerprint, or any mismatch, is rejected as
        // stale. A null current fingerprint is compared as an empty string.
        var current = ServiceRepairEvaluator.ClassifyOwner(await CaptureAsync());
        if (
            owner.Fingerprint is null
            || !FixedEquals(owner.Fingerprint, current.Fingerprint ?? "")
        )
        {
            throw new ProvisioningException("approval_stale", true);
        }
        if (current.Kind == "protected")
        {
            throw new ProvisioningException("protected_owner", false);
        }
        // With no current process there is nothing to stop, so an approved owner that has already
        // gone away counts as success.
        if (!current.ProcessId.HasValue)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(current.ServiceName))
        {
            // Service-hosted owners are stopped through the service manager, not killed. Win32
            // codes 1060 (service does not exist) and 1062 (service not active) mean the service
            // is already gone or stopped, so they are accepted.
            var stop = RunSystem("sc.exe", ["stop", current.ServiceName], 15_000);
            if (stop.ExitCode != 0 && stop.ExitCode != 1060 && stop.ExitCode != 1062)
            {
                throw new ProvisioningException("repair_failed", true);
            }
            return;
        }

        // GetProcessById throws if the PID no longer exists, and that exception is not caught
        // here.
        using var process = Process.GetProcessById(current.ProcessId.Value);
        if (IsProtected(process))
        {
            throw new ProvisioningException("protected_owner", false);
        }
        var startedAt = SafeStartTime(process);
        var executablePath = SafeExecutablePath(process);
        // The PID may have been reused by a different process since classification, so the start
        // time and executable path must still match before anything is killed.
        if (
            current.ProcessStartedAtMs != startedAt
            || !PathEquals(current.ExecutablePath, executablePath)
        )
        {
            throw new ProvisioningException("approval_stale", true);
        }
        // Kill(false) ends only this process, not its child processes. A process still alive after
        // 10 seconds is reported as a failed repair.
        process.Kill(false);
        if (!process.WaitForExit(10_000))
        {
            throw new ProvisioningException("repair_failed", true);
        }
    }

    public Task<ServiceReferenceMutation> ApplyMachineRepairAsync() =>
        MachineProvisioning.ApplyAsync(request, bundle.Manifest, bundle.ServicePath, caller);



    /// <summary>
    /// Builds ServiceEvidence from the text output of sc.exe. If queryex fails, every flag is false
    /// and there is no PID, the same result as a service that is not registered. The qc exit code
    /// is not checked; its output is only searched for the LocalService account, AUTO_START and the
    /// binary path.
    /// </summary>
    private static ServiceEvidence InspectService()
    {
        var query = RunSystem("sc.exe", ["queryex", ServiceName], 10_000);
        if (query.ExitCode != 0)
        {
            return new ServiceEvidence(false, false, false, false, false, false, null);
        }
        var configuration = RunSystem("sc.exe", ["qc", ServiceName], 10_000);
        var recovery = RunSystem("sc.exe", ["qfailure", ServiceName], 10_000);
        var processId = ParseScNumber(query.Output, "PID");
        // The BINARY_PATH_NAME value is trimmed of whitespace and surrounding quotes before it is
        // compared with ServicePath.
        var scBinaryPath =
            ParseScText(configuration.Output, "BINARY_PATH_NAME")?.Trim().Trim('"');
        return new ServiceEvidence(
            true,
            configuration.Output.Contains(
                "NT AUTHORITY\\LocalService",
                StringComparison.OrdinalIgnoreCase
            ),
            configuration.Output.Contains(
                "AUTO_START",
                StringComparison.OrdinalIgnoreCase
            ),
            recovery.ExitCode == 0
                && recovery.Output.Contains(
                    "RESTART",
                    StringComparison.OrdinalIgnoreCase
                ),
            PathEquals(scBinaryPath, ServicePath),
            query.Output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase),
            processId is > 0 ? processId : null
        );
    }

    /// <summary>
    /// Describes the SCM-registered service as a port owner using the PID reported by sc.exe, not a
    /// netstat listener. The publisher checked is the signature of the file at ServicePath, not the
    /// image of the running process.
    /// </summary>
    private ServiceRawPortOwner? InspectRegisteredServiceOwner(ServiceEvidence service)
    {
        if (!service.Running || service.ProcessId is not { } processId)
        {
            return null;
        }
        var executable = InspectSignature(ServicePath);
        // The binary path, account and publisher must all agree before the registration is
        // labelled as the WelbeTec service.
        var installedFriendlyName =
            service.BinaryPathMatches
            && service.AccountCorrect
            && IsWelbeTecPublisher(executable);
        // The start time is best effort. If the process exits or cannot be opened, the owner is
        // still returned with a null start time.
        long? startedAt = null;
        try
        {
            using var process = Process.GetProcessById(processId);
            startedAt = SafeStartTime(process);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException) { }
        return new ServiceRawPortOwner(
            processId,
            startedAt,
            ServicePath,
            ServiceFileName,
            ServiceName,
            Safe(executable.Publisher, 256),
            executable.Thumbprint,
            executable.Valid,
            installedFriendlyName,
            false,
            // A hostile registration cannot select this branch by
            // claiming the friendly or canonical name alone.
            installedFriendlyName ? "welbetec_service" : "system_service"
        );
    }

    /// <summary>
    /// If netstat fails, the result marks inspection as unsuccessful (tenth argument false) and all
    /// lists are empty. EvaluateListenerPolicy then treats that state as unresolved.
    /// </summary>
    private static ListenerEvidence InspectListeners()
    {
        var result = RunSystem("netstat.exe", ["-ano"], 10_000);
        if (result.ExitCode != 0)
        {
            return new ListenerEvidence(
                false,
                false,
                [],
                [],
                [],
                0,
                0,
                [],
                null,
                false,
                false
            );
        }
        return ParseListenerEvidence(result.Output);
    }

    internal static ListenerEvidence ParseListenerEvidence(string netstatOutput)
    {
        List<int> ipv4 = [];
        List<int> ipv6 = [];
        var rawPort80Observed = false;
        int? portOwner = null;
        List<int> wildcardProcessIds = [];
        int wildcardIpv4 = 0;
        int wildcardIpv6 = 0;
        HashSet<int> namedProcessIds = [];
        var lines = netstatOutput.Split(
            new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries
        );
        foreach (var line in lines)
        {
            var parts = line.Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries
            );
            if (
                parts.Length >= 5
                && parts[0].Equals(
                    "TCP",
                    StringComparison.OrdinalIgnoreCase
                )
                && parts[^2].Equals(
                    "LISTENING",
                    StringComparison.OrdinalIgnoreCase
                )
                && int.TryParse(parts[^1], out var processId)
            )
            {
                var endpoint = parts[1];
                // Any parseable address on port 80 sets this, including loopback, wildcard and LAN
                // addresses, before the row is put into one category.
                if (IsPort80Endpoint(endpoint))
                {
                    rawPort80Observed = true;
                }
                // Each row falls into exactly one bucket: IPv4 loopback, IPv6 loopback (in
                // bracketed or bare form), wildcard, or any other port-80 address. The last bucket
                // collects process ids without duplicates.
                if (
                    endpoint.Equals(
                        "127.0.0.1:80",
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    ipv4.Add(processId);
                    portOwner = PreferNonKernelOwner(
                        portOwner,
                        processId
                    );
                }
                else if (
                    endpoint.Equals(
                        "[::1]:80",
                        StringComparison.OrdinalIgnoreCase
                    )
                    || endpoint.Equals(
                        "::1:80",
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    ipv6.Add(processId);
                    portOwner = PreferNonKernelOwner(
                        portOwner,
                        processId
                    );
                }
                else if (
                    TryParsePort80Address(endpoint, out var address)
                    && (
                        address.Equals(IPAddress.Any)
                        || address.Equals(IPAddress.IPv6Any)
                    )
                )
                {
                    wildcardProcessIds.Add(processId);
                    if (address.Equals(IPAddress.Any))
                    {
                        wildcardIpv4++;
                    }
                    else
                    {
                        wildcardIpv6++;
                    }
                    portOwner = PreferNonKernelOwner(
                        portOwner,
                        processId
                    );
                }
                else if (IsPort80Endpoint(endpoint))
                {
                    namedProcessIds.Add(processId);
                    portOwner = PreferNonKernelOwner(
                        portOwner,
                        processId
                    );
                }
            }
        }
        return new ListenerEvidence(
            ipv4.Count > 0,
            ipv6.Count > 0,
            [.. ipv4],
            [.. ipv6],
            [.. wildcardProcessIds],
            wildcardIpv4,
            wildcardIpv6,
            [.. namedProcessIds],
            portOwner,
            true,
            rawPort80Observed
        );
    }

    /// <summary>
    /// Keeps the first owner seen unless it is a kernel PID (4 or below) and a user-mode candidate
    /// appears. For example: current null with candidate 4 gives 4; current 4 with candidate 1234
    /// gives 1234; current 1234 with candidate 5678 stays 1234.
    /// </summary>
    private static int PreferNonKernelOwner(int? current, int candidate) =>
        current is <= 4 && candidate > 4 ? candidate : current ?? candidate;

    private static bool IsPort80Endpoint(string endpoint) =>
        TryParsePort80Address(endpoint, out _);

    /// <summary>
    /// Splits at the last colon, so IPv6 addresses keep their inner colons. The port text must be
    /// exactly "80", which rejects "8080" and "080". Brackets are trimmed: "[::]:80" parses as
    /// IPv6Any, and ":80" is rejected because the separator sits at index 0.
    /// </summary>
    private static bool TryParsePort80Address(
        string endpoint,
        out IPAddress address
    )
    {
        address = IPAddress.None;
        var separator = endpoint.LastIndexOf(':');
        if (separator <= 0 || endpoint[(separator + 1)..] != "80")
        {
            return false;
        }
        return IPAddress.TryParse(
            endpoint[..separator].Trim('[', ']'),
            out address!
        );
    }

    /// <summary>
    /// Returns null for no PID, PID 0, or a process that disappears or cannot be opened during
    /// inspection. PID 4 and other protected processes are marked protected and classified as
    /// system_service before the web-server and unknown checks.
    /// </summary>
    private ServiceRawPortOwner? InspectOwner(int? processId)
    {
        if (!processId.HasValue || processId.Value == 0)
        {
            return null;
        }
        try
        {
            using var process = Process.GetProcessById(processId.Value);
            var executablePath = SafeExecutablePath(process);
            var serviceName = FindServiceForProcess(processId.Value);
            var signature = InspectSignature(executablePath);
            var protectedOwner = processId.Value <= 4 || IsProtected(process);
            // The service name, executable path and publisher must all match before the owner is
            // labelled welbetec_service. That label then replaces the computed classification.
            var installedFriendlyName =
                serviceName == ServiceName &&
                PathEquals(executablePath, ServicePath) &&
                IsWelbeTecPublisher(signature);
            string classification =
                protectedOwner ? "system_service" :
                IsWebServer(serviceName, process.ProcessName) ? "web_server" :
                serviceName is null ? "unknown" : "system_service";

            return new ServiceRawPortOwner(
                processId.Value,
                SafeStartTime(process),
                executablePath,
                Safe(process.ProcessName + ".exe", 256),
                Safe(serviceName, 256),
                Safe(signature.Publisher, 256),
                signature.Thumbprint,
                signature.Valid,
                installedFriendlyName,
                protectedOwner,
                installedFriendlyName ? "welbetec_service" : classification
            );
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns presence, publisher validity, storage readiness and the normalized file version.
    /// Only not-found errors prove the file is absent.
    /// </summary>
    private InstalledHelperEvidence InspectInstalledHelper()
    {
        try
        {
            _ = File.GetAttributes(ServicePath);
        }
        catch (FileNotFoundException)
        {
            return new InstalledHelperEvidence(false, false, false, null);
        }
        catch (DirectoryNotFoundException)
        {
            return new InstalledHelperEvidence(false, false, false, null);
        }
        // A non-FileNotFound probe failure is not proof of absence. Preserve
        // metadata repair by making both provenance conditions false.
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new InstalledHelperEvidence(true, false, false, null);
        }

        try
        {
            var fullPath = Path.GetFullPath(ServicePath);
            // A reparse point, or a path that does not normalize back to ServicePath, is reported
            // as present with no trust, so a redirected file is never accepted.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0
                || !PathEquals(fullPath, ServicePath))
            {
                return new InstalledHelperEvidence(true, false, false, null);
            }

            // The non-short-circuit & makes both the directory check and the file check run, even
            // when the first one fails.
            var storageReady = HasCurrentHelperStorageAuthority(
                ServiceDirectory,
                true
            ) & HasCurrentHelperStorageAuthority(fullPath, false);
            var signature = InspectSignature(fullPath);
            var signatureValid = IsWelbeTecPublisher(signature);
            var rawVersion = FileVersionInfo.GetVersionInfo(
                fullPath
            ).FileVersion;
            return new InstalledHelperEvidence(
                true,
                signatureValid,
                storageReady,
                NormalizeVersion(rawVersion)
            );
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new InstalledHelperEvidence(true, false, false, null);
        }
    }

    /// <summary>
    /// Turns the throwing ACL verifier into a bool. Any failure except out-of-memory reads as
    /// storage not ready.
    /// </summary>
    private static bool HasCurrentHelperStorageAuthority(
        string path,
        bool directory
    )
    {
        try
        {
            VerifyHelperStorageAuthority(
                path,
                directory,
                [BuiltinUsersSid]
            );
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    private static void VerifyHelperStorageAuthority(
        string path,
        bool directory,
        IReadOnlyCollection<string> readableUsers
    )
    {
        if (directory)
        {
            WindowsServiceStorageAcl.VerifyDirectory(
                path,
                readableUsers,
                false,
                false
            );
            return;
        }

        WindowsServiceStorageAcl.VerifyFile(path, readableUsers, false);
    }

    private static HostsEvidence InspectHosts()
    {
        try
        {
            var lines = File.ReadAllText(HostsPath, Encoding.UTF8)
                .Split(['\r', '\n'], StringSplitOptions.None);
            var inBlock = false;
            var blocks = 0;
            var activeClosed = true;
            var loopbacks = 0;
            var ipv6Loopbacks = 0;
            var unrelated = false;
            foreach (var raw in lines)
            {
                // Marker lines are matched after trimming and are case-sensitive, so a marker with
                // different capitals is treated as an ordinary line.
                var text = raw.Trim();
                if (text == MarkerStart)
                {
                    // A second start marker while a block is open marks the file as malformed.
                    unrelated = unrelated || inBlock;
                    inBlock = true;
                    activeClosed = false;
                    blocks++;
                    continue;
                }
                if (text == MarkerEnd)
                {
                    // An end marker with no open block marks the file as malformed.
                    unrelated = unrelated || !inBlock;
                    inBlock = false;
                    activeClosed = true;
                    continue;
                }
                // Text after the first '#' is a comment, so an entry that is commented out never
                // counts as an alias line.
                var active = text.Split('#', 2)[0].Trim();
                if (active.Length == 0)
                {
                    continue;
                }
                var parts = active.Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries
                );
                var alias = false;
                foreach (
                    var name in parts
                        .Skip(1)
                        .Where(part =>
                            part.Equals("overlay-host.example", StringComparison.OrdinalIgnoreCase)
                        )
                )
                {
                    alias = true;
                }
                // Lines that do not name the alias after the address are ignored wherever they
                // appear. Only alias lines are held to the block rules.
                if (parts.Length < 2 || !alias)
                {
                    continue;
                }
                var ipv4Exact =
                    parts.Length == 2 &&
                    parts[0] == "127.0.0.1" &&
                    parts[1].Equals("overlay-host.example", StringComparison.OrdinalIgnoreCase);
                var ipv6Exact =
                    parts.Length == 2 &&
                    parts[0] == "::1" &&
                    parts[1].Equals("overlay-host.example", StringComparison.OrdinalIgnoreCase);
                // An alias line outside the block, or one with extra host names or another
                // address, invalidates the whole structure.
                if (!inBlock || (!ipv4Exact && !ipv6Exact))
                {
                    unrelated = true;
                }
                if (inBlock && ipv4Exact)
                {
                    loopbacks++;
                }
                if (inBlock && ipv6Exact)
                {
                    ipv6Loopbacks++;
                }
            }
            var structureValid =
                blocks == 1 &&
                activeClosed &&
                !inBlock &&
                !unrelated;
            return new HostsEvidence(
                structureValid && loopbacks == 1,
                structureValid && ipv6Loopbacks == 1
            );
        }
        catch
        {
            // Any read or decode failure reports both families as absent.
            return new HostsEvidence(false, false);
        }
    }

    /// <summary>
    /// Queries netsh urlacl for both loopback URLs and returns (false, false) as soon as either
    /// lacks the exact service-SID ACL. Both elements are true only when both URLs pass.
    /// </summary>
    private static (bool Http, bool Https) InspectUrlReservations()
    {
        var https = true;
        foreach (var target in new[]
        {
            "http://127.0.0.1:80/",
            "http://[::1]:80/",
        })
        {
            var result = RunSystem(
                "netsh.exe",
                ["http", "show", "urlacl", "url=" + target],
                10_000
            );
            if (
                result.ExitCode != 0
                || !WindowsUrlAclReservation.HasExactServiceSidAcl(
                    result.Output,
                    target
                )
            )
            {
                return (false, false);
            }
            https = https &&
                WindowsUrlAclReservation.HasExactServiceSidAcl(
                    result.Output,
                    target
                );
        }
        return (true, https);
    }

    /// <summary>
    /// Rejects a missing or non-positive service PID with ServiceProcessMissing before inspect is
    /// called. Otherwise it binds the PID into inspect and runs the shared retry loop.
    /// </summary>
    internal static async Task<HttpSysRequestQueueAttributionResult>
        ConvergeHttpSysRequestQueueAttributionAsync(
            int? serviceProcessId,
            Func<int, TimeSpan, HttpSysRequestQueueAttributionResult> inspect,
            TimeSpan? totalDeadline = null,
            Func<TimeSpan, Task>? delay = null,
            Func<TimeSpan>? elapsed = null
        )
    {
        // Detect a missing WelbeTec process before the state query.
        if (serviceProcessId is not > 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.ServiceProcessMissing,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable"
            );
        }
        return await ConvergeHttpSysRequestQueueStateAsync(
            timeout => inspect(serviceProcessId!.Value, timeout),
            totalDeadline,
            delay,
            elapsed
        );
    }

    /// <summary>
    /// Converges the reservation-only topology. Unlike service-process
    /// attribution, no service PID is required.
    /// </summary>
    internal static Task<HttpSysRequestQueueAttributionResult>
        ConvergeHttpSysReservationOnlyProtectionAsync(
            Func<TimeSpan, HttpSysRequestQueueAttributionResult> inspect,
            TimeSpan? totalDeadline = null,
            Func<TimeSpan, Task>? delay = null,
            Func<TimeSpan>? elapsed = null
        ) =>
        ConvergeHttpSysRequestQueueStateAsync(
            inspect,
            totalDeadline,
            delay,
            elapsed
        );

    /// <summary>
    /// Repeats inspect until it returns a non-retryable result or the overall deadline runs out.
    /// The delay and clock can be supplied by the caller; by default they are Task.Delay and a
    /// Stopwatch started here.
    /// </summary>
    private static async Task<HttpSysRequestQueueAttributionResult>
        ConvergeHttpSysRequestQueueStateAsync(
            Func<TimeSpan, HttpSysRequestQueueAttributionResult> inspect,
            TimeSpan? totalDeadline,
            Func<TimeSpan, Task>? delay,
            Func<TimeSpan>? elapsed
        )
    {
        var deadline = totalDeadline ?? HttpSysRequestQueueAttributionDeadline;
        // A zero or negative deadline is an argument error, not an immediate timeout.
        if (deadline <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(totalDeadline));
        }

        delay ??= Task.Delay;
        var clock = Stopwatch.StartNew();
        elapsed ??= () => clock.Elapsed;
        var firstAttempt = true;
        while (true)
        {
            var remaining = deadline - elapsed();
            // Check the deadline before every new attempt and clamp retries
            // against fresh post-inspection elapsed time.
            if (remaining <= TimeSpan.Zero)
            {
                return new HttpSysRequestQueueAttributionResult(
                    HttpSysRequestQueueAttributionStatus.DeadlineExceeded,
                    HttpSysRequestQueueAttributionDetail.None,
                    "Unavailable"
                );
            }

            // The first attempt uses the first-capture timeout and later attempts use the retry
            // timeout, each cut to the time left. For example, with a 10 s deadline and 7 s
            // already elapsed, a longer capture timeout is reduced to 3 s.
            var captureTimeout = firstAttempt
                ? HttpSysRequestQueueFirstCaptureTimeout
                : HttpSysRequestQueueRetryCaptureTimeout;
            var attemptTimeout = remaining < captureTimeout
                ? remaining
                : captureTimeout;
            var result = inspect(attemptTimeout);
            // A result that arrives after the deadline is thrown away, even if it succeeded.
            // Ending exactly at the deadline is still accepted, because the test is strictly
            // greater-than.
            if (elapsed() > deadline)
            {
                return new HttpSysRequestQueueAttributionResult(
                    HttpSysRequestQueueAttributionStatus.DeadlineExceeded,
                    HttpSysRequestQueueAttributionDetail.None,
                    "Unavailable"
                );
            }
            // Successful and final failure results both end the loop. Only results marked
            // retryable lead to another attempt.
            if (!result.Retryable)
            {
                return result;
            }

            remaining = deadline - elapsed();
            if (remaining <= TimeSpan.Zero)
            {
                return new HttpSysRequestQueueAttributionResult(
                    HttpSysRequestQueueAttributionStatus.DeadlineExceeded,
                    HttpSysRequestQueueAttributionDetail.None,
                    "Unavailable"
                );
            }
            // The pause before the next attempt is also capped by the time left, so sleeping never
            // overshoots the deadline.
            var pollDelay = remaining < HttpSysRequestQueueAttributionPollInterval
                ? remaining
                : HttpSysRequestQueueAttributionPollInterval;
            await delay(pollDelay);
            firstAttempt = false;
        }
    }

    /// <summary>
    /// Runs one HTTP.sys state query within the given timeout and judges its output against the
    /// service PID and both reservation flags.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult
        InspectHttpSysRequestQueueAttribution(
            int serviceProcessId,
            TimeSpan timeout,
            bool exactApprovedUrlReservations,
            bool exactServiceSidUrlReservations
        ) =>
        InspectHttpSysRequestQueueState(
            timeout,
            output => EvaluateHttpSysRequestQueueAttribution(
                output,
                serviceProcessId,
                exactApprovedUrlReservations,
                exactServiceSidUrlReservations
            )
        );

    /// <summary>
    /// Looks at every request-queue block that registers port 80 and returns the first process
    /// described as reclaimable. Otherwise the result is Unknown when there is no output or no
    /// port-80 block, Protected when any describable process was seen, and Orphaned when the blocks
    /// had no processes or only ones that could not be described. For example, block A with PID 4
    /// (protected) and block B with PID 900 (reclaimable) returns PID 900.
    /// </summary>
    internal static Port80Registrant InspectPort80Registrant(
        string serviceStateOutput,
        Func<int, Port80Registrant?> describeProcess)
    {
        if (string.IsNullOrWhiteSpace(serviceStateOutput))
        {
            return new Port80Registrant(
                Port80RegistrantKind.Unknown,
                0,
                null,
                null);
        }
        // One protected/unknown resident cannot be erased by another benign,
        // empty registration. Keep the strongest conclusion from all sessions
        // until a reclaimable process id is found.
        var observed = false;
        var protectedObserved = false;
        foreach (var block in SplitHttpSysRequestQueueBlocks(serviceStateOutput))
        {
            if (!block.RegistersPort80)
            {
                continue;
            }
            observed = true;
            foreach (var processId in block.ProcessIds)
            {
                var process = describeProcess(processId);
                if (process is not null)
                {
                    // Any non-null description that is not reclaimable counts as protected,
                    // including Unknown or Orphaned kinds returned by the delegate.
                    protectedObserved = true;
                    if (process.Value.Kind == Port80RegistrantKind.Reclaimable)
                    {
                        return process.Value;
                    }
                }
            }
        }
        // No resident port-80 block can safely distinguish absence from a
        // transient netsh parsing defect.
        if (!observed)
        {
            return new Port80Registrant(
                Port80RegistrantKind.Unknown,
                0,
                null,
                null);
        }
        return protectedObserved
            ? new Port80Registrant(
                Port80RegistrantKind.Protected,
                0,
                null,
                null)
            : new Port80Registrant(
                Port80RegistrantKind.Orphaned,
                0,
                null,
                null);
    }

    /// <summary>
    /// Yields blocks lazily, starting a new block at each "Request queue name" line and ignoring
    /// every line before the first one. After a "Process IDs:" line, numeric lines are collected
    /// until the first non-numeric line. That line is then still checked for a port-80
    /// registration.
    /// </summary>
    private static IEnumerable<HttpSysRequestQueueBlock> SplitHttpSysRequestQueueBlocks(
        string output)
    {
        var registersPort80 = false;
        var processIds = new List<int>();
        var hasBlock = false;
        var inProcessIds = false;
        foreach (var rawLine in output.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith(
                "Request queue name",
                StringComparison.OrdinalIgnoreCase))
            {
                if (hasBlock)
                {
                    yield return new HttpSysRequestQueueBlock(
                        registersPort80,
                        processIds.ToArray());
                }
                hasBlock = true;
                registersPort80 = false;
                inProcessIds = false;
                processIds = new List<int>();
                continue;
            }
            if (!hasBlock)
            {
                continue;
            }
            if (line.Equals(
                "Process IDs:",
                StringComparison.OrdinalIgnoreCase))
            {
                inProcessIds = true;
                continue;
            }
            if (inProcessIds)
            {
                // NumberStyles.None accepts digits only, so signs, separators and other text end
                // the PID list. PID 0 is skipped but does not end the list.
                if (int.TryParse(
                    line,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsedProcessId))
                {
                    if (parsedProcessId > 0)
                    {
                        processIds.Add(parsedProcessId);
                    }
                    continue;
                }
                inProcessIds = false;
            }
            if (IsPort80Registration(line))
            {
                registersPort80 = true;
            }
        }
        // The last block has no following header to close it, so it is yielded after the loop.
        if (hasBlock)
        {
            yield return new HttpSysRequestQueueBlock(
                registersPort80,
                processIds.ToArray());
        }
    }

    private static bool IsPort80Registration(string line)
    {
        // Require the path delimiter or a separate port component before
        // treating the request-queue line as a resident port-80 registration.
        return line.StartsWith(
                "HTTP://",
                StringComparison.OrdinalIgnoreCase)
            && (line.Contains(":80/", StringComparison.Ordinal)
                || line.Contains(":80:", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null when the process cannot be found or has exited, and InspectPort80Registrant
    /// does not count a null. Protected processes are reported without a name; reclaimable ones
    /// carry their name for display.
    /// </summary>
    private static Port80Registrant? DescribePort80Process(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // A process known to have exited must not be classified.
            if (process.HasExited)
            {
                return null;
            }
            return IsProtected(process)
                ? new Port80Registrant(
                    Port80RegistrantKind.Protected,
                    processId,
                    null,
                    null)
                : new Port80Registrant(
                    Port80RegistrantKind.Reclaimable,
                    processId,
                    SafeProcessName(process),
                    null);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static string? SafeProcessName(Process process)
    {
        try
        {
            return process.ProcessName;
        }
        catch (InvalidOperationException)
        {
            // Diagnostic display must not erase regular-vs-protected
            // classification for a process that exits between these calls.
            return null;
        }
    }

    /// <summary>
    /// Swaps the netstat listener owner for the reclaimable HTTP.sys registrant, because a port-80
    /// listener held through HTTP.sys is reported under the System process and not the application.
    /// Without a listener owner, or for any other registrant kind, the listener owner is kept.
    /// </summary>
    private ServiceRawPortOwner? SubstituteReclaimablePort80Registrant(
        ServiceRawPortOwner? listenerOwner,
        Port80Registrant registrant)
    {
        if (listenerOwner is null
            || registrant.Kind != Port80RegistrantKind.Reclaimable)
        {
            return listenerOwner;
        }
        var registrantOwner = InspectOwner(registrant.ProcessId);
        // A protected HTTP.sys resident is not the owner of the raw listener.
        // Retain the observed raw fact so hosts/reservation work can still
        // converge, but never assert ownership of the protected registrant.
        return registrantOwner is not null && !registrantOwner.Protected
            ? registrantOwner
            : listenerOwner;
    }

    /// <summary>
    /// Runs the netsh HTTP service-state query. A failed command gives Unknown, and successful
    /// output is classified with live process lookups through DescribePort80Process.
    /// </summary>
    private static Port80Registrant InspectPort80Registrant()
    {
        var result = RunSystem(
            "netsh.exe",
            HttpSysServiceStateArguments.ToArray(),
            10_000
        );
        if (result.ExitCode != 0)
        {
            return new Port80Registrant(Port80RegistrantKind.Unknown, 0, null, null);
        }
        return InspectPort80Registrant(
            result.Output,
            DescribePort80Process);
    }
}
