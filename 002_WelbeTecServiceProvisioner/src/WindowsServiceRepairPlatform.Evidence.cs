/*
 * Declares the immutable evidence records nested in the repair platform: listener ownership,
 * installed helper checks, hosts entries and HTTP.sys request queue state. Each record only holds
 * values and has no behaviour of its own.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    private sealed partial record ServiceEvidence;

    /// <summary>
    /// Owner process IDs are arrays, so each address family and the wildcard binding can record
    /// several processes; OwnerProcessId is nullable and may be absent.
    /// </summary>
    internal sealed record ListenerEvidence(
        bool Ipv4,
        bool Ipv6,
        int[] Ipv4OwnerProcessIds,
        int[] Ipv6OwnerProcessIds,
        int[] WildcardOwnerProcessIds,
        int WildcardIpv4ListenerCount,
        int WildcardIpv6ListenerCount,
        int[] LanOwnerProcessIds,
        int? OwnerProcessId,
        bool InspectionSucceeded,
        bool Port80Observed);

    /// <summary>
    /// Version is nullable, so a missing version stays distinct from an empty string.
    /// </summary>
    private sealed record InstalledHelperEvidence(
        bool Present,
        bool SignatureVerified,
        bool FileOwned,
        string? Version);

    /// <summary>
    /// Holds one flag per address family.
    /// </summary>
    private sealed record HostsEvidence(
        bool Ipv4,
        bool Ipv6);

    private sealed partial record HttpSysRequestQueueEvidence(
        bool Active,
        bool StateKnown,
        HashSet<int> ProcessIds,
        bool ProcessInventoryValid,
        bool ActiveProcessCountInventoryValid,
        int? DeclaredActiveProcessCount,
        bool UrlGroupInventoryValid,
        HttpSysRequestQueueAttributionDetail UrlGroupInventoryDetail,
        bool Port80UrlGroupStatesKnown,
        string[] AllPort80Prefixes,
        string[] ActivePort80Prefixes);
}
