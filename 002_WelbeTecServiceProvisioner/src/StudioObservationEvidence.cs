/*
 * Builds size-limited evidence about Studio processes and the network endpoints they own,
 * serialized as camelCase JSON. A Collector gathers owner records keyed by pid and endpoint
 * records that carry a parent-chain lineage. Finish returns an "observed" record, or an
 * "incomplete" one once any limit or inconsistency has set its overflow flag. Bind then attaches a
 * discovery context and scope and re-checks session ids, counts and serialized size, downgrading
 * to "incomplete" or "unobserved" when a check fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;


internal sealed record StudioLineageEvidence(uint Pid, string CreationId);

internal sealed record StudioEndpointEvidence(
    string Host, int Port, uint OwnerPid, string OwnerCreationId, long CheckedAtMs, StudioLineageEvidence[] Lineage);

internal sealed record StudioNativeEvidence(
    string State,
    string? Reason,
    StudioAppDiscoveryProtocol.Context? Context,
    StudioScopeEvidence? Scope,
    StudioOwnerEvidence[] Owners,
    StudioEndpointEvidence[] Endpoints);

internal static class StudioObservationEvidence
{
    internal const int MaximumSubjects = 64;
    /// <summary>
    /// The cap is 40 * 1024 = 40960 bytes of UTF-8 JSON, measured on the bound record.
    /// </summary>
    internal const int MaximumBytes = 40 * 1024;
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static StudioNativeEvidence Unobserved(string reason = "native_evidence_unobserved") =>
        new("unobserved", reason, null, null, [], []);

    internal static StudioNativeEvidence Incomplete(
        StudioAppDiscoveryProtocol.Context? context,
        StudioScopeEvidence? scope,
        string reason = "native_evidence_limit") => new("incomplete", reason, context, scope, [], []);

    internal static StudioNativeEvidence Bind(
        StudioNativeEvidence evidence,
        StudioAppDiscoveryProtocol.Context context,
        StudioScopeEvidence? scope)
    {
        // Without a scope or evidence there is nothing to publish.
        if (scope is null || evidence is null)
        {
            return Unobserved();
        }
        // The size check below serializes this copy, so the context and scope count toward the
        // byte limit.
        var bound = evidence with { Context = context, Scope = scope };
        // An incomplete native observation stays incomplete.
        if (bound.State == "incomplete")
        {
            // The rebuilt record keeps the original reason instead of the default limit reason.
            return Incomplete(context, scope, bound.Reason);
        }
        // Every owner's session id must be positive and equal the context's session id, and each
        // endpoint needs 1 to 64 lineage entries; an endpoint with an empty lineage, for example,
        // yields "incomplete".
        if (bound.Owners.Any(owner => owner.SessionId <= 0 || owner.SessionId != context.SessionId) ||
            bound.Owners.Length > MaximumSubjects ||
            bound.Endpoints.Length > MaximumSubjects ||
            bound.Endpoints.Any(endpoint => endpoint.Lineage.Length is < 1 or > MaximumSubjects) ||
            JsonSerializer.SerializeToUtf8Bytes(bound, Options).Length > MaximumBytes)
        {
            // Any failed check here reports the default reason "native_evidence_limit".
            return Incomplete(context, scope);
        }

        return bound;
    }

    internal sealed class Collector
    {
        private readonly Dictionary<uint, StudioOwnerEvidence> owners = [];
        private readonly List<StudioEndpointEvidence> endpoints = [];
        private string expectedSid;
        /// <summary>
        /// Once set, overflow stays set: Add and AddEndpoint return at once and Finish reports
        /// incomplete.
        /// </summary>
        private bool overflow;

        public Collector(string userSid) => expectedSid = userSid;

        internal void Add(StudioOwnerEvidence evidence, string? actualSid = null)
        {
            if (evidence is null || overflow) return;
            // Re-adding a known pid replaces its record even at 64 entries; only a 65th distinct
            // pid overflows.
            if (!owners.ContainsKey(evidence.Pid) && owners.Count >= MaximumSubjects)
            {
                // Partial evidence is never published; the snapshot reports the limit instead.
                overflow = true;
                owners.Clear();
                endpoints.Clear();
                return;
            }
            // With an actual SID, SidMatchesScope is recomputed by a case-insensitive match
            // against the collector's SID; otherwise the record is stored unchanged.
            owners[evidence.Pid] = actualSid is null
                ? evidence
                : evidence with { SidMatchesScope = string.Equals(actualSid, expectedSid, StringComparison.OrdinalIgnoreCase) };
        }

        internal void AddEndpoint(
            StudioAppEndpoint endpoint,
            StudioAppDiscovery.Identity owner,
            StudioAppDiscovery.Identity root,
            IReadOnlyDictionary<uint, StudioAppDiscovery.Identity> identities,
            long checkedAtMs)
        {
            if (overflow) return;
            if (endpoints.Any(item => item.Host == endpoint.Host && item.Port == endpoint.Port))
            {
                // A duplicate host and port makes the snapshot malformed. Never publish.
                overflow = true;
                owners.Clear();
                endpoints.Clear();
                return;
            }
            // This walks from the owner through parents to the root, and a repeated pid, a 65th
            // entry or an unknown parent sets overflow. For owner 30 with parent 20 and root 20,
            // the walk collects [30, 20].
            var lineage = new List<StudioLineageEvidence>();
            var current = owner;
            var seen = new HashSet<uint>();
            while (true)
            {
                if (!seen.Add(current.Pid) || lineage.Count >= MaximumSubjects)
                {
                    overflow = true;
                    break;
                }
                lineage.Add(new StudioLineageEvidence(current.Pid, current.CreationId));
                if (current.Pid == root.Pid) break;
                if (!identities.TryGetValue(current.Parent, out var parent))
                {
                    overflow = true;
                    break;
                }
                current = parent;
            }

            // The owner pid must already have been added through Add, so owners have to be
            // collected before their endpoints.
            if (overflow || endpoints.Count >= MaximumSubjects || !owners.ContainsKey(owner.Pid))
            {
                overflow = true;
                owners.Clear();
                endpoints.Clear();
                return;
            }

            // Reversal puts the root first, so the example above becomes [20, 30].
            lineage.Reverse();
            endpoints.Add(new StudioEndpointEvidence(
                endpoint.Host, endpoint.Port, owner.Pid, owner.CreationId, checkedAtMs, [.. lineage]));
        }

        internal StudioNativeEvidence Finish()
        {
            // Both results leave context and scope null for Bind to fill in later.
            return overflow
                ? Incomplete(null, null)
                : new("observed", null, null, null, [.. owners.Values], [.. endpoints]);
        }
    }
}
