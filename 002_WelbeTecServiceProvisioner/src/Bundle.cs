using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

/// <summary>One file entry in a release bundle, with its SHA-256 hash and size.</summary>
internal sealed record BundleFile(string File, string Sha256, long Bytes);

/// <summary>The bundle manifest.</summary>
internal sealed record BundleManifest(
    int SchemaVersion,
    string Version,
    int ProtocolVersion,
    string Architecture,
    string[] Channels,
    string[] PublisherThumbprints,
    BundleFile Service,
    BundleFile Provisioner);

/// <summary>
/// A bundle that passed verification, pairing its manifest with the local path of the service file
/// and the thumbprint of the certificate that signed it.
/// </summary>
internal sealed record VerifiedBundle(BundleManifest Manifest, string ServicePath, string SignerThumbprint);
