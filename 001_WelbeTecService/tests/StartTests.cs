/*
 * Runs the built service assembly through the dotnet host with no arguments, and expects it to
 * refuse this platform with exit code 2 and one Windows-only line on standard error.
 */
using System.Diagnostics;

namespace WelbeTec.Service.Tests;

public sealed class StartTests
{
    [Fact]
    public void TheServiceRefusesThisPlatformWithExitCodeTwo()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(WelbeTec.Service.Control.ServiceRequestParser).Assembly.Location);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal(2, process.ExitCode);
        Assert.Equal("WelbeTec.Service is supported only on Windows.", error.Result.Trim());
    }
}
