/*
 * Retires the lifecycle journal under a root directory once the caller passes a proof with all
 * four flags true, either after a final removal or after a replacement. Both entry points share
 * one routine. It checks that the root is a directory and not a reparse point, and it loads and
 * validates the journal through the injected store. It copies the journal's exact bytes into a
 * per-operation archive file and only then deletes the live file. I/O, access, argument and Win32
 * failures become a ProvisioningException with code lifecycle_journal_write_failed.
 */
using System.Text.Json;

namespace WelbeTec.Service.Provisioner;

// Proof required before the journal is retired after the final removal.
internal sealed record ServiceLifecycleRetirementProof(
    bool TrustedFinalRemovalCompleted,
    bool RegistryEmpty,
    bool ScmAbsent,
    bool ServicePayloadAbsent);

// Proof required before the journal is retired after a completed replacement.
internal sealed record ServiceLifecycleReplacementProof(
    bool VerifiedUpgradeAuthority,
    bool OriginalRegistryPreserved,
    bool TargetServiceVerified,
    bool OldServiceRemovalVerified);

internal sealed partial class ServiceLifecycleRetirement
{
    // One archive is retained for each operation; eight is the fixed cap.
    internal const int MaximumArchives = 8;
    /// <summary>
    /// Upper bound in bytes for any file ReadOrdinary accepts, whether it is the live journal or an
    /// archive; larger files are rejected as invalid.
    /// </summary>
    internal const int MaximumJournalBytes = 65536;
    internal const string JournalFileName = "lifecycle-v1.json";
    private const string ArchivePrefix = "lifecycle-retired-";
    public ServiceLifecycleRetirement(
        string root,
        IServiceLifecycleJournalStore journalStore,
        Action<string> secureFile,
        Action<string> requireOrdinaryFile,
        Action<string> deleteOrdinaryFile) {
        _root = root;
        _journalStore = journalStore;
        _secureFile = secureFile;
        _requireOrdinaryFile = requireOrdinaryFile;
        _deleteOrdinaryFile = deleteOrdinaryFile;
    }

    // Idempotent archive-before-remove protocol.
    internal bool Retire(ServiceLifecycleRetirementProof proof) {
        // Any false flag returns false without touching the file system, so the journal stays in
        // place as the recovery record.
        if (!proof.TrustedFinalRemovalCompleted || !proof.RegistryEmpty || !proof.ScmAbsent || !proof.ServicePayloadAbsent) return false;
        return RetireVerifiedJournal();
    }

    /// <summary>
    /// Same all-four rule as Retire, applied to a replacement; both paths end in the same
    /// archive-then-delete routine.
    /// </summary>
    internal bool RetireAfterReplacement(ServiceLifecycleReplacementProof proof) {
        if (!proof.VerifiedUpgradeAuthority ||
            !proof.OriginalRegistryPreserved ||
            !proof.TargetServiceVerified ||
            !proof.OldServiceRemovalVerified) {
            return false;
        }

        return RetireVerifiedJournal();
    }

    private bool RetireVerifiedJournal() {
        try {
            // Never trust directory contents until its path itself is a verified ordinary directory.
            var rootAttributes = File.GetAttributes(_root);
            if ((rootAttributes & FileAttributes.Directory) == 0 || (rootAttributes & FileAttributes.ReparsePoint) != 0)
                throw Invalid();
            var path = Path.Combine(_root, JournalFileName);
            // A missing journal returns false rather than throwing, so a repeated call after a
            // completed retirement reports that there is nothing to do.
            if (!Exists(path)) return false;
            // Raw bytes are captured before the store parses the journal; these bytes are archived
            // and are compared with the live file just before deletion.
            var original = ReadOrdinary(path);
            var journal = _journalStore.Load() ?? throw Invalid();
            ServiceLifecycleEngine.ValidateJournal(journal);
            var archive = Path.Combine(_root, ArchiveFileName(journal.OperationId));
            // Take(MaximumArchives + 1) stops after nine entries, which is enough to detect that
            // the cap is exceeded. The pattern can also match directories, and ValidateArchive
            // rejects those.
            var entries = Directory.EnumerateFileSystemEntries(_root, ArchivePrefix + "*").Take(MaximumArchives + 1).ToArray();
            if (entries.Length > MaximumArchives) throw Invalid();
            byte[]? existing = null;
            // Every archive present must be valid; the one for this operation is kept for comparison.
            foreach (var candidate in entries) {
                var bytes = ValidateArchive(candidate);
                if (string.Equals(Path.GetFileName(candidate), Path.GetFileName(archive), StringComparison.Ordinal))
                    existing = bytes;
            }
            if (existing is not null) {
                if (!existing.AsSpan().SequenceEqual(original)) throw Invalid();
            }
            else {
                // When there is no archive for this operation, eight existing archives leave no
                // room, so the call fails instead of displacing an older archive.
                if (entries.Length >= MaximumArchives) throw Invalid();
                // CreateNew fails if the archive appeared in the meantime. WriteThrough and
                // Flush(true) push the bytes to disk before the archive is read back.
                using (var stream = new FileStream(
                           archive, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(original);
                    stream.Flush(true);
                }
                _secureFile(archive);
                // Reads the new archive back through the same checks as any other archive, so a
                // mismatched write aborts before the live journal is deleted.
                if (!ValidateArchive(archive).AsSpan().SequenceEqual(original)) throw Invalid();
            }
            // Reload the live journal, compare it, then remove only that exact file.
            if (!ReadOrdinary(path).AsSpan().SequenceEqual(original)) throw Invalid();
            _deleteOrdinaryFile(path);
            // Checked after the injected delete so that a callback which returned without removing
            // the file still fails.
            if (Exists(path)) throw new IOException("Lifecycle journal retirement did not complete.");
            return true;
        } catch (ProvisioningException) {
            throw;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            ArgumentException or System.ComponentModel.Win32Exception) {
            // Preserve any existing journal as the recovery authority.
            throw new ProvisioningException("lifecycle_journal_write_failed", true);
        }
    }

    internal static string ArchiveFileName(Guid operationId) {
        if (operationId == Guid.Empty) throw Invalid();
        return ArchivePrefix + operationId.ToString("D") + ".json";
    }

    /// <summary>
    /// The final equality with ArchiveFileName rejects names that parse but differ in form, such as
    /// uppercase hex digits, because "D" formatting emits lowercase.
    /// </summary>
    internal static bool IsArchiveName(string name) =>
        name.StartsWith(ArchivePrefix, StringComparison.Ordinal) &&
        name.EndsWith(".json", StringComparison.Ordinal) &&
        Guid.TryParseExact(name[ArchivePrefix.Length..^".json".Length], "D", out var value) &&
        value != Guid.Empty &&
        name == ArchiveFileName(value);

    // Rejects directories, devices and reparse points.
    internal static void ValidateOrdinaryAttributes(FileAttributes attributes)
    {
        if ((attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw Invalid();
    }

    private byte[] ValidateArchive(string path) {
        var name = Path.GetFileName(path);
        if (!IsArchiveName(name)) throw Invalid();
        // This parse cannot fail, because IsArchiveName has already accepted the name.
        var operationId = Guid.ParseExact(name[ArchivePrefix.Length..^".json".Length], "D");
        var bytes = ReadOrdinary(path);
        // A store bound to the archive path must load a journal whose OperationId matches the GUID
        // in the file name.
        var archived = new FileServiceLifecycleJournalStore(path, _secureFile).Load() ?? throw Invalid();
        if (archived.OperationId != operationId) throw Invalid();
        return bytes;
    }

    /// <summary>
    /// The whole content of an ordinary file of at most MaximumJournalBytes; anything else is
    /// lifecycle_journal_invalid.
    /// </summary>
    private byte[] ReadOrdinary(string path) {
        ValidateOrdinaryAttributes(File.GetAttributes(path));
        _requireOrdinaryFile(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before allocating, so an oversized file never gets a buffer.
        if (stream.Length > MaximumJournalBytes) throw Invalid();
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static bool Exists(string path) {
        // Only not-found errors mean absent; other failures, such as access denied, propagate to
        // the caller's catch.
        try { File.GetAttributes(path); return true; }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }

    private static ProvisioningException Invalid() => new("lifecycle_journal_invalid");

    private string _root;
    private IServiceLifecycleJournalStore _journalStore;
    private Action<string> _secureFile;
    private Action<string> _requireOrdinaryFile;
    private Action<string> _deleteOrdinaryFile;
}
