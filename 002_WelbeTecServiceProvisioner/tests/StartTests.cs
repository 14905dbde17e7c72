/*
 * Starts the provisioner assembly under dotnet as a child process. It checks that both a malformed
 * and a valid command line exit with code 2 and print a JSON result whose errorCode is
 * unsupported_platform and whose phase is failed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner.Tests;

public sealed class StartTests
{
    internal static (int ExitCode, string Output, string Error) Run(string assemblyPath, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(assemblyPath);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Both pipes are read asynchronously before the wait, so a child that fills one output
        // buffer cannot block while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Waits at most 60 seconds; a child that is still running fails the assertion.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void TheStartAnswersAnInvalidAndAValidCommandLineWithTheUnsupportedPlatformResult()
    {
        foreach (var arguments in new[] { new[] { "bogus" }, ProvisioningRequestTests.Arguments("diagnose") })
        {
            var (exitCode, output, _) = Run(typeof(ProvisioningRequest).Assembly.Location, arguments);
            Assert.Equal(2, exitCode);
            var result = JsonDocument.Parse(output).RootElement;
            Assert.Equal("unsupported_platform", result.GetProperty("errorCode").GetString());
            Assert.Equal("failed", result.GetProperty("phase").GetString());
        }
    }
}
