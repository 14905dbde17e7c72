/*
 * Runs programs from the Windows system directory and captures their output, and provides the
 * helpers that process code uses to screen, sanitize and parse what it gathers. RunSystem and
 * RunSystemBounded both build the path under the System folder, pass each argument as its own
 * entry, and drain stdout and stderr at the same time. Both kill the whole process tree on timeout
 * and return exit code -1 with empty output on any failure. The bounded variant also caps output
 * in UTF-8 bytes and reports the failure kind. The parsing helpers read "key : value" lines.
 */
using System.Diagnostics;
using System.Runtime;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceRepairPlatform : IServiceRepairPlatform
{
    /// <summary>
    /// Time budgets for HTTP.sys request-queue attribution. The 60 s deadline leaves 15 s after a
    /// 45 s first capture, for 5 s retries polled every 500 ms.
    /// </summary>
    internal static readonly TimeSpan HttpSysRequestQueueAttributionDeadline = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan HttpSysRequestQueueFirstCaptureTimeout = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan HttpSysRequestQueueRetryCaptureTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HttpSysRequestQueueAttributionPollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Resolves under CommonApplicationData, which is usually ProgramData.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelbeTec", "Service");
    private static readonly string ServiceDirectory = Path.Combine(Root, "service");
    private static readonly string ServicePath = Path.Combine(ServiceDirectory, "WelbeTec.Service.exe");
    private static readonly string HostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
    /// <summary>
    /// Matched against Process.ProcessName, which has no ".exe" suffix, so entries are bare names
    /// compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass"
    };

    internal static readonly IReadOnlyList<string> HttpSysServiceStateArguments = Array.AsReadOnly(["http", "show", "servicestate", "view=requestq", "verbose=yes"]);

    /// <summary>
    /// ExitCode -1 with empty Output is the shared failure value.
    /// </summary>
    internal sealed record CommandResult(int ExitCode, string Output);

    /// <summary>
    /// Returns -1 and "" when the process cannot start, times out, or throws anything other than
    /// OutOfMemoryException. When the output is too long, the real exit code is still returned but
    /// the output is dropped.
    /// </summary>
    internal static CommandResult RunSystem(string relativeExecutable, IReadOnlyList<string> arguments, int timeoutMs)
    {
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), relativeExecutable))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return new CommandResult(-1, "");
            // Both streams are read before waiting for exit, so a child that fills one pipe buffer
            // cannot block while this thread waits.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                // After the kill, WaitForExit has no timeout, so this waits until the tree is
                // gone.
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
                return new CommandResult(-1, "");
            }
            // Stdout comes first and stderr is appended after it; the two are not interleaved.
            var combinedOutput = output.GetAwaiter().GetResult() + error.GetAwaiter().GetResult();
            // This limit counts characters, not UTF-8 bytes as RunSystemBounded does.
            return new CommandResult(process.ExitCode, combinedOutput.Length <= 65536 ? combinedOutput : "");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return new CommandResult(-1, ""); }
    }

    private sealed record BoundedCommandResult(int ExitCode, string Output, BoundedCommandStatus Status);

    /// <summary>
    /// The cap applies to each stream while it is read and again to the combined UTF-8 byte count.
    /// For example, with a cap of 65536, streams of 40000 and 30000 bytes each pass alone but give
    /// OutputOverflow together.
    /// </summary>
    private static BoundedCommandResult RunSystemBounded(string relativeExecutable, IReadOnlyList<string> arguments, int timeoutMs, int maximumOutputBytes)
    {
        try
        {
            if (maximumOutputBytes <= 0) return new BoundedCommandResult(-1, "", BoundedCommandStatus.Failed);
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), relativeExecutable))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return new BoundedCommandResult(-1, "", BoundedCommandStatus.Failed);
            var output = ReadBoundedTextAsync(process.StandardOutput, maximumOutputBytes);
            var error = ReadBoundedTextAsync(process.StandardError, maximumOutputBytes);
            if (!process.WaitForExit(timeoutMs))
            {
                process.Kill(entireProcessTree: true);
                // If the tree has not exited 2 s after the kill, this returns without waiting for
                // the readers.
                if (!process.WaitForExit(2000)) return new BoundedCommandResult(-1, "", BoundedCommandStatus.TimedOut);
                // The readers get up to 2 s to finish. The outcome is ignored and TimedOut is
                // reported either way.
                Task.WaitAll([output, error], 2000);
                return new BoundedCommandResult(-1, "", BoundedCommandStatus.TimedOut);
            }
            // A reader that faulted, or did not finish within 2 s, counts as Failed rather than
            // overflow.
            if (!Task.WaitAll([output, error], 2000) || output.Status != TaskStatus.RanToCompletion || error.Status != TaskStatus.RanToCompletion)
                return new BoundedCommandResult(-1, "", BoundedCommandStatus.Failed);
            var standardOutput = output.Result;
            var standardError = error.Result;
            // A null from a reader means that stream went past the cap.
            if (standardOutput is null || standardError is null) return new BoundedCommandResult(-1, "", BoundedCommandStatus.OutputOverflow);
            var combinedOutput = standardOutput + standardError;
            return Encoding.UTF8.GetByteCount(combinedOutput) <= maximumOutputBytes
                ? new BoundedCommandResult(process.ExitCode, combinedOutput, BoundedCommandStatus.Completed)
                : new BoundedCommandResult(-1, "", BoundedCommandStatus.OutputOverflow);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return new BoundedCommandResult(-1, "", BoundedCommandStatus.Failed); }
    }

    /// <summary>
    /// Keeps reading to end of stream even after the cap is passed, so the child's pipe keeps
    /// draining. Returns null in that case. Each chunk of up to 4096 chars is counted in UTF-8
    /// bytes.
    /// </summary>
    private static async Task<string?> ReadBoundedTextAsync(StreamReader reader, int maximumBytes)
    {
        var output = new StringBuilder();
        var buffer = new char[4096];
        var bytes = 0;
        var exceeded = false;
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory());
            if (read == 0) return exceeded ? null : output.ToString();
            var encodedBytes = Encoding.UTF8.GetByteCount(buffer.AsSpan(0, read));
            // Written as a subtraction so that bytes + encodedBytes cannot overflow. Example: max
            // 10, bytes 8, chunk of 3 gives 8 > 7, so the stream is marked exceeded. Once
            // exceeded, later chunks that still fit are counted but not appended.
            if (bytes > maximumBytes - encodedBytes) exceeded = true;
            else { bytes += encodedBytes; if (!exceeded) output.Append(buffer, 0, read); }
        }
    }

    /// <summary>
    /// Windows uses ids 0 and 4 for the idle and System processes.
    /// </summary>
    private static bool IsProtected(Process process)
        => process.Id <= 4 || ProtectedProcessNames.Contains(process.ProcessName);

    /// <summary>
    /// Case-insensitive substring test on both names, with nulls skipped. For example, service
    /// "W3SVC" or process "nginx" each match.
    /// </summary>
    private static bool IsWebServer(string? serviceName, string processName)
        => new[] { serviceName, processName }.Any(value => value?.Contains("W3SVC", StringComparison.OrdinalIgnoreCase) == true
            || value?.Contains("IIS", StringComparison.OrdinalIgnoreCase) == true
            || value?.Contains("apache", StringComparison.OrdinalIgnoreCase) == true
            || value?.Contains("nginx", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// StartTime throws for processes that have exited or that deny access. Any exception yields
    /// null; otherwise the result is Unix milliseconds in UTC.
    /// </summary>
    private static long? SafeStartTime(Process process)
    {
        try
        {
            var utc = process.StartTime.ToUniversalTime();
            var universal = new DateTimeOffset(utc);
            return universal.ToUnixTimeMilliseconds();
        }
        catch { return null; }
    }

    /// <summary>
    /// MainModule can throw when access is denied. The path is sanitized and cut to 1024 chars.
    /// </summary>
    private static string? SafeExecutablePath(Process process)
    {
        try { return Safe(process.MainModule?.FileName, 1024); } catch { return null; }
    }

    /// <summary>
    /// Null or whitespace gives null. Otherwise CR and LF become spaces, NULs are removed, and the
    /// result is cut to maximum chars. For example, "a\r\nb" becomes "a  b".
    /// </summary>
    private static string? Safe(string? value, int maximum)
        => string.IsNullOrWhiteSpace(value) ? null
            : new string(value.Replace('\r', ' ').Replace('\n', ' ').Where(character => character != '\0').Take(maximum).ToArray());

    private static bool PathEquals(string? left, string? right)
    {
        // Both paths are made absolute before a case-insensitive compare, so relative and absolute
        // forms of one file are equal. A malformed path gives false.
        try { return left is not null && right is not null && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static bool FixedEquals(string left, string right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        // When the lengths match, the comparison time does not depend on where the bytes differ. A
        // length mismatch returns early.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    internal readonly record struct Port80Registrant(Port80RegistrantKind Kind, int ProcessId, string? ProcessName, string? ServiceName);

    private readonly record struct HttpSysRequestQueueBlock(bool RegistersPort80, IReadOnlyList<int> ProcessIds);

    private static int? ParseScNumber(string output, string key)
    {
        // Only the first line starting with key is used, even if its number fails to parse. For
        // example, "  PID : 1234" gives 1234.
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            if (line.TrimStart().StartsWith(key, StringComparison.OrdinalIgnoreCase)) return ParseTrailingNumber(line);
        return null;
    }

    private static string? ParseScText(string output, string key)
    {
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!line.TrimStart().StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
            var separator = line.IndexOf(':');
            // Splits at the first colon, so "BINARY_PATH_NAME : C:\x\a.exe" keeps the drive colon
            // and gives "C:\x\a.exe". A matching line with no colon gives null.
            return separator >= 0 ? line[(separator + 1)..].Trim() : null;
        }
        return null;
    }

    private static int? ParseTrailingNumber(string line)
    {
        // With no colon, LastIndexOf returns -1, so the whole line is parsed.
        var tail = line[(line.LastIndexOf(':') + 1)..].Trim();
        return int.TryParse(tail, out var number) ? number : null;
    }

    private static string? NormalizeVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Split('.');
        return parts.Length >= 3 && parts.Take(3).All(part => int.TryParse(part, out _))
            ? string.Join('.', parts.Take(3)) : null;
    }

    /// <summary>
    /// If either version fails to parse, the result is -1, the same as left being lower.
    /// </summary>
    private static int CompareVersion(string left, string right)
        => Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion) ? leftVersion.CompareTo(rightVersion) : -1;

    private sealed partial record ServiceEvidence(bool Registered, bool AccountCorrect, bool StartupAutomatic, bool RecoveryConfigured, bool BinaryPathMatches, bool Running, int? ProcessId);
}
