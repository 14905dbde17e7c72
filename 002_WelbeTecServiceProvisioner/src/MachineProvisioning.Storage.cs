using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTec.Service.Provisioner;

internal static partial class MachineProvisioning
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    // A retained credential must have exactly the fields that WriteCredential writes.
    internal static readonly JsonSerializerOptions RetainedCredentialJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    internal static void SecureDirectory(string path, IReadOnlyCollection<string>? userSids = null, bool allowReaders = false, bool allowWriters = false) =>
        WindowsServiceStorageAcl.SecureDirectory(path, userSids, allowReaders, allowWriters);

    internal static void SecureFile(string path, IReadOnlyCollection<string>? userSids = null, bool allowReaders = true, bool allowWriters = false, bool broad = true, bool inheritable = false) =>
        WindowsServiceStorageAcl.SecureFile(path, userSids, allowReaders, allowWriters, broad, inheritable);

    /// <summary>
    /// The service image and its backups: every user may read and run them (the Store launch task
    /// runs the image as the user), no one but SYSTEM and Administrators may change them.
    /// </summary>
    internal static void SecureServiceFile(string path) => SecureFile(path, [BuiltinUsersSid], allowReaders: false);

    /// <summary>
    /// The path must name an ordinary folder by its full, canonical path: no link, no file.
    /// </summary>
    internal static void EnsureCanonicalDirectory(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0 ||
            !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProvisioningException("journal_invalid");
        }
    }

    internal static bool IsCanonicalDirectoryPresent(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) return false;
        EnsureCanonicalDirectory(path);
        return true;
    }

    /// <summary>
    /// Absent, or an ordinary file: a folder or a link in its place is refused.
    /// </summary>
    internal static void EnsureCanonicalFileOrAbsent(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return; }
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new ProvisioningException("journal_invalid");
    }

    /// <summary>
    /// Copies the verified payload over the destination in one step, the copy secured as the
    /// service image before it takes the destination's place.
    /// </summary>
    internal static void AtomicCopy(string source, string destination)
    {
        EnsureCanonicalFileOrAbsent(destination);
        ProvisioningAtomicFile.Copy(source, destination, SecureServiceFile);
    }

    /// <summary>
    /// The whole file, which must be an ordinary file of at most maximumBytes.
    /// </summary>
    internal static byte[] ReadBoundedFile(string path, int maximumBytes)
    {
        EnsureCanonicalFileOrAbsent(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximumBytes) throw new ProvisioningException("journal_invalid");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
