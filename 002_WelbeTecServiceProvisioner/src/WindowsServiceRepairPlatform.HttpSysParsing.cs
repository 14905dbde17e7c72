/*
 * Parses line-oriented text reports of request queues into the process IDs attached to a queue,
 * per-URL-group evidence and shape classifications of URL prefixes. ExtractRequestQueueProcessIds
 * and ExtractHttpSysUrlGroups work over the same queue lines. Both use TryExtractHttpSysLabelValue
 * and IsHttpSysLabelCandidate to tell well-formed labels from lines that only look like a label.
 * Any mismatch between those two counts marks the data invalid rather than being guessed around.
 * The port-80 and rejected-prefix classifiers stand alone and take single prefix strings. Every
 * member is static and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Accepts process IDs in one of three forms: "Process ID:" lines, a "Process IDs:" list of
    /// bare IDs, or a "Processes:" block of "ID: n, image: path" rows. The set is returned even
    /// when inventoryValid is false. The active-process count is reported through its own flag and
    /// never touches inventoryValid.
    /// </summary>
    private static HashSet<int> ExtractRequestQueueProcessIds(
        IEnumerable<string> lines,
        out bool inventoryValid,
        out int? declaredActiveProcessCount,
        out bool activeProcessCountInventoryValid)
    {
        // The lines are materialized once because they are enumerated many times below.
        var queueLines = lines.ToArray();
        // Exact header lines are counted separately from label candidates, so a variant such as
        // "Process IDs: 4" counts as a candidate but not as a header, and the counts differ.
        var pluralProcessIdLabelCount = queueLines.Count(line => line.Trim().Equals("Process IDs:", StringComparison.OrdinalIgnoreCase));
        var pluralVerboseLabelCount = queueLines.Count(line => line.Trim().Equals("Processes:", StringComparison.OrdinalIgnoreCase));
        var pluralProcessIdCandidates = queueLines.Count(line => IsHttpSysLabelCandidate(line, "Process IDs"));
        var pluralVerboseCandidates = queueLines.Count(line => IsHttpSysLabelCandidate(line, "Processes"));
        // A "Process IDs" line is not a candidate for "Process ID", because the character after
        // the label must be a space, tab or colon.
        var singularProcessIdCandidates = queueLines.Where(line => IsHttpSysLabelCandidate(line, "Process ID")).ToArray();
        var singularProcessIds = new HashSet<int>();
        // All stops at the first failure. A duplicate ID makes HashSet.Add return false and so
        // fails the check. With no singular lines the result is true.
        var singularProcessIdsValid = singularProcessIdCandidates.All(line =>
            TryExtractHttpSysLabelValue(line, "Process ID", out var value) &&
            TryParseBoundedHttpSysProcessId(value, out var processId) &&
            singularProcessIds.Add(processId));
        // At most one form may appear. Several "Process ID:" lines count as one form, but one
        // "Process IDs:" header plus one "Process ID: 4" line gives 1 + 0 + 1 = 2, which is
        // invalid.
        inventoryValid = pluralProcessIdCandidates == pluralProcessIdLabelCount &&
                         pluralVerboseCandidates == pluralVerboseLabelCount &&
                         pluralProcessIdLabelCount + pluralVerboseLabelCount + (singularProcessIdCandidates.Length > 0 ? 1 : 0) <= 1 &&
                         singularProcessIdsValid;
        // The controller line is optional. If present, there must be only one and it must hold a
        // bounded positive ID. Its ID is checked but not added to the returned set.
        var controllerProcessIds = queueLines.Where(line => IsHttpSysLabelCandidate(line, "Controller process ID")).ToArray();
        var controllerProcessIdsValid = controllerProcessIds.Length <= 1 &&
                                        controllerProcessIds.All(line =>
                                            TryExtractHttpSysLabelValue(line, "Controller process ID", out var value) &&
                                            TryParseBoundedHttpSysProcessId(value, out _));
        inventoryValid &= controllerProcessIdsValid;
        var activeProcessCountCandidates = queueLines.Where(line => IsHttpSysLabelCandidate(line, "Number of active processes attached")).ToArray();
        declaredActiveProcessCount = null;
        var activeProcessCountValue = 0;
        // The count needs exactly one well-formed line. A missing line, a duplicate line or a
        // non-numeric value leaves declaredActiveProcessCount null and the flag false.
        activeProcessCountInventoryValid = activeProcessCountCandidates.Length == 1 &&
                                           TryExtractHttpSysLabelValue(activeProcessCountCandidates[0], "Number of active processes attached", out var activeProcessCountValueText) &&
                                           TryParseBoundedHttpSysCount(activeProcessCountValueText, out activeProcessCountValue);
        if (activeProcessCountInventoryValid)
        {
            declaredActiveProcessCount = activeProcessCountValue;
        }
        // The set is seeded with the singular IDs so that a repeat of one of them in a later
        // section is caught as a duplicate.
        var activeProcessIds = new HashSet<int>(singularProcessIds);
        // The two section flags are never true together. Each header line switches to its own mode
        // and clears the other.
        var inPluralProcessIds = false;
        var inPluralVerboseProcesses = false;
        foreach (var rawLine in queueLines)
        {
            var line = rawLine.Trim();
            if (line.Equals("Process IDs:", StringComparison.OrdinalIgnoreCase))
            {
                inPluralProcessIds = true;
                inPluralVerboseProcesses = false;
                continue;
            }
            if (line.Equals("Processes:", StringComparison.OrdinalIgnoreCase))
            {
                inPluralProcessIds = false;
                inPluralVerboseProcesses = true;
                continue;
            }
            // Inside a "Process IDs:" list, every line that parses as an ID is added, and a
            // repeated ID invalidates the inventory.
            if (inPluralProcessIds && TryParseBoundedHttpSysProcessId(line, out var pluralProcessId))
            {
                if (pluralProcessId <= 0 || !activeProcessIds.Add(pluralProcessId))
                {
                    inventoryValid = false;
                }
                continue;
            }
            // The first non-blank line that is not an ID ends the list. Blank lines keep the list
            // open. Only a "Controller process ID:" line may end the list without invalidating.
            if (inPluralProcessIds && line.Length > 0)
            {
                inPluralProcessIds = false;
                if (!line.StartsWith("Controller process ID:", StringComparison.OrdinalIgnoreCase))
                {
                    inventoryValid = false;
                }
            }
            // The verbose section is never closed by other lines, only by a "Process IDs:" header.
            // Unrelated lines inside it are ignored.
            if (inPluralVerboseProcesses && TryExtractVerboseHttpSysProcessId(line, out var verboseProcessId))
            {
                if (!activeProcessIds.Add(verboseProcessId))
                {
                    inventoryValid = false;
                }
            }
            else if (inPluralVerboseProcesses && IsHttpSysLabelCandidate(line, "ID"))
            {
                inventoryValid = false;
            }
        }
        return activeProcessIds;
    }

    /// <summary>
    /// Accepts only plain decimal text after trimming spaces and tabs. The rules are: 1 to 10
    /// digits, no sign, and no leading zero, so "0" and "042" fail. int.TryParse rejects values
    /// above int.MaxValue, so "4294967295" fails.
    /// </summary>
    private static bool TryParseBoundedHttpSysProcessId(string value, out int processId)
    {
        processId = 0;
        var text = value.Trim(' ', '\t');
        if (text.Length is 0 or > 10 ||
            text[0] < '1' || text[0] > '9' ||
            !text.Skip(1).All(character => character is >= '0' and <= '9') ||
            !int.TryParse(text, out processId))
        {
            return false;
        }
        return processId > 0;
    }

    /// <summary>
    /// Unlike process IDs, counts may be zero and may have leading zeros, so "007" yields 7. Signs,
    /// spaces inside the value and more than 10 digits are rejected.
    /// </summary>
    private static bool TryParseBoundedHttpSysCount(string value, out int count)
    {
        count = 0;
        var text = value.Trim(' ', '\t');
        return text.Length is > 0 and <= 10 &&
               text.All(character => character is >= '0' and <= '9') &&
               int.TryParse(text, out count);
    }

    /// <summary>
    /// Expects the form "ID: &lt;pid&gt;, image: &lt;path&gt;". For "ID: 1234, image: C:\a.exe",
    /// the candidate is "1234" and the remainder is "image: C:\a.exe", giving 1234.
    /// </summary>
    private static bool TryExtractVerboseHttpSysProcessId(string line, out int processId)
    {
        processId = 0;
        if (!TryExtractHttpSysLabelValue(line.Trim(), "ID", out var suffix))
        {
            return false;
        }
        var comma = suffix.IndexOf(',');
        // A comma at index 0 means the ID text is empty, so the line is rejected.
        if (comma <= 0)
        {
            return false;
        }
        var candidate = suffix[..comma].Trim(' ', '\t');
        var remainder = suffix[(comma + 1)..].TrimStart(' ', '\t');
        // The image label must follow the comma, and a path that is empty or only whitespace
        // rejects the row.
        if (!remainder.StartsWith("image", StringComparison.OrdinalIgnoreCase) ||
            !TryExtractHttpSysLabelValue(remainder, "image", out var imagePath) ||
            string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }
        return TryParseBoundedHttpSysProcessId(candidate, out processId);
    }

    /// <summary>
    /// Splits the queue lines into segments, one per "URL group ID:" header. Each segment runs from
    /// its header to the next header or to the end of the input. It returns one evidence record per
    /// group, or none when no header exists.
    /// </summary>
    private static HttpSysUrlGroupEvidence[] ExtractHttpSysUrlGroups(string[] queueLines)
    {
        var allUrlGroupHeaders = queueLines
            .Select((line, index) => new { Line = line, Index = index, Indent = LeadingIndent(line) })
            .Where(entry => queueLines[entry.Index].TrimStart().StartsWith("URL group ID:", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (allUrlGroupHeaders.Length == 0)
        {
            return Array.Empty<HttpSysUrlGroupEvidence>();
        }
        // All headers must sit at the same, smallest indent as measured by LeadingIndent. A single
        // deeper header makes the whole result one Invalid record.
        var groupIndent = allUrlGroupHeaders.Min(entry => entry.Indent);
        var urlGroupHeaders = allUrlGroupHeaders.Where(entry => entry.Indent == groupIndent).ToArray();
        if (urlGroupHeaders.Length != allUrlGroupHeaders.Length)
        {
            return new[] { HttpSysUrlGroupEvidence.Invalid(HttpSysRequestQueueAttributionDetail.UrlGroupHeaderIndentInvalid) };
        }
        var groups = new List<HttpSysUrlGroupEvidence>();
        for (var groupIndex = 0; groupIndex < urlGroupHeaders.Length; groupIndex++)
        {
            var startIndex = urlGroupHeaders[groupIndex].Index;
            var endIndex = groupIndex + 1 < urlGroupHeaders.Length ? urlGroupHeaders[groupIndex + 1].Index : queueLines.Length;
            var segment = queueLines[startIndex..endIndex];
            // The search starts at index 1 to skip the header. The group's own head ends at the
            // first queue, properties, count, URL list or server-session line, so a later "State:"
            // line in the segment is not read as the group's state.
            var urlGroupEnd = Array.FindIndex(segment, 1, line =>
            {
                var trimmed = line.TrimStart();
                return TryExtractHttpSysLabelValue(line, "Request queue name", out _) ||
                       trimmed.StartsWith("Properties:", StringComparison.OrdinalIgnoreCase) ||
                       TryExtractHttpSysLabelValue(line, "Number of registered URLs", out _) ||
                       TryExtractHttpSysLabelValue(line, "Registered URLs", out _) ||
                       trimmed.StartsWith("Server session ID:", StringComparison.OrdinalIgnoreCase);
            });
            if (urlGroupEnd < 0)
            {
                urlGroupEnd = segment.Length;
            }
            var urlGroupLines = segment[..urlGroupEnd];
            // Only the group head is searched for state, while the counts and URLs below are taken
            // from the whole segment.
            var state = ExtractHttpSysState(urlGroupLines);
            // Candidates are compared with the lines whose label value actually parses. For
            // example, a bare "Registered URLs" line with no colon is a candidate without a value,
            // which makes schemaValid false.
            var declaredCountLabels = segment.Where(line => IsHttpSysLabelCandidate(line, "Number of registered URLs")).ToArray();
            var declaredCountLabelValues = declaredCountLabels.Where(line => TryExtractHttpSysLabelValue(line, "Number of registered URLs", out _)).ToArray();
            var registeredHeaders = segment
                .Select((line, index) => new { Line = line, Index = index })
                .Where(entry => IsExactHttpSysLabel(entry.Line, "Registered URLs"))
                .ToArray();
            var registeredHeaderCandidates = segment.Where(line => IsHttpSysLabelCandidate(line, "Registered URLs")).ToArray();
            var registeredHeaderValues = registeredHeaderCandidates.Where(line => TryExtractHttpSysLabelValue(line, "Registered URLs", out _)).ToArray();
            // registeredUrls holds only prefixes that TryGetUrlPrefixPort accepts, while the token
            // count counts every scheme occurrence. The two differ when URL-like text fails to
            // parse.
            var registeredUrls = ExtractUrlPrefixes(segment);
            var urlSchemeTokenCount = CountHttpSysUrlSchemeTokens(segment);
            var schemaValid = declaredCountLabels.Length == declaredCountLabelValues.Length &&
                              registeredHeaderCandidates.Length == registeredHeaderValues.Length &&
                              registeredHeaderValues.Length == registeredHeaders.Length;
            // A group with no count line, at most one empty header and no URL text anywhere is
            // accepted as an empty group without needing a declared count.
            var zeroValidUrlGroup = schemaValid &&
                                    declaredCountLabelValues.Length == 0 &&
                                    registeredHeaders.Length <= 1 &&
                                    registeredUrls.Length == 0 &&
                                    urlSchemeTokenCount == 0;
            // The declared count is null when the count line is missing, repeated or non-numeric.
            var declaredCount = declaredCountLabelValues.Length == 1 && TryParseHttpSysDeclaredUrlCount(declaredCountLabelValues[0], out var parsedDeclared)
                ? (int?)parsedDeclared
                : null;
            // The first failing check sets the detail, so the order of these branches decides
            // which reason is reported.
            var rejectionDetail = HttpSysRequestQueueAttributionDetail.None;
            if (!schemaValid)
            {
                rejectionDetail = HttpSysRequestQueueAttributionDetail.UrlGroupLabelShapeInvalid;
            }
            else if (registeredHeaders.Length > 1)
            {
                rejectionDetail = HttpSysRequestQueueAttributionDetail.UrlGroupRegisteredHeaderInvalid;
            }
            else if (!zeroValidUrlGroup && (declaredCount is null or < 0 or > HttpSysMaximumUrlPrefixes))
            {
                rejectionDetail = HttpSysRequestQueueAttributionDetail.UrlGroupDeclaredCountInvalid;
            }
            else if (!zeroValidUrlGroup && urlSchemeTokenCount != registeredUrls.Length)
            {
                rejectionDetail = HttpSysRequestQueueAttributionDetail.UrlGroupSchemeTokenMismatch;
            }
            string[] acceptedRegisteredUrls = Array.Empty<string>();
            var schemaCountBoundsValid = schemaValid && declaredCount is not null and >= 0 and <= HttpSysMaximumUrlPrefixes && registeredHeaders.Length <= 1;
            // The group is mechanically valid when it is an empty group, or when its schema and
            // count bounds hold and every scheme token parsed as a prefix.
            var mechanicalValid = zeroValidUrlGroup || (schemaCountBoundsValid && urlSchemeTokenCount == registeredUrls.Length);
            if (mechanicalValid && registeredHeaders.Length == 1)
            {
                var rows = new List<string>();
                // Rows are read directly after the header and stop at the first line that is not a
                // single whitespace-free prefix, including a blank line.
                for (var rowIndex = registeredHeaders[0].Index + 1; rowIndex < segment.Length; rowIndex++)
                {
                    if (!TryExtractUrlPrefixLine(segment[rowIndex], out var row))
                    {
                        break;
                    }
                    rows.Add(row);
                }
                acceptedRegisteredUrls = rows.ToArray();
            }
            // Example: the declared count is 2 and two rows follow the header, but a third prefix
            // appears later in the segment after a blank line. registeredUrls is then 3, not 2, so
            // the group fails with a count mismatch even though the token count matched.
            if (mechanicalValid && !zeroValidUrlGroup)
            {
                // With no header, acceptedRegisteredUrls is empty, so a non-empty group is valid
                // here only when the declared count is 0 and no prefixes were found.
                mechanicalValid = acceptedRegisteredUrls.Length == declaredCount && registeredUrls.Length == acceptedRegisteredUrls.Length;
                if (!mechanicalValid && rejectionDetail == HttpSysRequestQueueAttributionDetail.None)
                {
                    rejectionDetail = HttpSysRequestQueueAttributionDetail.UrlGroupRegisteredCountMismatch;
                }
            }
            // Port-80 prefixes are drawn only from rows accepted under the header, never from URLs
            // found elsewhere in the segment.
            var acceptedPort80 = acceptedRegisteredUrls.Where(prefix => TryGetUrlPrefixPort(prefix, out var port) && port == 80).ToArray();
            // A rejection detail is kept only for invalid groups. An Unknown state yields a group
            // that is neither active nor known.
            groups.Add(new HttpSysUrlGroupEvidence(
                state == HttpSysObjectState.Active,
                state != HttpSysObjectState.Unknown,
                mechanicalValid,
                mechanicalValid ? HttpSysRequestQueueAttributionDetail.None : rejectionDetail,
                acceptedRegisteredUrls.Length,
                acceptedPort80));
        }
        return groups.ToArray();
    }

    /// <summary>
    /// Exactly one "State:" line is required. Zero or several such lines, or any value other than
    /// exactly Active or Inactive after trimming, gives Unknown.
    /// </summary>
    private static HttpSysObjectState ExtractHttpSysState(IEnumerable<string> lines)
    {
        var states = lines.Select(line => line.Trim()).Where(line => line.StartsWith("State:", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (states.Length != 1)
        {
            return HttpSysObjectState.Unknown;
        }
        if (states[0].Equals("State: Active", StringComparison.OrdinalIgnoreCase))
        {
            return HttpSysObjectState.Active;
        }
        if (states[0].Equals("State: Inactive", StringComparison.OrdinalIgnoreCase))
        {
            return HttpSysObjectState.Inactive;
        }
        return HttpSysObjectState.Unknown;
    }

    /// <summary>
    /// The label match ignores case. Spaces or tabs may sit between the label and the colon. The
    /// value is returned untrimmed, so "  Process ID : 42" yields " 42". "Process IDs: 4" fails for
    /// label "Process ID" because 'S' follows the label instead of a colon.
    /// </summary>
    private static bool TryExtractHttpSysLabelValue(string line, string label, out string value)
    {
        value = string.Empty;
        var trimmed = line.TrimStart(' ', '\t');
        if (!trimmed.StartsWith(label, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var index = label.Length;
        while (index < trimmed.Length && (trimmed[index] == '\t' || trimmed[index] == ' '))
        {
            index++;
        }
        if (index >= trimmed.Length || trimmed[index] != ':')
        {
            return false;
        }
        value = trimmed[(index + 1)..];
        return true;
    }

    /// <summary>
    /// True for a header line whose value is empty or only spaces and tabs, such as "Registered
    /// URLs:".
    /// </summary>
    private static bool IsExactHttpSysLabel(string line, string label) =>
        TryExtractHttpSysLabelValue(line, label, out var value) && value.Trim(' ', '\t').Length == 0;

    /// <summary>
    /// A line is a candidate when it starts with the label followed by the end of the line, a
    /// space, a tab or a colon, whether or not a valid colon follows. Callers use this to spot
    /// malformed variants of a label.
    /// </summary>
    private static bool IsHttpSysLabelCandidate(string line, string label)
    {
        var trimmed = line.TrimStart(' ', '\t');
        return trimmed.StartsWith(label, StringComparison.OrdinalIgnoreCase) &&
               (trimmed.Length == label.Length ||
                trimmed[label.Length] is '\t' or ' ' or ':');
    }

    /// <summary>
    /// Applies the same digit rules as TryParseBoundedHttpSysCount to the value of a "Number of
    /// registered URLs" line.
    /// </summary>
    private static bool TryParseHttpSysDeclaredUrlCount(string line, out int count)
    {
        count = 0;
        if (!TryExtractHttpSysLabelValue(line, "Number of registered URLs", out var rawCount))
        {
            return false;
        }
        var text = rawCount.Trim(' ', '\t');
        return text.Length is > 0 and <= 10 &&
               text.All(character => character is >= '0' and <= '9') &&
               int.TryParse(text, out count);
    }

    private static int CountHttpSysUrlSchemeTokens(IEnumerable<string> lines)
    {
        var count = 0;
        foreach (var line in lines)
        {
            if (TryExtractHttpSysLabelValue(line, "Request queue name", out _))
            {
                continue;
            }
            foreach (var scheme in new[] { "http://", "https://" })
            {
                var searchIndex = 0;
                while (searchIndex < line.Length)
                {
                    var found = line.IndexOf(scheme, searchIndex, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        break;
                    }
                    count++;
                    searchIndex = found + scheme.Length;
                }
            }
        }
        return count;
    }

    private static string[] ExtractUrlPrefixes(IEnumerable<string> lines)
    {
        var prefixes = new List<string>();
        foreach (var line in lines)
        {
            if (TryExtractHttpSysLabelValue(line, "Request queue name", out _))
            {
                continue;
            }
            foreach (var token in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var httpIndex = token.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
                var httpsIndex = token.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
                var schemeIndex = httpIndex >= 0 && httpsIndex >= 0 ? Math.Min(httpIndex, httpsIndex) : Math.Max(httpIndex, httpsIndex);
                if (schemeIndex >= 0)
                {
                    var prefix = token[schemeIndex..].Trim('"', '\'', '(', ')', ',', ';');
                    if (TryGetUrlPrefixPort(prefix, out _))
                    {
                        prefixes.Add(prefix);
                    }
                }
            }
        }
        return prefixes.ToArray();
    }

    /// <summary>
    /// A row qualifies only when the trimmed line is a single token that TryGetUrlPrefixPort
    /// accepts.
    /// </summary>
    private static bool TryExtractUrlPrefixLine(string line, out string prefix)
    {
        prefix = line.Trim();
        return prefix.Length > 0 && !prefix.Any(char.IsWhiteSpace) && TryGetUrlPrefixPort(prefix, out _);
    }

    /// <summary>
    /// Names the shape of a prefix that TryGetUrlPrefixPort rejected, so that known near-miss forms
    /// can be told apart from anything else. A prefix that the port parser accepts is reported as
    /// Accepted.
    /// </summary>
    internal static HttpSysRejectedUrlPrefixShape ClassifyRejectedHttpSysUrlPrefixShape(string prefix)
    {
        if (TryGetUrlPrefixPort(prefix, out _))
        {
            return HttpSysRejectedUrlPrefixShape.Accepted;
        }
        if (prefix.Length is 0 or > HttpSysMaximumUrlPrefixes)
        {
            return HttpSysRejectedUrlPrefixShape.Other;
        }
        if (prefix.Any(char.IsWhiteSpace))
        {
            return HttpSysRejectedUrlPrefixShape.Whitespace;
        }
        // The scheme must be http or https, ignoring case. The authority must be non-empty and end
        // at a '/'. A prefix with no '/' after the authority has its own class.
        var schemeEnd = prefix.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0)
        {
            return HttpSysRejectedUrlPrefixShape.Other;
        }
        var scheme = prefix[..schemeEnd];
        if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            !scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            return HttpSysRejectedUrlPrefixShape.Other;
        }
        var authorityStart = schemeEnd + "://".Length;
        var pathSeparator = prefix.IndexOf('/', authorityStart);
        if (pathSeparator < 0)
        {
            return HttpSysRejectedUrlPrefixShape.MissingPathSeparator;
        }
        if (pathSeparator == authorityStart)
        {
            return HttpSysRejectedUrlPrefixShape.Other;
        }
        var authority = prefix[authorityStart..pathSeparator];
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            var bracketEnd = authority.IndexOf(']');
            if (bracketEnd <= 1)
            {
                return HttpSysRejectedUrlPrefixShape.Other;
            }
            var bracketedAddress = authority[1..bracketEnd];
            var portSuffix = authority[(bracketEnd + 1)..];
            if (TryClassifyNumericIpv6ScopeIdentifier(bracketedAddress, out var bracketedScope) &&
                TryParseHttpSysPortSuffix(portSuffix, out _))
            {
                return bracketedScope == HttpSysIpv6ScopeSyntax.NumericDigitsStarting25
                    ? HttpSysRejectedUrlPrefixShape.StandardScopedIpv6NumericDigitsStarting25
                    : HttpSysRejectedUrlPrefixShape.StandardScopedIpv6Numeric;
            }
            if (bracketedAddress.Contains('.') &&
                IPAddress.TryParse(bracketedAddress, out var embeddedAddress) &&
                embeddedAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 &&
                TryParseHttpSysPortSuffix(portSuffix, out _))
            {
                return HttpSysRejectedUrlPrefixShape.StandardIpv4EmbeddedIpv6;
            }
            return HttpSysRejectedUrlPrefixShape.Other;
        }
        // A leading colon means an empty primary host followed by a port and a binding. The shape
        // is named only when both the split and the binding check succeed.
        if (authority.StartsWith(":", StringComparison.Ordinal))
        {
            if (!TrySplitHttpSysPortAndBinding(authority, out _, out var emptyPrimaryBinding) ||
                !IsValidHttpSysBindingCandidate(emptyPrimaryBinding))
            {
                return HttpSysRejectedUrlPrefixShape.Other;
            }
            return HttpSysRejectedUrlPrefixShape.ExtendedEmptyPrimaryHost;
        }
        // Handles the host:port:binding form, where the port must be non-empty. For
        // "+:80:fe80::1", the colons fall at indexes 1 and 4 and the binding is "fe80::1". That
        // binding is an unbracketed IPv6 binding, provided the host and port checks pass.
        var firstColon = authority.IndexOf(':');
        var secondColon = firstColon < 0 ? -1 : authority.IndexOf(':', firstColon + 1);
        if (secondColon > firstColon + 1 &&
            IsValidHttpSysPrimaryHostCandidate(authority[..firstColon]) &&
            TryParseHttpSysPort(authority[(firstColon + 1)..secondColon], out _))
        {
            var binding = authority[(secondColon + 1)..];
            if (binding.StartsWith("[", StringComparison.Ordinal) &&
                binding.EndsWith("]", StringComparison.Ordinal) &&
                binding.Length > 2)
            {
                var bracketedBinding = binding[1..^1];
                if (TryClassifyNumericIpv6ScopeIdentifier(bracketedBinding, out var extendedScope))
                {
                    return extendedScope == HttpSysIpv6ScopeSyntax.NumericDigitsStarting25
                        ? HttpSysRejectedUrlPrefixShape.ExtendedScopedIpv6NumericDigitsStarting25
                        : HttpSysRejectedUrlPrefixShape.ExtendedScopedIpv6Numeric;
                }
            }
            if (!binding.StartsWith("[", StringComparison.Ordinal) &&
                binding.Contains(':') &&
                IPAddress.TryParse(binding, out var unbracketedAddress) &&
                unbracketedAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return HttpSysRejectedUrlPrefixShape.ExtendedUnbracketedIpv6Binding;
            }
        }
        return HttpSysRejectedUrlPrefixShape.Other;
    }

    /// <summary>
    /// Succeeds only for prefixes whose parsed port is 80. It records the owner, scheme, standard
    /// or extended form, primary host class, binding address class, and whether the path is the
    /// root.
    /// </summary>
    internal static bool TryClassifyActivePort80RoutingPrefix(
        string prefix,
        HttpSysActivePort80OwnerClass owner,
        out HttpSysActivePort80RoutingShape shape)
    {
        shape = default;
        if (!TryGetUrlPrefixPort(prefix, out var port) || port != 80)
        {
            return false;
        }
        var schemeEnd = prefix.IndexOf("://", StringComparison.Ordinal);
        var authorityStart = schemeEnd + "://".Length;
        var pathSeparator = prefix.IndexOf('/', authorityStart);
        if (schemeEnd <= 0 || pathSeparator <= authorityStart)
        {
            return false;
        }
        // Any scheme other than http is recorded as Https.
        var scheme = prefix[..schemeEnd].Equals("http", StringComparison.OrdinalIgnoreCase)
            ? HttpSysActivePort80Scheme.Http
            : HttpSysActivePort80Scheme.Https;
        var authority = prefix[authorityStart..pathSeparator];
        var form = HttpSysActivePort80Form.Standard;
        var addressClass = HttpSysActivePort80AddressClass.None;
        string primaryHost;
        // For a bracketed host, the primary host is the text inside the brackets. The form becomes
        // Extended only when the text after ']' splits into a port and a binding.
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            var bracketEnd = authority.IndexOf(']');
            if (bracketEnd <= 1)
            {
                return false;
            }
            primaryHost = authority[1..bracketEnd];
            if (TrySplitHttpSysPortAndBinding(authority[(bracketEnd + 1)..], out _, out var binding))
            {
                form = HttpSysActivePort80Form.Extended;
                addressClass = ClassifyHttpSysAddress(binding, bracketsAllowed: true);
            }
        }
        else
        {
            var firstColon = authority.IndexOf(':');
            var secondColon = firstColon < 0 ? -1 : authority.IndexOf(':', firstColon + 1);
            if (firstColon > 0 && secondColon > firstColon + 1)
            {
                form = HttpSysActivePort80Form.Extended;
                primaryHost = authority[..firstColon];
                addressClass = ClassifyHttpSysAddress(authority[(secondColon + 1)..], bracketsAllowed: true);
            }
            else
            {
                var lastColon = authority.LastIndexOf(':');
                primaryHost = lastColon >= 0 ? authority[..lastColon] : authority;
            }
        }
        var primaryHostClass = ClassifyHttpSysPrimaryHost(primaryHost);
        shape = new HttpSysActivePort80RoutingShape(
            owner,
            scheme,
            form,
            primaryHostClass,
            addressClass,
            pathSeparator == prefix.Length - 1
                ? HttpSysActivePort80PathClass.Root
                : HttpSysActivePort80PathClass.NonRootNormalized);
        return true;
    }

    /// <summary>
    /// The literal "+" and "*" are wildcards. Other hosts are mapped from their address class, and
    /// anything that does not parse as an IP address becomes HostnameOrOther.
    /// </summary>
    private static HttpSysActivePort80PrimaryHostClass ClassifyHttpSysPrimaryHost(string host)
    {
        if (host.Equals("+", StringComparison.Ordinal))
        {
            return HttpSysActivePort80PrimaryHostClass.PlusWildcard;
        }
        if (host.Equals("*", StringComparison.Ordinal))
        {
            return HttpSysActivePort80PrimaryHostClass.StarWildcard;
        }
        return ClassifyHttpSysAddress(host, bracketsAllowed: false) switch
        {
            HttpSysActivePort80AddressClass.LoopbackIpv4 => HttpSysActivePort80PrimaryHostClass.LoopbackIpv4,
            HttpSysActivePort80AddressClass.LoopbackIpv6 => HttpSysActivePort80PrimaryHostClass.LoopbackIpv6,
            HttpSysActivePort80AddressClass.UnspecifiedIpv4 => HttpSysActivePort80PrimaryHostClass.UnspecifiedIpv4,
            HttpSysActivePort80AddressClass.UnspecifiedIpv6 => HttpSysActivePort80PrimaryHostClass.UnspecifiedIpv6,
            HttpSysActivePort80AddressClass.ConcreteNonLoopbackIpv4 => HttpSysActivePort80PrimaryHostClass.ConcreteNonLoopbackIpv4,
            HttpSysActivePort80AddressClass.ConcreteNonLoopbackIpv6 => HttpSysActivePort80PrimaryHostClass.ConcreteNonLoopbackIpv6,
            _ => HttpSysActivePort80PrimaryHostClass.HostnameOrOther
        };
    }

    private static HttpSysActivePort80AddressClass ClassifyHttpSysAddress(string rawAddress, bool bracketsAllowed)
    {
        var address = rawAddress;
        if (bracketsAllowed && rawAddress.StartsWith("[", StringComparison.Ordinal) &&
            rawAddress.EndsWith("]", StringComparison.Ordinal) && rawAddress.Length > 2)
        {
            address = rawAddress[1..^1];
        }
        if (!IPAddress.TryParse(address, out var parsed))
        {
            return HttpSysActivePort80AddressClass.Other;
        }
        if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            if (parsed.Equals(IPAddress.Any))
            {
                return HttpSysActivePort80AddressClass.UnspecifiedIpv4;
            }
            return IPAddress.IsLoopback(parsed) ? HttpSysActivePort80AddressClass.LoopbackIpv4 : HttpSysActivePort80AddressClass.ConcreteNonLoopbackIpv4;
        }
        if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (parsed.Equals(IPAddress.IPv6Any))
            {
                return HttpSysActivePort80AddressClass.UnspecifiedIpv6;
            }
            return IPAddress.IsLoopback(parsed) ? HttpSysActivePort80AddressClass.LoopbackIpv6 : HttpSysActivePort80AddressClass.ConcreteNonLoopbackIpv6;
        }
        return HttpSysActivePort80AddressClass.Other;
    }
}
