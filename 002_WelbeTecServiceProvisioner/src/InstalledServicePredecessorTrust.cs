/*
 * Decides whether an installed service image may be replaced in place. IsOwnedImagePath limits the
 * target to one fixed path or its ".rollback" sibling, and HasTrustedAuthority requires an ACL
 * that only system or administrators can change. IsApproved checks the image's signed facts and
 * the whole approved list, then needs an exact match on version, commit, architecture, size, hash
 * and thumbprint, with the approved version strictly older than the provisioner's.
 */
using static System.IO.Path;
using static WelbeTec.Service.Provisioner.WindowsServiceImagePlatform;
using static System.Linq.Enumerable;
using static System.Uri;
using static System.StringComparison;

namespace WelbeTec.Service.Provisioner;

/// <summary>
/// IsApproved expects ProductVersion in the form "version+commit".
/// </summary>
internal sealed record SignedServiceImageFacts(
	string ProductVersion,
	string Architecture,
	long Bytes,
	string Sha256,
	string SignerThumbprint,
	string SignerSubject
);

/// <summary>
/// Compiled trust authority for replacing an already-installed service's read-only system image.
/// </summary>
internal static class InstalledServicePredecessorTrust
{
	internal const string PublisherSubject = "CN=Northwind Signing Inc, O=Northwind Signing Inc, L=Springfield, C=GB";
	/// <summary>
	/// 1 &lt;&lt; 30 is 1,073,741,824 bytes; images and approved entries must be above zero and at
	/// most this size.
	/// </summary>
	internal const long MaximumImageBytes = 1 << 30;
	internal static IReadOnlyList<ApprovedServicePredecessor> Approved { get; } = Array.AsReadOnly(new[]
	{
		new ApprovedServicePredecessor("0.70.142", "daa0b578161a4e77029dbc036e85bab38f49bc43", "x64", 95747832, "53a729be6ed69df1800f27bf84a35d36c984f8e9c1e1d6ba4efb963f6ed1551b", "b1aeaece31a4f95f7b575c3dffb5fc215044401b")
		,new ApprovedServicePredecessor("0.70.142", "daa0b578161a4e77029dbc036e85bab38f49bc43", "arm64", 103837440, "2c1f9649f3464edb68c70ce3abc641b27eac5cc41d3c87b8ea93d7524f174a43", "b1aeaece31a4f95f7b575c3dffb5fc215044401b")
	});
	private const int ReadOnlyRights = 0x001200A9;

	internal static bool IsOwnedImagePath(string path, string fixedImage)
	{
		try
		{
			// Both paths must already be in full normalized form, because each must equal its own
			// GetFullPath result ignoring case; "C:\a\..\b" is refused rather than resolved.
			return path is { Length: > 0 and <= 32767 }
				&& fixedImage is { Length: > 0 }
				&& IsPathFullyQualified(path) && IsPathFullyQualified(fixedImage)
				&& string.Equals(path, GetFullPath(path), OrdinalIgnoreCase)
				&& string.Equals(fixedImage, GetFullPath(fixedImage), OrdinalIgnoreCase)
				&& (string.Equals(path, fixedImage, OrdinalIgnoreCase)
					|| string.Equals(path, fixedImage + ".rollback", OrdinalIgnoreCase));
		}
		catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}

	internal static bool HasTrustedAuthority(Acl? acl)
	{
		// Entries for system or administrators may grant any rights; every other entry's mask must
		// have no bits outside ReadOnlyRights.
		return acl is { Owner: "S-1-5-18" or "S-1-5-32-544", Protected: true, Entries.Count: > 0 and <= 64 }
			&& acl.Entries.All(entry => entry is { Common: true, Allow: true, Callback: false, Sid.Length: > 0 } &&
				(entry.Sid is "S-1-5-18" or "S-1-5-32-544" || (entry.Mask & ~ReadOnlyRights) == 0));
	}

	internal static bool IsApproved(string path, string fixedImage, string provisionerVersion, SignedServiceImageFacts? image, IReadOnlyList<ApprovedServicePredecessor>? approved)
	{
		if (image is null || approved is null || !IsOwnedImagePath(path, fixedImage) || !CanonicalVersion(provisionerVersion, out var target)
			|| image.Architecture is not ("x64" or "arm64") || image.Bytes is not (> 0L and <= MaximumImageBytes)
			|| !Hex(image.Sha256, 64) || !Thumbprint(image.SignerThumbprint) || image.SignerSubject != PublisherSubject
			|| approved.Count is > 128 or 0) return false;
		var seen = new HashSet<string>(StringComparer.Ordinal);
		// Hashes compare ignoring case, so entries differing only in hex letter case still count
		// as duplicates.
		var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in approved)
		{
			// One malformed or duplicated entry rejects the whole list, not just that entry.
			if (entry is null || !CanonicalVersion(entry.Version, out var version) || !Hex(entry.SourceCommit, 40) ||
				entry.Architecture is not ("x64" or "arm64") || entry.Bytes is not (> 0L and <= MaximumImageBytes) ||
				!Hex(entry.Sha256, 64) || !Thumbprint(entry.SignerThumbprint) ||
				!seen.Add(entry.Architecture + ":" + entry.Version + ":" + entry.SourceCommit) ||
				!hashes.Add(entry.Sha256)) return false;
		}
		// Version.Parse cannot throw here since every entry passed CanonicalVersion; with target
		// 0.71.0, an entry at 0.70.142 qualifies but 0.71.0 does not.
		return approved.Any(entry =>
			Version.Parse(entry.Version) < target
			&& image.ProductVersion == entry.Version + "+" + entry.SourceCommit
			&& image.Architecture == entry.Architecture && image.Bytes == entry.Bytes
			&& string.Equals(image.Sha256, entry.Sha256, OrdinalIgnoreCase)
			&& string.Equals(image.SignerThumbprint, entry.SignerThumbprint, OrdinalIgnoreCase));
	}

	private static bool CanonicalVersion(string? value, out Version? version)
	{
		version = null;
		return value is { Length: > 0 and <= 32 } && Version.TryParse(value, out version)
			&& version.Build >= 0 && version.Revision == -1 && value == version.ToString(3);
	}

	private static bool Hex(string? value, int length) =>
		value?.Length == length && value.All(IsHexDigit);

	/// <summary>
	/// Thumbprints may be 40 to 64 hex digits, unlike the fixed lengths Hex requires.
	/// </summary>
	private static bool Thumbprint(string? value) =>
		value is { Length: >= 40 and <= 64 } && value.All(IsHexDigit);
}

/// <summary>
/// One service build that an earlier provisioner installed and that may be replaced in place.
/// </summary>
internal sealed record ApprovedServicePredecessor(string Version, string SourceCommit, string Architecture, long Bytes, string Sha256, string SignerThumbprint);
