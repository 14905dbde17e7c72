namespace WelbeTec.Service.Proxy;

/// <summary>
/// Prefixes are bound, ReportedListeners are only reported, and AcceptedHosts gate the Host header;
/// the three lists are independent.
/// </summary>
internal sealed record ServiceListenerConfiguration(
    IReadOnlyList<string> Prefixes,
    // What the unauthenticated GET /__welbetec_service/health/v1 probe reports,
    // and only that.
    IReadOnlyList<string> ReportedListeners,
    IReadOnlyList<string> AcceptedHosts)
{
    // The canonical loopback targets are IP literals bound directly, never the
    // hosts-file "localhost" name.
    internal static readonly ServiceListenerConfiguration Production = new(
        ["http://127.0.0.1:80/", "http://[::1]:80/"],
        ["127.0.0.1:80", "[::1]:80"],
        ["overlay-host.example", "overlay-host.example:80"]);
}

internal static class ThisAssembly
{
    /// <summary>
    /// Three-part version, e.g. 1.4.2; falls back to 0.0.0 when the assembly has no version.
    /// </summary>
    internal static readonly string Version = typeof(ServiceListenerConfiguration).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
