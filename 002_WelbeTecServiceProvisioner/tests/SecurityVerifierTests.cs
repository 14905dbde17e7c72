/*
 * Checks SecurityVerifier against an install request for x64 version 1.4.2 on windows_direct.
 * ValidateManifest rejects a manifest that describes another release, and RequireFile compares a
 * payload file's size and lower-case SHA-256 with its manifest entry.
 * InstalledServicePredecessorTrust.IsApproved decides whether a service image already at the owned
 * path may be trusted in place.
 */
using System.Security.Cryptography;

namespace WelbeTec.Service.Provisioner.Tests;

public sealed class SecurityVerifierTests
{
    private static readonly ProvisioningRequest Request = ProvisioningRequest.Parse(ProvisioningRequestTests.Arguments("install"));

    /// <summary>
    /// An empty sha256 becomes 64 'c' characters; the manifest lists both channels and one
    /// 40-character thumbprint.
    /// </summary>
    private static BundleManifest Manifest(string sha256 = "", long bytes = 1) => new(
        1, "1.4.2", 1, "x64", ["windows_direct", "windows_store"], [new string('a', 40)],
        new BundleFile("WelbeTec.Service.exe", sha256.Length == 0 ? new string('c', 64) : sha256, bytes),
        new BundleFile("WelbeTec.Service.Provisioner.exe", new string('d', 64), 1));

    [Fact]
    public void TheManifestMustDescribeTheRequestedRelease_AndThePayloadItsSizeAndHash()
    {
        SecurityVerifier.ValidateManifest(Manifest(), Request);
        // Each variant changes exactly one field so that it no longer fits the request:
        // architecture, version, a channel list without windows_direct, or a malformed thumbprint.
        foreach (var rejected in new[]
        {
            Manifest() with { Architecture = "arm64" },
            Manifest() with { Version = "1.4.3" },
            Manifest() with { Channels = ["windows_store"] },
            Manifest() with { PublisherThumbprints = ["not-a-thumbprint"] },
        })
        {
            Assert.Equal("service_incompatible", Assert.Throws<ProvisioningException>(() => SecurityVerifier.ValidateManifest(rejected, Request)).Code);
        }

        var payload = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(payload, [1, 2, 3]);
            // Hashes the three bytes just written, in the same lower-case hex form the manifest
            // entries use.
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(payload))).ToLowerInvariant();
            SecurityVerifier.RequireFile(payload, Manifest(sha, 3).Service);
            // The right size (3) with a wrong hash gives a hash mismatch; the right hash with a
            // declared size of 4 gives a size mismatch.
            Assert.Equal("payload_hash_mismatch", Assert.Throws<ProvisioningException>(() => SecurityVerifier.RequireFile(payload, Manifest(new string('e', 64), 3).Service)).Code);
            Assert.Equal("payload_size_mismatch", Assert.Throws<ProvisioningException>(() => SecurityVerifier.RequireFile(payload, Manifest(sha, 4).Service)).Code);
        }
        finally
        {
            File.Delete(payload);
        }
    }

    [Fact]
    public void OnlyAnApprovedOlderPredecessorAtTheOwnedPathIsTrustedInPlace()
    {
        // The same path is passed as both the candidate and the owned location, mirroring the
        // service install layout under the temp directory.
        var image = Path.Combine(Path.GetTempPath(), "WelbeTec", "Service", "service", "WelbeTec.Service.exe");
        var approved = InstalledServicePredecessorTrust.Approved[0];
        // The facts copy the first approved entry, with the version given as version "+" source
        // commit.
        var facts = new SignedServiceImageFacts(approved.Version + "+" + approved.SourceCommit, approved.Architecture, approved.Bytes,
            approved.Sha256, approved.SignerThumbprint, InstalledServicePredecessorTrust.PublisherSubject);

        // Both the owned path and its ".rollback" sibling are accepted when the third argument is
        // 1.0.0.
        Assert.True(InstalledServicePredecessorTrust.IsApproved(image, image, "1.0.0", facts, InstalledServicePredecessorTrust.Approved));
        Assert.True(InstalledServicePredecessorTrust.IsApproved(image + ".rollback", image, "1.0.0", facts, InstalledServicePredecessorTrust.Approved));
        // Passing the approved entry's own version as the third argument makes the same image
        // untrusted.
        Assert.False(InstalledServicePredecessorTrust.IsApproved(image, image, approved.Version, facts, InstalledServicePredecessorTrust.Approved));
        // A changed hash, a changed signer subject, or a ".new" sibling path each leaves the image
        // untrusted.
        Assert.False(InstalledServicePredecessorTrust.IsApproved(image, image, "1.0.0", facts with { Sha256 = new string('0', 64) }, InstalledServicePredecessorTrust.Approved));
        Assert.False(InstalledServicePredecessorTrust.IsApproved(image, image, "1.0.0", facts with { SignerSubject = "CN=Someone Else" }, InstalledServicePredecessorTrust.Approved));
        Assert.False(InstalledServicePredecessorTrust.IsApproved(image + ".new", image, "1.0.0", facts, InstalledServicePredecessorTrust.Approved));
    }
}
