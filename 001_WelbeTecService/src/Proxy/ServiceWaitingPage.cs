/*
 * Builds the HTML waiting page once from two embedded resources, inlining the PNG logo as a base64
 * data URI, and classifies incoming requests to decide whether that page applies. ForDemand then
 * fills a demand-token placeholder in the cached body for each response.
 */
using System.Text;

namespace WelbeTec.Service.Proxy;

/// <summary>
/// Service-owned waiting page that answers document requests before any
/// overlay server exists. The page is built from embedded resources only.
/// </summary>
internal static class ServiceWaitingPage
{
    /// <summary>
    /// A missing resource throws here; because Body is initialized from this method, the failure
    /// surfaces on first use of the class.
    /// </summary>
    private static byte[] Build()
    {
        var assembly = typeof(ServiceWaitingPage).Assembly;
        using var template = assembly.GetManifestResourceStream("WelbeTec.Service.Assets.waiting.html")
            ?? throw new InvalidOperationException("Missing waiting page resource.");
        using var logoStream = assembly.GetManifestResourceStream("WelbeTec.Service.Assets.waiting-logo.png")
            ?? throw new InvalidOperationException("Missing waiting logo resource.");
        using var reader = new StreamReader(template, Encoding.UTF8);
        using var logo = new MemoryStream();
        logoStream.CopyTo(logo);
        var html = reader.ReadToEnd()
            .Replace(
                "__LOGO_DATA_URI__",
                "data:image/png;base64," + Convert.ToBase64String(logo.ToArray()),
                StringComparison.Ordinal);
        return Encoding.UTF8.GetBytes(html);
    }

    internal static bool IsDocumentRequest(string method, string path, string? accept, bool webSocket)
    {
        if (webSocket || method != "GET") return false;
        // "/", "/app/" and "/x/page.HTML" qualify by path alone; any other GET needs an Accept
        // header containing text/html.
        if (path == "/" || path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return true;
        return accept?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// "/overlays/abc", "/overlays/abc/" and "/overlays/abc/index.html" match; "/overlays/abc/x"
    /// and names over 64 characters do not.
    /// </summary>
    internal static bool IsOverlayDocument(string method, string path, bool webSocket)
        => !webSocket
            && method == "GET"
            && System.Text.RegularExpressions.Regex.IsMatch(
                path,
                @"^/overlays/[a-zA-Z0-9_-]{1,64}(?:/|/index\.html)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a 64-character hex token is inserted; null or any other value replaces the placeholder
    /// with an empty string.
    /// </summary>
    internal static byte[] ForDemand(string? token)
        => Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Body).Replace(
                "__WAITING_DEMAND_TOKEN__",
                token is { Length: 64 } && token.All(Uri.IsHexDigit) ? token : string.Empty,
                StringComparison.Ordinal));

    // Built once from the embedded resources.
    internal static readonly byte[] Body = Build();
}
