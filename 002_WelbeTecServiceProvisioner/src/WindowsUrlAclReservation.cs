using System.Security.Cryptography;
using System.Text;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// The service's two HTTP.sys URL reservations (netsh http urlacl), granted to the service's own
/// SID and to nothing else.
/// </summary>
internal static class WindowsUrlAclReservation
{
    /// <summary>
    /// The per-service SID of WelbeTecService: S-1-5-80 followed by the SHA-1 of the upper-case
    /// service name in UTF-16LE, read as five 32-bit sub-authorities.
    /// </summary>
    internal static readonly string ServiceSid = ComputeServiceSid(MachineProvisioning.ServiceName);

    internal static string ExactSddl => $"D:(A;;GX;;;{ServiceSid})";

    internal static WindowsServiceRepairPlatform.CommandResult RunNetsh(IReadOnlyList<string> arguments) =>
        WindowsServiceRepairPlatform.RunSystem("netsh.exe", arguments, 10_000);

    internal static string ComputeServiceSid(string serviceName)
    {
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        return "S-1-5-80-" + string.Join("-", Enumerable.Range(0, 5).Select(index => BitConverter.ToUInt32(hash, index * 4)));
    }

    /// <summary>
    /// The lines of the one reservation whose "Reserved URL" is exactly the prefix, from its URL
    /// line up to the next reservation; null when it is not listed.
    /// </summary>
    private static string[]? Reservation(string output, string prefix)
    {
        var lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();
        string[]? found = null;
        for (var index = 0; index < lines.Length; index++)
        {
            if (!IsUrlLine(lines[index], out var url) || !string.Equals(url, prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The same URL listed twice is not an exact reservation.
            if (found is not null) return null;
            var end = index + 1;
            while (end < lines.Length && !IsUrlLine(lines[end], out _)) end++;
            found = lines[(index + 1)..end];
        }
        return found;
    }

    private static bool IsUrlLine(string line, out string url)
    {
        url = "";
        var separator = line.IndexOf(':');
        if (separator < 0 || !line[..separator].Trim().Equals("Reserved URL", StringComparison.OrdinalIgnoreCase)) return false;
        url = line[(separator + 1)..].Trim();
        return true;
    }

    internal static bool ContainsExactReservation(string output, string prefix) => Reservation(output, prefix) is not null;

    /// <summary>
    /// The reservation names one user, with exactly the SDDL that grants the service SID listen
    /// rights and nothing else.
    /// </summary>
    internal static bool HasExactServiceSidAcl(string output, string prefix)
    {
        var lines = Reservation(output, prefix);
        if (lines is null) return false;
        var users = lines.Count(line => line.StartsWith("User:", StringComparison.OrdinalIgnoreCase));
        var sddl = lines.Where(line => line.StartsWith("SDDL:", StringComparison.OrdinalIgnoreCase)).Select(line => line[5..].Trim()).ToArray();
        return users == 1 && sddl.Length == 1 && string.Equals(sddl[0], ExactSddl, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes each reservation that is the service's own; one held by anyone else is left alone.
    /// </summary>
    internal static void RemoveOwned(IEnumerable<string> prefixes, Func<IReadOnlyList<string>, WindowsServiceRepairPlatform.CommandResult> runNetsh, Func<bool, Exception> failure)
    {
        foreach (var prefix in prefixes)
        {
            var show = runNetsh(["http", "show", "urlacl", "url=" + prefix]);
            if (show.ExitCode != 0) throw failure(true);
            if (!HasExactServiceSidAcl(show.Output, prefix)) continue;
            if (runNetsh(["http", "delete", "urlacl", "url=" + prefix]).ExitCode != 0) throw failure(true);
        }
    }

    /// <summary>
    /// Makes each prefix reserved to the service SID alone: an owned reservation stays, any other
    /// one for the same URL is replaced.
    /// </summary>
    internal static void Ensure(IEnumerable<string> prefixes, Func<IReadOnlyList<string>, WindowsServiceRepairPlatform.CommandResult> runNetsh, Func<bool, Exception> failure)
    {
        foreach (var prefix in prefixes)
        {
            var show = runNetsh(["http", "show", "urlacl", "url=" + prefix]);
            if (HasExactServiceSidAcl(show.Output, prefix)) continue;
            if (ContainsExactReservation(show.Output, prefix) && runNetsh(["http", "delete", "urlacl", "url=" + prefix]).ExitCode != 0) throw failure(true);
            if (runNetsh(["http", "add", "urlacl", "url=" + prefix, "sddl=" + ExactSddl]).ExitCode != 0) throw failure(true);
        }
    }
}
