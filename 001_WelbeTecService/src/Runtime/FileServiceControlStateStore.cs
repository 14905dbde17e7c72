/*
 * Persists the service's owner-epoch counter and a list of recently accepted nonce digests to one
 * JSON file, so both survive a restart. The constructor loads and validates the file once. Each
 * later change updates the in-memory state under a lock and then rewrites the whole file through a
 * temporary file that replaces it. When ACL checking is on, the directory and file must be owned
 * by, and grant access only to, LocalSystem, Administrators or LocalService. Any I/O, format or
 * permission problem surfaces as a "service_unavailable" ServiceProtocolException.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using WelbeTec.Service.Control;

namespace WelbeTec.Service.Runtime;

internal sealed class FileServiceControlStateStore : IServiceControlStateStore
{
    /// <summary>
    /// Web defaults give camelCase names (schemaVersion, nextOwnerEpoch, acceptedNonces, digest,
    /// expiresAtMs), which are exactly the names Load demands when it reads the file back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Serializes every read and change of _state together with the file rewrite in Persist.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;
    private readonly bool _verifyAcl;
    private PersistedState _state;

    /// <summary>
    /// The production path uses the fixed control-state file with ACL checks on; the internal
    /// path-only constructor turns them off.
    /// </summary>
    public FileServiceControlStateStore()
        : this(ServicePaths.ControlStateFile, true)
    {
    }

    internal FileServiceControlStateStore(string path)
        : this(path, false)
    {
    }

    private FileServiceControlStateStore(string path, bool verifyAcl)
    {
        _path = path;
        _verifyAcl = verifyAcl;
        // Because loading happens here, a missing directory, a malformed file or a wrong ACL makes
        // construction itself throw.
        _state = Load(path, verifyAcl);
    }

    public long NextOwnerEpoch()
    {
        lock (_gate)
        {
            // checked makes an overflow at long.MaxValue throw instead of wrapping to a negative
            // epoch; the new value is persisted before it is returned.
            _state.NextOwnerEpoch = checked(_state.NextOwnerEpoch + 1);
            Persist();
            return _state.NextOwnerEpoch;
        }
    }

    public bool TryAcceptNonce(string credentialId, string nonce, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Drops entries whose expiry has been reached, so an expired nonce can be accepted
            // again. Example: a nonce accepted at 1,000,000 ms expires at 1,060,000; a repeat at
            // 1,059,999 returns false, while a repeat at 1,060,000 is pruned first and then
            // accepted.
            _state.AcceptedNonces.RemoveAll(entry => entry.ExpiresAtMs <= now.ToUnixTimeMilliseconds());
            var digest = Digest(credentialId, nonce);
            // Only digests are stored, and they are compared in fixed time.
            if (_state.AcceptedNonces.Any(entry => FixedEquals(entry.Digest, digest)))
            {
                return false;
            }

            // Caps live entries at 10,000, the same limit Load enforces; when the list is full the
            // call fails as unavailable rather than evicting unexpired nonces.
            if (_state.AcceptedNonces.Count >= 10000)
            {
                throw Unavailable();
            }
            _state.AcceptedNonces.Add(new PersistedNonce
            {
                Digest = digest,
                ExpiresAtMs = now.AddMilliseconds(60000).ToUnixTimeMilliseconds()
            });
            Persist();
            return true;
        }
    }

    private void Persist()
    {
        // Keeps the temp file name until the move succeeds, so finally knows whether a leftover
        // file must be deleted.
        string? temp = null;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            // The directory must exist and must not be a reparse point such as a junction or
            // symbolic link.
            if (!Directory.Exists(directory) ||
                (File.GetAttributes(directory!) & FileAttributes.ReparsePoint) != 0)
            {
                throw Unavailable();
            }
            if (_verifyAcl)
            {
                VerifyDirectoryAuthority(directory!);
            }
            // IsCanonicalFilePresent runs first whatever the mode, so a directory or reparse point
            // at the file path throws even without ACL checks.
            if (IsCanonicalFilePresent(_path) && _verifyAcl)
            {
                VerifyFileAuthority(_path);
            }
            // A GUID-suffixed sibling in the same directory; CreateNew fails rather than reuse a
            // file that already exists.
            temp = $"{_path}.{Guid.NewGuid():N}.tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_state, JsonOptions);
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough))
            {
                // Write-through plus an explicit flush to disk put the bytes on storage before the
                // move makes them visible.
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Rechecks that the target is not a directory or reparse point right before it is
            // replaced.
            IsCanonicalFilePresent(_path);
            // Replacing by a move means the canonical path holds either the old or the new
            // complete content.
            File.Move(temp, _path, overwrite: true);
            temp = null;
            if (_verifyAcl)
            {
                VerifyFileAuthority(_path);
            }
        }
        catch (ServiceProtocolException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw Unavailable();
        }
        finally
        {
            // Cleanup failures are ignored so they do not mask the exception that is already
            // propagating.
            if (temp is not null)
            {
                try
                {
                    File.Delete(temp);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static PersistedState Load(string path, bool verifyAcl)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory) ||
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw Unavailable();
            }
            if (verifyAcl)
            {
                VerifyDirectoryAuthority(directory);
            }
            if (!IsCanonicalFilePresent(path))
            {
                // No file yet means a fresh state: epoch 0 and no nonces.
                return new PersistedState();
            }
            if (verifyAcl)
            {
                VerifyFileAuthority(path);
            }
            // A depth of 5 covers the root, the array and its entry objects; deeper input fails to
            // parse and is mapped to unavailable.
            using var document = JsonDocument.Parse(
                File.ReadAllBytes(path),
                new JsonDocumentOptions { MaxDepth = 5 });
            var root = document.RootElement;
            // Sorting the names and comparing them with the exact list demands exactly these three
            // properties; a missing, extra or duplicated property changes the list and is
            // rejected.
            var names = root.EnumerateObject().Select(property => property.Name).Order().ToArray();
            if (!names.SequenceEqual(["acceptedNonces", "nextOwnerEpoch", "schemaVersion"]) ||
                root.GetProperty("schemaVersion").GetInt32() != 1 ||
                root.GetProperty("nextOwnerEpoch").GetInt64() < 0)
            {
                throw Unavailable();
            }
            var entries = root.GetProperty("acceptedNonces");
            if (entries.ValueKind != JsonValueKind.Array ||
                entries.GetArrayLength() > 10000)
            {
                throw Unavailable();
            }
            var state = new PersistedState
            {
                NextOwnerEpoch = root.GetProperty("nextOwnerEpoch").GetInt64()
            };
            // Each entry needs exactly digest and expiresAtMs, a 64-character hex digest (the
            // SHA-256 size) and a non-negative expiry. A missing property throws from GetProperty
            // and is likewise mapped to unavailable. Expired entries are kept here and pruned by
            // the next TryAcceptNonce.
            foreach (var entry in entries.EnumerateArray())
            {
                var entryNames = entry.EnumerateObject().Select(property => property.Name).Order().ToArray();
                var digest = entry.GetProperty("digest").GetString() ?? "";
                var expires = entry.GetProperty("expiresAtMs").GetInt64();
                if (!entryNames.SequenceEqual(["digest", "expiresAtMs"]) ||
                    digest.Length != 64 || !digest.All(Uri.IsHexDigit) || expires < 0)
                {
                    throw Unavailable();
                }
                // Lowercasing matches the form Digest produces, so FixedEquals, which compares
                // bytes, still finds entries stored in uppercase.
                state.AcceptedNonces.Add(new PersistedNonce
                {
                    Digest = digest.ToLowerInvariant(),
                    ExpiresAtMs = expires
                });
            }
            return state;
        }
        catch (ServiceProtocolException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// SHA-256 of the credential id, a NUL and the nonce, as 64 lowercase hex characters. The
    /// separator keeps pairs apart: ("ab","c") and ("a","bc") hash different inputs.
    /// </summary>
    private static string Digest(string credentialId, string nonce) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credentialId + "\0" + nonce)))
            .ToLowerInvariant();

    /// <summary>
    /// Returns false when the file or its directory is missing, and throws if the path is a
    /// directory or a reparse point, so a link cannot stand in for the state file.
    /// </summary>
    private static bool IsCanonicalFilePresent(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw Unavailable();
            }
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unequal lengths return false at once; FixedTimeEquals compares equal-length arrays without
    /// stopping at the first differing byte.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        return leftBytes.Length == rightBytes.Length &&
               CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private static ServiceProtocolException Unavailable() =>
        new("service_unavailable", "The service control state is unavailable.", null);

    /// <summary>
    /// Outside Windows this always fails, because the ACL cannot be checked. The directory must
    /// have inheritance blocked and be owned by LocalSystem or Administrators.
    /// </summary>
    internal static void VerifyDirectoryAuthority(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw Unavailable();
        }
        var security = new DirectoryInfo(path).GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);
        VerifyAuthority(security, requireProtected: true, allowLocalServiceOwner: false);
    }

    /// <summary>
    /// The file may also be owned by LocalService and may inherit rules, but inherited rules are
    /// still checked.
    /// </summary>
    internal static void VerifyFileAuthority(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw Unavailable();
        }
        var security = new FileInfo(path).GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);
        VerifyAuthority(security, requireProtected: false, allowLocalServiceOwner: true);
    }

    private static void VerifyAuthority(
        FileSystemSecurity security,
        bool requireProtected,
        bool allowLocalServiceOwner)
    {
        if (requireProtected && !security.AreAccessRulesProtected)
        {
            throw Unavailable();
        }
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var localService = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null ||
            (!owner.Equals(localSystem) && !owner.Equals(administrators) &&
             !(allowLocalServiceOwner && owner.Equals(localService))))
        {
            throw Unavailable();
        }
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            localSystem.Value,
            administrators.Value,
            localService.Value
        };
        // Covers both explicit and inherited rules; any Deny rule, or any rule for another
        // identity even if it allows access, fails the check.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>();
        if (rules.Any(rule => rule.AccessControlType != AccessControlType.Allow ||
                              !allowed.Contains(rule.IdentityReference.Value)))
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Mirrors the JSON shape; SchemaVersion is written as 1, the only version Load accepts.
    /// </summary>
    private sealed class PersistedState
    {
        public int SchemaVersion { get; init; } = 1;
        public long NextOwnerEpoch { get; set; }
        public List<PersistedNonce> AcceptedNonces { get; init; } = [];
    }

    private sealed class PersistedNonce
    {
        public required string Digest { get; init; }
        public required long ExpiresAtMs { get; init; }
    }
}
