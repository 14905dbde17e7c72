/*
 * Admits scheduled-task definitions into a typed identity, picks which client references and
 * credentials a replacement installation may carry over, issues next-generation credentials, and
 * archives an installation directory. AdmitTask and IsFailedRestoreAcl check a task's XML, name,
 * ACL and running instances. SelectClients sends each candidate reference through
 * OptionalMigration, so a bad reference is dropped instead of failing the whole selection. Archive
 * runs Inventory through ProtectTree, hashes the tree with CaptureContent, moves it, and hashes it
 * again to confirm that nothing changed. Most hard failures come from Invalid, while the
 * optional-data readers throw JsonException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace WelbeTec.Service.Provisioner;

internal static partial class ServiceOwnedInstallationRetirement
{
    /// <summary>
    /// Name is rebuilt from the Source fields. AppPath is null for broker tasks, the service image
    /// for the windows_store channel, and the Exec Command text otherwise.
    /// </summary>
    internal sealed record TaskIdentity(string Name, string UserSid, string InstallationId, string Channel, bool Broker, string? AppPath);
    /// <summary>
    /// Any failed check throws Invalid, so a caller either gets a fully checked identity or
    /// nothing.
    /// </summary>
    internal static TaskIdentity AdmitTask(WindowsServiceImagePlatform.TaskState state, string image, Func<string, string?>? resolveSid = null)
    {
        // Bound and enforce one exact Unicode task-XML profile before consulting
        // authored task data. Consequence: no resource, alias, or scheduler
        // engine chooses what can be authorized for shutdown.
        if (state.Xml.Length is > 32768 or 0 || state.Instances.Length > 64)
            throw Invalid();
        // MaxCharactersInDocument repeats the length bound inside the reader. Prohibiting DTDs and
        // leaving the resolver null stops entity expansion and external fetches.
        using var reader = XmlReader.Create(new StringReader(state.Xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 });
        var task = XDocument.Load(reader).Root ?? throw Invalid();
        // Elements must be in this namespace. Under any other namespace Source resolves to null
        // and the check below rejects the task.
        var ns = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        var source = task.Element(ns + "RegistrationInfo")?.Element(ns + "Source")?.Value.Split('|');
        // Source must split on '|' into exactly four fields. \A and \z anchor the whole SID
        // string, so a trailing newline fails where $ would allow it. The three SIDs listed are
        // refused outright.
        if (source is not { Length: 4 } || source[0] is not ("WelbeTec.Studio.v1" or "WelbeTec.Studio.Broker.v1") ||
            !Regex.IsMatch(source[1], @"\AS-1-(?:[0-9]+-){1,14}[0-9]+\z", RegexOptions.CultureInvariant) ||
            source[1] is "S-1-5-18" or "S-1-5-19" or "S-1-5-20" ||
            !Guid.TryParseExact(source[2], "D", out _) || source[3] is not ("windows_direct" or "windows_store"))
            throw Invalid();
        var broker = source[0] == "WelbeTec.Studio.Broker.v1";
        // For Source "WelbeTec.Studio.v1|S-1-5-21-1-2-3-1001|{guid}|windows_direct", the expected
        // name is "WelbeTec.Studio.S-1-5-21-1-2-3-1001.{guid}".
        var expectedName = (broker ? "WelbeTec.Studio.Broker." : "WelbeTec.Studio.") + source[1] + "." + source[2];
        var appPath = broker ? null : source[3] == "windows_store" ? image : task.Element(ns + "Actions")?.Element(ns + "Exec")?.Element(ns + "Command")?.Value;
        var identity = new TaskIdentity(expectedName, source[1], source[2], source[3], broker, appPath);
        // The ACL must pass the normal check. A disabled non-broker task may instead match the
        // failed-restore shape. Instance Ids must be distinct: two instances sharing an Id give a
        // Distinct count of 1 against a length of 2, and the task is rejected.
        if (state.Name != expectedName || !(WindowsServiceImagePlatform.ValidateAcl(state.Security, identity.UserSid) ||
            (!broker && !state.Enabled && IsFailedRestoreAcl(state.Security, identity.UserSid))) ||
            !(broker
                ? WindowsServiceImagePlatform.ValidateXml(state.Xml, identity, image, state.Enabled, resolveSid)
                : WindowsServiceImagePlatform.ValidateLaunchXml(state.Xml, identity, image, appPath, state.Enabled, resolveSid)) ||
            state.Instances.Select(instance => instance.Id).Distinct().Count() != state.Instances.Length || state.Instances.Any(instance => instance.Id == Guid.Empty || instance.EnginePid <= 0 || instance.EngineCreation == 0 || instance.Session <= 0 || instance.UserSid != identity.UserSid))
            throw Invalid();
        return identity;
    }

    /// <summary>
    /// The ACL must be unprotected and owned by the SID, which must have four numeric groups after
    /// S-1-5-21. It needs exactly eight entries in this order, compared with the entry type's
    /// default equality.
    /// </summary>
    internal static bool IsFailedRestoreAcl(WindowsServiceImagePlatform.Acl acl, string sid)
        => acl.Owner == sid && !acl.Protected && acl.Entries is { Count: 8 } && Regex.IsMatch(sid, @"\AS-1-5-21-(?:[0-9]+-){2}[0-9]+-[0-9]+\z", RegexOptions.CultureInvariant) &&
           acl.Entries.SequenceEqual([
               new("S-1-5-18", 0x1F01FF, 0, true, true, false), new("S-1-5-32-544", 0x1F01FF, 0, true, true, false), new(sid, 0x1F01FF, 0, true, true, false), new("S-1-5-19", 0x1200A9, 0, true, true, false), new(sid, 0x120089, 0, true, true, false), new("S-1-5-32-544", 0x1F019F, 16, true, true, false), new("S-1-5-18", 0x1F019F, 16, true, true, false), new(sid, 0x1F01FF, 16, true, true, false)]);

    /// <summary>
    /// Credentials are keyed by CredentialId, ignoring case.
    /// </summary>
    internal sealed record ClientMigration(ServiceClientReferenceRegistry Registry, IReadOnlyDictionary<string, ServiceCredential> Credentials);

    /// <summary>
    /// Returns at most 16 references together with their read credentials, built fresh rather than
    /// edited from the original registry.
    /// </summary>
    internal static ClientMigration SelectClients(ServiceClientReferenceRegistry original, int[] protocols, ProvisioningRequest request, CallerIdentity caller, Func<ServiceClientReference, ServiceCredential> readCredential, long nowMs)
    {
        // Require the same typed reference, bounded registry, and credential
        // proof used by ordinary discovery before any pointer migration.
        ServiceClientReferenceRegistryPolicy.Validate(original);
        var selected = new List<ServiceClientReference>();
        // Case-insensitive keys mean two references whose ids differ only in case collide on Add
        // below.
        var credentials = new Dictionary<string, ServiceCredential>(StringComparer.OrdinalIgnoreCase);
        var currentInstallation = request.InstallationId.ToString("D");
        var replacementCredential = request.CredentialId.ToString("D");
        // References of the current installation come first, then the rest sorted by ordinal
        // CredentialId. This makes the result deterministic and lets the current installation
        // claim a slot before the cap.
        foreach (var reference in original.References.OrderBy(reference => reference.InstallationId == currentInstallation ? 0 : 1).ThenBy(reference => reference.CredentialId, StringComparer.Ordinal))
        {
            // A reference sharing no protocol version with the offered list is skipped.
            if (!reference.SupportedProtocolVersions.Intersect(protocols).Any())
                continue;
            // A reference of the current installation must match the caller's SID, the channel,
            // the architecture and the request's credential id. The request's credential id under
            // any other installation is skipped.
            if ((reference.InstallationId == currentInstallation &&
                 (reference.UserSid != caller.UserSid || reference.Channel != request.Channel || reference.Architecture != request.Architecture || reference.CredentialId != replacementCredential)) ||
                (reference.CredentialId == replacementCredential && reference.InstallationId != currentInstallation))
                continue;
            // One slot stays reserved for the current installation until one is selected. Without
            // it the limit is 15; after it, 16.
            if (selected.Count >= 16 - (selected.Any(item => item.InstallationId == currentInstallation) ? 0 : 1))
                continue;
            // Optional scheduled discovery intentionally continues with a
            // valid subset. Any malformed, mismatched, or multiply authorized
            // credential is skipped under the registry lock instead of
            // rolling back a fully installed listener.
            var registry = OptionalMigration(() =>
            {
                var credential = readCredential(reference);
                // The credential must mirror the reference. KeyVersion must lie between 1 and
                // int.MaxValue - 1 so Rekey can still increment it. Roles must include "app", and
                // neither roles nor thumbprints may contain duplicates.
                if (credential.CredentialId != reference.CredentialId || credential.InstallationId != reference.InstallationId ||
                    credential.Channel != reference.Channel || credential.UserSid != reference.UserSid || credential.KeyVersion < 1 || credential.KeyVersion == int.MaxValue ||
                    credential.AllowedRoles is null || !credential.AllowedRoles.Contains("app", StringComparer.Ordinal) || credential.AllowedRoles.Distinct(StringComparer.Ordinal).Count() != credential.AllowedRoles.Length ||
                    credential.SignerThumbprints is null || !credential.SignerThumbprints.Contains(reference.SignerThumbprint, StringComparer.OrdinalIgnoreCase) || credential.SignerThumbprints.Distinct(StringComparer.OrdinalIgnoreCase).Count() != credential.SignerThumbprints.Length)
                    throw new ProvisioningException("journal_invalid", false);
                // A duplicate key throws here, inside OptionalMigration, so the later reference is
                // dropped and the first one is kept.
                credentials.Add(reference.CredentialId, credential);
                // A one-reference registry is returned so that a failure, which yields an empty
                // registry, adds nothing below.
                return ServiceClientReferenceRegistry.Empty(nowMs) with { References = [reference] };
            }, nowMs);
            selected.AddRange(registry.References);
        }
        return new(ServiceClientReferenceRegistry.Empty(nowMs) with { References = [.. selected] }, credentials);
    }

    /// <summary>
    /// Reads data that a replacement may carry over; when it cannot be read or does not validate,
    /// the replacement goes on without it (an empty registry).
    /// </summary>
    internal static ServiceClientReferenceRegistry OptionalMigration(Func<ServiceClientReferenceRegistry> read, long nowMs)
    {
        try { return read(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return ServiceClientReferenceRegistry.Empty(nowMs); }
    }

    /// <summary>
    /// Bytes is 0 for directories.
    /// </summary>
    internal sealed record OpaqueEntry(string Path, bool Directory, long Bytes);
    /// <summary>
    /// With KeyVersion 3 the result is generation 4. Negative values and int.MaxValue are refused
    /// so the increment cannot overflow. The secret is 32 random bytes in unpadded base64url, 43
    /// characters long.
    /// </summary>
    internal static ServiceCredential Rekey(ServiceCredential original)
    {
        // Replacement ownership is the next generation. Exhaustion remains a
        // terminal provisioning failure, and success never reuses key bytes.
        if (original.KeyVersion is < 0 or int.MaxValue)
            throw new ArgumentException("Credential generation bound.");
        var bytes = RandomNumberGenerator.GetBytes(32);
        try { return original with { KeyVersion = original.KeyVersion + 1, Secret = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') }; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Walks the tree depth first in pre-order, with the root as the first entry and children in
    /// ordinal order. verifyEntry runs on each entry before its size is counted.
    /// </summary>
    internal static OpaqueEntry[] Inventory(string root, Action<string, bool> verifyEntry, int maximumDepth = 8)
    {
        // Absence is a terminal archive state. An existing path must remain a
        // real directory; only nested contents are bounded by this enumerator.
        try
        {
            // A missing root yields an empty inventory; any other error propagates.
            var rootAttributes = File.GetAttributes(root);
            if ((rootAttributes & FileAttributes.Directory) == 0 ||
                (rootAttributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                throw Invalid();
        }
        catch (FileNotFoundException) { return []; }
        catch (DirectoryNotFoundException) { return []; }
        var result = new List<OpaqueEntry>();
        long bytes = 0;
        void Visit(string current, int depth)
        {
            // The count check runs before each Add, so at most 4,096 entries are kept. With the
            // default limit, depth 8 is allowed and depth 9 fails.
            if (depth > maximumDepth || result.Count >= 4_096) throw Invalid();
            var attributes = File.GetAttributes(current);
            // Reparse points are rejected rather than followed, so the walk never leaves the tree
            // through a link.
            if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                throw Invalid();
            var directory = (attributes & FileAttributes.Directory) != 0;
            verifyEntry(current, directory);
            var size = directory ? 0 : new FileInfo(current).Length;
            bytes = checked(bytes + size);
            // The total file size may not exceed 4,294,967,296 bytes (4 GiB); checked arithmetic
            // guards the running sum.
            if (bytes > 4_294_967_296) throw Invalid();
            result.Add(new(current, directory, size));
            if (directory)
                foreach (var child in Directory.EnumerateFileSystemEntries(current).Order(StringComparer.Ordinal))
                    Visit(child, depth + 1);
        }
        Visit(root, 0);
        return [.. result];
    }

    /// <summary>
    /// Ownership is verified and ACLs are preserved before any change is made. Directories are
    /// protected before files, and a second walk must pass verifyPrivate on every entry.
    /// </summary>
    internal static void ProtectTree(string root, Action<string, bool> verifyOwned, Action<string, bool> protect, Action<string, bool> verifyPrivate, Action<OpaqueEntry[]> preserveAcls, int maximumDepth = 8)
    {
        var children = Inventory(root, verifyOwned, maximumDepth);
        preserveAcls(children);
        // OrderBy is stable, so pre-order is kept within the directories and within the files.
        foreach (var entry in children.OrderBy(entry => entry.Directory ? 0 : 1))
            protect(entry.Path, entry.Directory);
        Inventory(root, verifyPrivate, maximumDepth);
    }

    internal sealed record ContentEntry(string RelativePath, bool Directory, long Bytes, string? Sha256);
    private static ContentEntry[] CaptureContent(string root, Action<string, bool> verifyPrivate) => [.. Inventory(root, verifyPrivate).Select(entry =>
    {
        // Paths are stored relative to the root with '/' separators, so the source and destination
        // captures compare equal. The root itself becomes ".".
        var relative = Path.GetRelativePath(root, entry.Path).Replace(Path.DirectorySeparatorChar, '/');
        if (entry.Directory) return new ContentEntry(relative, true, 0, null);
        using var stream = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before and after hashing, and a further read must hit end of
        // stream, so a file that changed size while being hashed fails.
        if (stream.Length != entry.Bytes) throw Invalid();
        var observed = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (stream.Position != stream.Length || stream.Length != entry.Bytes || stream.ReadByte() != -1) throw Invalid();
        return new ContentEntry(relative, false, entry.Bytes, observed);
    })];

    /// <summary>
    /// Content captured after protection is compared with a fresh capture of the destination after
    /// the move, using record equality on path, kind, size and hash.
    /// </summary>
    internal static void Archive(string source, string destination, Action<string, bool> verifyOwned, Action<string, bool> protect, Action<string, bool> verifyPrivate, Action<OpaqueEntry[]> preserveAcls, Action<string, string>? move = null, Action<ContentEntry[]>? preserveContent = null)
    {
        // Do not overwrite an existing archive generation, and validate the
        // complete source tree before exposing any ordinary-user write path.
        if (Directory.Exists(destination) || File.Exists(destination)) throw Invalid();
        ProtectTree(source, verifyOwned, protect, verifyPrivate, preserveAcls);
        var expected = CaptureContent(source, verifyPrivate);
        preserveContent?.Invoke(expected);
        if (move is null) Directory.Move(source, destination);
        else move(source, destination);
        if (!expected.SequenceEqual(CaptureContent(destination, verifyPrivate)))
            throw Invalid();
    }

    /// <summary>
    /// Accepts 1 to maximum bytes; an empty file fails. A byte left after ReadExactly means the
    /// file grew during the read.
    /// </summary>
    internal static byte[] ReadOptionalData(string path, int maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > int.MaxValue || stream.Length > maximum) throw new JsonException("Optional data size bound.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw new JsonException("Optional data changed length.");
        return bytes;
    }

    /// <summary>
    /// Duplicate property names are rejected before deserializing. Unknown members fail, and a null
    /// reference list or null entry fails before policy validation.
    /// </summary>
    internal static ServiceClientReferenceRegistry ParseOptionalRegistry(byte[] bytes)
    {
        RequireUniqueJson(bytes);
        var registry = JsonSerializer.Deserialize<ServiceClientReferenceRegistry>(bytes, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 }) ?? throw new JsonException();
        if (registry.References is null || registry.References.Any(reference => reference is null)) throw new JsonException();
        ServiceClientReferenceRegistryPolicy.Validate(registry);
        return registry;
    }

    /// <summary>
    /// Property names are compared ordinally at every depth, so "id" and "Id" can coexist but two
    /// "id" keys cannot. MaxDepth matches the serializer's limit.
    /// </summary>
    internal static void RequireUniqueJson(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        static void Visit(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw new JsonException();
                    Visit(property.Value);
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray()) Visit(item);
        }
        Visit(document.RootElement);
    }

    /// <summary>
    /// The shared failure for replacement checks, with code "replacement_failed".
    /// </summary>
    internal static ProvisioningException Invalid()
        => new("replacement_failed", false);
}
