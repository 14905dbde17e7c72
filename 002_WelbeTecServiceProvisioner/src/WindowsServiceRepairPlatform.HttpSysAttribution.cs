/*
 * Runs netsh to capture the HTTP.sys service-state dump and parses that text. In normal mode it
 * decides whether active port-80 loopback routing belongs only to the service's process; in
 * reservation-only mode it decides whether exactly one active queue holds port 80 with no exact
 * active loopback binding. InspectHttpSysRequestQueueState runs the bounded command, maps failures
 * to statuses, and hands the output to an evaluator. Every public overload funnels into the
 * private EvaluateHttpSysRequestQueueAttribution. That method slices the dump into top-level
 * request-queue blocks, builds one evidence record per block, cross-checks document-wide counts
 * against per-queue counts, and only then classifies. Results carry "Unavailable" as routing
 * evidence until parsing succeeds, and a bounded summary string after that.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Captures live netsh output and evaluates it in reservation-only mode, so no service process
    /// id is needed.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult InspectHttpSysReservationOnlyProtection(
        TimeSpan timeout,
        bool exactApprovedUrlReservations,
        bool exactServiceSidUrlReservations)
    {
        return InspectHttpSysRequestQueueState(
            timeout,
            output => EvaluateHttpSysReservationOnlyProtection(
                output,
                exactApprovedUrlReservations,
                exactServiceSidUrlReservations));
    }

    /// <summary>
    /// Turns a bounded netsh run into a result. Timeout, capture overflow and failure each get a
    /// distinct status, and only a completed run with exit code 0 reaches the evaluator.
    /// </summary>
    private static HttpSysRequestQueueAttributionResult InspectHttpSysRequestQueueState(
        TimeSpan timeout,
        Func<string, HttpSysRequestQueueAttributionResult> evaluate)
    {
        // Rounds up and keeps the value within 1..int.MaxValue, so a sub-millisecond or zero
        // timeout still becomes 1 ms instead of 0. For example, 0.2 ms becomes 1 ms and 1500.1 ms
        // becomes 1501 ms.
        var timeoutMilliseconds = (int)Math.Clamp(
            Math.Ceiling(timeout.TotalMilliseconds),
            1,
            int.MaxValue);
        var result = RunSystemBounded(
            "netsh.exe",
            HttpSysServiceStateArguments,
            timeoutMilliseconds,
            HttpSysServiceStateMaximumBytes);

        if (result.Status == BoundedCommandStatus.TimedOut)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.CommandTimedOut,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }

        if (result.Status == BoundedCommandStatus.OutputOverflow)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.CaptureOverflow,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }

        // Any status other than Completed, or a nonzero exit code, is treated as a failed command.
        if (result.Status != BoundedCommandStatus.Completed || result.ExitCode != 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.CommandFailed,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }

        return evaluate(result.Output);
    }

    /// <summary>
    /// True only when the full evaluation returns a result whose Attributed flag is set.
    /// </summary>
    internal static bool HasExclusiveActiveLoopbackRequestQueue(string output, int serviceProcessId)
    {
        return EvaluateHttpSysRequestQueueAttribution(output, serviceProcessId).Attributed;
    }

    /// <summary>
    /// Uses fixed flags (approved exact, service-SID not exact, reservation-only off) and discards
    /// the routing-evidence string.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult EvaluateHttpSysRequestQueueAttribution(
        string output,
        int serviceProcessId)
    {
        return EvaluateHttpSysRequestQueueAttribution(
            output,
            serviceProcessId,
            true,
            false,
            false,
            out _);
    }

    /// <summary>
    /// Passes the caller's reservation flags through with reservation-only off, and discards the
    /// routing-evidence string.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult EvaluateHttpSysRequestQueueAttribution(
        string output,
        int serviceProcessId,
        bool exactApprovedUrlReservations,
        bool exactServiceSidUrlReservations)
    {
        return EvaluateHttpSysRequestQueueAttribution(
            output,
            serviceProcessId,
            exactApprovedUrlReservations,
            exactServiceSidUrlReservations,
            false,
            out _);
    }

    /// <summary>
    /// Passes process id 0, which the private evaluator accepts only because reservation-only is
    /// on.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult EvaluateHttpSysReservationOnlyProtection(
        string output,
        bool exactApprovedUrlReservations,
        bool exactServiceSidUrlReservations)
    {
        return EvaluateHttpSysRequestQueueAttribution(
            output,
            0,
            exactApprovedUrlReservations,
            exactServiceSidUrlReservations,
            true,
            out _);
    }

    /// <summary>
    /// Same fixed flags as the two-argument overload, but exposes the summarized active port-80
    /// routing evidence to the caller.
    /// </summary>
    internal static HttpSysRequestQueueAttributionResult EvaluateHttpSysRequestQueueAttribution(
        string output,
        int serviceProcessId,
        out string activePort80RoutingEvidence)
    {
        return EvaluateHttpSysRequestQueueAttribution(
            output,
            serviceProcessId,
            true,
            false,
            false,
            out activePort80RoutingEvidence);
    }

    /// <summary>
    /// Validates and parses the dump in stages, returning on the first failed check. The order
    /// decides which status a broken input reports: process id, emptiness, null characters, size,
    /// line count, document header, queue headers, then the per-queue and document-wide consistency
    /// checks.
    /// </summary>
    private static HttpSysRequestQueueAttributionResult EvaluateHttpSysRequestQueueAttribution(
        string output,
        int serviceProcessId,
        bool exactApprovedUrlReservations,
        bool exactServiceSidUrlReservations,
        bool reservationOnly,
        out string activePort80RoutingEvidence)
    {
        // Set first so that every early return leaves the out value as "Unavailable".
        activePort80RoutingEvidence = "Unavailable";
        if (!reservationOnly && serviceProcessId <= 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.ServiceProcessMissing,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }
        if (string.IsNullOrWhiteSpace(output))
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }
        if (output.Contains('\0'))
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.NullCharacter,
                "Unavailable");
        }
        // Applies the same byte cap as the live capture, so output passed in directly by a caller
        // is bounded the same way.
        if (Encoding.UTF8.GetByteCount(output) > HttpSysServiceStateMaximumBytes)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.CaptureOverflow,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }

        // Splitting on both CR and LF with empty entries removed means CRLF endings and blank
        // lines leave no entries. Indices therefore refer only to non-empty lines, although lines
        // made only of spaces do survive.
        var lines = output.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }
        if (lines.Length > 16384)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.LineLimitExceeded,
                "Unavailable");
        }

        // The trimmed, case-insensitive document header must appear exactly once; both zero and
        // several occurrences are rejected as malformed.
        var documentHeaderCount = lines
            .Count(line => string.Equals(
                line.Trim(),
                HttpSysServiceStateDocumentHeader,
                StringComparison.OrdinalIgnoreCase));
        if (documentHeaderCount != 1)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.DocumentHeaderInvalid,
                "Unavailable");
        }

        // Keeps each line's index so that filtered headers can be mapped back into lines. It also
        // keeps the indent so that top-level headers can be told apart from nested ones.
        var queueHeaders = lines
            .Select((line, index) => new
            {
                Index = index,
                Indent = LeadingIndent(line),
            })
            .Where(entry =>
                string.Equals(
                    lines[entry.Index].Trim(),
                    "Request queue:",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    lines[entry.Index].Trim(),
                    "Registered URL groups:",
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (queueHeaders.Length == 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }
        if (queueHeaders.Length > 512)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.QueueHeaderLimitExceeded,
                "Unavailable");
        }

        // Only headers at the shallowest indent count as queue starts. For example, with "Request
        // queue:" at 4 spaces and a nested "Request queue:" at 8, only the one at 4 starts a
        // block. If a "Registered URL groups:" header sits shallower than every "Request queue:",
        // no queues are found and the result is NotVisible.
        var topLevelIndent = queueHeaders.Min(entry => entry.Indent);
        var requestQueueHeaders = queueHeaders
            .Where(entry =>
                entry.Indent == topLevelIndent
                && string.Equals(
                    lines[entry.Index].Trim(),
                    "Request queue:",
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (requestQueueHeaders.Length == 0)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None,
                "Unavailable");
        }
        if (requestQueueHeaders.Length > 128)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.RequestQueueLimitExceeded,
                "Unavailable");
        }

        var requestQueues = new List<HttpSysRequestQueueEvidence>();
        var totalUrlGroupCount = 0;
        var totalRegisteredUrlCount = 0;
        foreach (var (headerPosition, queueHeader) in requestQueueHeaders
            .Select((header, position) => (position, header)))
        {
            // Each block runs from its header up to the next top-level queue header, or to the end
            // of the dump. Lines before the first header belong to no queue.
            var serviceStateEnd = headerPosition + 1 < requestQueueHeaders.Length
                ? requestQueueHeaders[headerPosition + 1].Index
                : lines.Length;
            var queueLines = lines[queueHeader.Index..serviceStateEnd];
            // The first URL-group or registered-URL marker ends the queue's own properties.
            // Without this cut, a URL group's own state or process lines would be read as the
            // queue's.
            var urlGroupsMarker = Array.FindIndex(
                queueLines,
                line => line.TrimStart().StartsWith(
                    "URL groups:",
                    StringComparison.OrdinalIgnoreCase)
                    || line.TrimStart().StartsWith(
                    "URL group ID:",
                    StringComparison.OrdinalIgnoreCase)
                    || line.TrimStart().StartsWith(
                    "Registered URLs:",
                    StringComparison.OrdinalIgnoreCase));
            // With no marker, the whole block is treated as queue-level lines.
            if (urlGroupsMarker < 0)
            {
                urlGroupsMarker = queueLines.Length;
            }

            var topLevelQueueLines = queueLines[..urlGroupsMarker];
            var state = ExtractHttpSysState(topLevelQueueLines);
            // URL groups are parsed from the whole block, header included, not just from the
            // queue-level lines.
            var urlGroups = ExtractHttpSysUrlGroups(queueLines);
            var processIds = ExtractRequestQueueProcessIds(
                topLevelQueueLines,
                out var processInventoryValid,
                out var activeProcessCount,
                out var activeProcessCountInventoryValid);
            // Running totals across all queues, compared later against counts taken from the whole
            // document.
            totalUrlGroupCount += urlGroups.Length;
            totalRegisteredUrlCount += urlGroups.Sum(group => group.RegisteredUrlCount);
            // Positional arguments: active, state known, process ids, process validity,
            // declared-count validity, declared count, group validity, first invalid group's
            // detail, port-80 group states known, all port-80 prefixes, and active-group port-80
            // prefixes.
            requestQueues.Add(new HttpSysRequestQueueEvidence(
                state == HttpSysObjectState.Active,
                state != HttpSysObjectState.Unknown,
                processIds,
                processInventoryValid,
                activeProcessCountInventoryValid,
                activeProcessCount,
                urlGroups.All(group => group.InventoryValid),
                urlGroups.FirstOrDefault(group => !group.InventoryValid)?.InventoryDetail
                    ?? HttpSysRequestQueueAttributionDetail.None,
                urlGroups.Where(group => group.Port80Prefixes.Length > 0).All(group => group.StateKnown),
                urlGroups.SelectMany(group => group.Port80Prefixes).ToArray(),
                urlGroups.Where(group => group.Active).SelectMany(group => group.Port80Prefixes).ToArray()));
        }

        // Prefixes and scheme tokens are re-extracted from the entire dump. This gives independent
        // totals that the per-queue parse must match.
        var queueWideUrlPrefixes = ExtractUrlPrefixes(lines);
        var documentUrlPrefixTokenCount = CountHttpSysUrlSchemeTokens(lines);
        var port80Prefixes = queueWideUrlPrefixes
            .Where(prefix => TryGetUrlPrefixPort(prefix, out var port) && port == 80)
            .ToArray();
        if (queueWideUrlPrefixes.Length > HttpSysMaximumUrlPrefixes)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.UrlPrefixLimitExceeded,
                "Unavailable");
        }

        // The URL-group total is bounded by the same limit used for prefixes.
        if (totalUrlGroupCount > HttpSysMaximumUrlPrefixes)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.UrlGroupLimitExceeded,
                "Unavailable");
        }
        if (requestQueues.Any(queue => !queue.ProcessInventoryValid))
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.ProcessInventoryInvalid,
                "Unavailable");
        }
        // Only queues that hold port-80 prefixes must declare a valid active process count that
        // equals the number of process ids listed.
        if (requestQueues.Any(queue =>
            queue.AllPort80Prefixes.Length > 0
            && (!queue.ActiveProcessCountInventoryValid
                || queue.DeclaredActiveProcessCount != queue.ProcessIds.Count)))
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.ProcessInventoryInvalid,
                "Unavailable");
        }
        // Reports the first queue with a bad group inventory, and uses its specific detail when
        // one was recorded.
        var invalidUrlGroups = requestQueues.FirstOrDefault(queue => !queue.UrlGroupInventoryValid);
        if (invalidUrlGroups is not null)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                invalidUrlGroups.UrlGroupInventoryDetail
                    is not HttpSysRequestQueueAttributionDetail.None
                    ? invalidUrlGroups.UrlGroupInventoryDetail
                    : HttpSysRequestQueueAttributionDetail.UrlGroupInventoryInvalid,
                "Unavailable");
        }
        // Every URL-scheme token in the document must have parsed as a prefix; a token the prefix
        // parser rejected makes the counts differ.
        if (documentUrlPrefixTokenCount != queueWideUrlPrefixes.Length)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.DocumentUrlSchemeTokenMismatch,
                "Unavailable");
        }
        // The registered-URL counts declared by all groups must add up to the document-wide prefix
        // count.
        if (totalRegisteredUrlCount != queueWideUrlPrefixes.Length)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.RegisteredUrlCountMismatch,
                "Unavailable");
        }
        // Port-80 prefixes found per queue must equal those found document-wide. This catches a
        // port-80 prefix lying outside every queue block.
        if (requestQueues.Sum(queue => queue.AllPort80Prefixes.Length) != port80Prefixes.Length)
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.Port80InventoryCountMismatch,
                "Unavailable");
        }
        // Routing cannot be judged when a queue holding port 80, or one of its port-80 groups, has
        // an unknown state.
        if (requestQueues.Any(queue =>
            queue.AllPort80Prefixes.Length > 0
            && (!queue.StateKnown || !queue.Port80UrlGroupStatesKnown)))
        {
            return new HttpSysRequestQueueAttributionResult(
                HttpSysRequestQueueAttributionStatus.MalformedInventory,
                HttpSysRequestQueueAttributionDetail.Port80StateUnknown,
                "Unavailable");
        }
        var activeRequestQueues = requestQueues
            .Where(queue => queue.Active)
            .ToArray();
        // Counts active queues that have at least one port-80 prefix in an active group, not
        // individual groups.
        var activeUrlGroupCount = activeRequestQueues.Count(queue => queue.ActivePort80Prefixes.Length > 0);
        // Computed only after all structural checks pass, so every result from here on carries the
        // bounded summary instead of "Unavailable".
        var boundedRoutingEvidence = SummarizeActivePort80RoutingEvidence(requestQueues, serviceProcessId);
        activePort80RoutingEvidence = boundedRoutingEvidence;
        // Attaches the same evidence string to every classification below.
        HttpSysRequestQueueAttributionResult Classify(
            HttpSysRequestQueueAttributionStatus status,
            HttpSysRequestQueueAttributionDetail detail)
        {
            return new HttpSysRequestQueueAttributionResult(
                status,
                detail,
                boundedRoutingEvidence);
        }
        // A second active queue holding port-80 prefixes, or an active queue with several active
        // processes, means port-80 routing is shared. This is reported as foreign before loopback filtering,
        // so a non-loopback prefix beside the service's own still blocks attribution.
        if (activeUrlGroupCount > 1
            || activeRequestQueues.Any(queue => queue.ActiveProcessIds.Count > 1))
        {
            return Classify(
                HttpSysRequestQueueAttributionStatus.ForeignPort80Prefix,
                HttpSysRequestQueueAttributionDetail.None);
        }

        // Considers only port-80 prefixes of active groups in active queues, filtered by the
        // expected-loopback test.
        var activeLoopbackPrefixes = activeRequestQueues
            .SelectMany(queue => queue.ActivePort80Prefixes)
            .Where(IsExpectedLoopbackPrefix)
            .ToArray();
        // Here serviceProcessId is 0, so no result in this branch depends on matching a process.
        if (reservationOnly)
        {
            // Past the shared-routing check, at most one active queue has port-80 prefixes, so
            // this branch looks at a single queue.
            if (activeLoopbackPrefixes.Length > 0)
            {
                var activeLoopbackQueues = activeRequestQueues
                    .Where(queue => queue.ActivePort80Prefixes.Any(IsExpectedLoopbackPrefix))
                    .ToArray();
                var reservationLoopbackPrefixes = activeLoopbackQueues.Length == 1
                    ? activeLoopbackQueues[0].ActivePort80Prefixes
                        .Where(IsExpectedLoopbackPrefix)
                        .ToArray()
                    : [];
                // Exact means one queue, at most one listed process, no case-insensitive duplicate
                // prefixes, and either a single prefix or an exact pair. For example, the same URL
                // listed twice with different casing is not exact.
                var reservationPrefixesAreExact = activeLoopbackQueues.Length == 1
                    && activeLoopbackQueues[0].ProcessIds.Count <= 1
                    && reservationLoopbackPrefixes.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                        == reservationLoopbackPrefixes.Length
                    && (reservationLoopbackPrefixes.Length == 1
                        || HasExactLoopbackPrefixPair(reservationLoopbackPrefixes));
                // An exact active loopback binding is reported as NotVisible rather than
                // ReservationOnlyProtected.
                if (reservationPrefixesAreExact)
                {
                    return Classify(
                        HttpSysRequestQueueAttributionStatus.NotVisible,
                        HttpSysRequestQueueAttributionDetail.None);
                }
                // A loopback set that is not exact and not a valid pair is malformed; a valid pair
                // that failed the exactness test is a process mismatch.
                if (!HasExactLoopbackPrefixPair(activeLoopbackPrefixes))
                {
                    return Classify(
                        HttpSysRequestQueueAttributionStatus.MalformedInventory,
                        HttpSysRequestQueueAttributionDetail.ActiveLoopbackInventoryInvalid);
                }
                return Classify(
                    HttpSysRequestQueueAttributionStatus.ProcessMismatch,
                    HttpSysRequestQueueAttributionDetail.None);
            }
            // With no active loopback prefix, protection is claimed only when exactly one active
            // queue holds port-80 prefixes; zero means nothing is bound.
            if (activeUrlGroupCount != 1)
            {
                return Classify(
                    HttpSysRequestQueueAttributionStatus.NotVisible,
                    HttpSysRequestQueueAttributionDetail.None);
            }
            return Classify(
                HttpSysRequestQueueAttributionStatus.ReservationOnlyProtected,
                HttpSysRequestQueueAttributionDetail.None);
        }
        // Evaluated once before the branches, because several of the outcomes below depend on it.
        var activeLoopbackOwnerMatches = activeRequestQueues.Any(queue =>
            IsCurrentServiceOwner(
                queue,
                serviceProcessId));
        // No active loopback prefix means nothing on port 80 can be attributed to the service.
        if (activeLoopbackPrefixes.Length == 0)
        {
            return Classify(
                HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None);
        }
        // A single loopback prefix is never attributed; the outcome depends only on whether an
        // active queue counts as the service's own.
        if (activeLoopbackPrefixes.Length == 1)
        {
            return Classify(
                activeLoopbackOwnerMatches
                    ? HttpSysRequestQueueAttributionStatus.ForeignPort80Prefix
                    : HttpSysRequestQueueAttributionStatus.NotVisible,
                HttpSysRequestQueueAttributionDetail.None);
        }
        // More than one prefix that does not form the exact pair is reported as foreign when the
        // service owns a queue, and as malformed when it does not.
        if (!HasExactLoopbackPrefixPair(activeLoopbackPrefixes))
        {
            return activeLoopbackOwnerMatches
                ? Classify(
                    HttpSysRequestQueueAttributionStatus.ForeignPort80Prefix,
                    HttpSysRequestQueueAttributionDetail.None)
                : Classify(
                    HttpSysRequestQueueAttributionStatus.MalformedInventory,
                    HttpSysRequestQueueAttributionDetail.ActiveLoopbackInventoryInvalid);
        }
        // Attribution requires an active queue whose port-80 group state is "Active" and whose
        // only process id is the service's process.
        if (!activeRequestQueues.Any(queue =>
            string.Equals(
                queue.Port80UrlGroupState,
                "Active",
                StringComparison.OrdinalIgnoreCase)
            && queue.ProcessIds.Count == 1
            && queue.ProcessIds.Single() == serviceProcessId))
        {
            return Classify(
                HttpSysRequestQueueAttributionStatus.ProcessMismatch,
                HttpSysRequestQueueAttributionDetail.None);
        }
        return Classify(
            HttpSysRequestQueueAttributionStatus.Attributed,
            HttpSysRequestQueueAttributionDetail.None);
    }

    /// <summary>
    /// Builds a compact, deterministic description of active port-80 routing, shaped as
    /// "shape=count" entries. Any prefix that cannot be classified, or any limit that is exceeded,
    /// collapses the whole result to "AmbiguousOrOverflow".
    /// </summary>
    private static string SummarizeActivePort80RoutingEvidence(
        IReadOnlyCollection<HttpSysRequestQueueEvidence> queues,
        int serviceProcessId)
    {
        // These caps keep the evidence string small: at most 8 distinct shapes, 32 prefixes and
        // 512 characters.
        const int maxClassifiedShapes = 8;
        const int maxActivePort80Prefixes = 32;
        const int maxOutputCharacters = 512;

        var classifiedShapes = new Dictionary<HttpSysActivePort80RoutingShape, int>();
        var activePort80PrefixCount = 0;
        // Inactive queues contribute nothing. Every prefix in an active queue shares the owner
        // class computed from that queue's process ids.
        foreach (var queue in queues.Where(queue => queue.Active))
        {
            var ownerClass = ClassifyHttpSysOwner(queue.ProcessIds, serviceProcessId);
            foreach (var prefix in queue.ActivePort80Prefixes)
            {
                activePort80PrefixCount++;
                // The check runs on the 33rd prefix, so exactly 32 prefixes are still summarized.
                if (activePort80PrefixCount > maxActivePort80Prefixes)
                {
                    return "AmbiguousOrOverflow";
                }

                if (!TryClassifyActivePort80RoutingPrefix(prefix, ownerClass, out var shape))
                {
                    return "AmbiguousOrOverflow";
                }

                // Counts prefixes per shape. For example, two prefixes with an identical shape
                // produce a single entry ending in "=2".
                classifiedShapes[shape] = classifiedShapes.GetValueOrDefault(shape) + 1;
                if (classifiedShapes.Count > maxClassifiedShapes)
                {
                    return "AmbiguousOrOverflow";
                }
            }
        }

        if (classifiedShapes.Count == 0)
        {
            return "None";
        }

        // Entries are sorted ordinally by their formatted shape, so the output does not depend on
        // dictionary order.
        var encoded = string.Join(
            ",",
            classifiedShapes
                .OrderBy(entry => FormatActivePort80RoutingShape(entry.Key), StringComparer.Ordinal)
                .Select(entry => $"{FormatActivePort80RoutingShape(entry.Key)}={entry.Value}"));
        // The length cap applies to the finished string, so many long shape names can still
        // overflow even under the shape limit.
        return encoded.Length > maxOutputCharacters ? "AmbiguousOrOverflow" : encoded;
    }

    /// <summary>
    /// Buckets a queue by how its process list relates to the service's process id.
    /// </summary>
    private static HttpSysActivePort80OwnerClass ClassifyHttpSysOwner(
        IReadOnlyCollection<int> processIds,
        int serviceProcessId)
    {
        if (processIds.Count == 0)
        {
            return HttpSysActivePort80OwnerClass.Unattached;
        }
        // With process id 0, as in reservation-only mode, any queue that has processes is
        // classified as Foreign.
        if (serviceProcessId <= 0 || !processIds.Contains(serviceProcessId))
        {
            return HttpSysActivePort80OwnerClass.Foreign;
        }

        // For example, process ids {1200, 3400} with service id 1200 give ServiceShared, while
        // {1200} alone gives ServiceExclusive.
        return processIds.Count == 1
            ? HttpSysActivePort80OwnerClass.ServiceExclusive
            : HttpSysActivePort80OwnerClass.ServiceShared;
    }

    /// <summary>
    /// Joins the six shape fields with slashes. This form is both the sort key and the visible
    /// label in the summary.
    /// </summary>
    private static string FormatActivePort80RoutingShape(HttpSysActivePort80RoutingShape shape)
    {
        return $"{shape.Owner}/{shape.Scheme}/{shape.Form}/{shape.PrimaryHost}/{shape.Binding}/{shape.Path}";
    }

    /// <summary>
    /// Counts leading whitespace, with a space as 1 and a tab as 4, and stops at the first other
    /// character. For example, a tab followed by two spaces gives 6, which lets tab- and
    /// space-indented headers be compared.
    /// </summary>
    private static int LeadingIndent(string line)
    {
        var indent = 0;
        foreach (var character in line)
        {
            if (character == ' ')
            {
                indent++;
                continue;
            }
            if (character == '\t')
            {
                indent += 4;
                continue;
            }
            break;
        }
        return indent;
    }
}
