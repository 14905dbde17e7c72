/*
 * Checks how a final service removal recovers after an interruption and how its on-disk checkpoint
 * behaves. ServiceFinalRemovalCheckpointPolicy decides from a checkpoint and the current registry
 * whether to restore or complete a removal. It issues completion receipts and recognises a
 * completed removal only from the receipt that matches it. FileServiceFinalRemovalCheckpointStore
 * keeps the checkpoint together with credential and hosts snapshots, restores those files byte for
 * byte, and rejects a checkpoint file with an unknown schema. Each test instance gets its own
 * temporary directory, which Dispose deletes recursively.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelbeTec.Service.Provisioner.Tests;

public sealed class RemoveTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("welbetec-remove-").FullName;
    private const string UserSid = "S-1-5-21-1-2-3-1001";
    private static readonly string InstallationId = Guid.NewGuid().ToString("D");
    private static readonly string CredentialId = Guid.NewGuid().ToString("D");

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Lower-case hex SHA-256, the form in which the checkpoint records the hashes of its
    /// credential and hosts snapshots.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The 4 is checked against registry generations in the recovery test: generation 4 with the
    /// client still listed means restore, 5 with no client means complete, and 6 is invalid.
    /// </summary>
    private static ServiceFinalRemovalCheckpoint Checkpoint(string phase, byte[] credential, byte[] hosts) =>
        new(1, Guid.NewGuid(), phase, InstallationId, CredentialId, UserSid, "windows_direct", Sha(credential), Sha(hosts), 4, 1000);

    /// <summary>
    /// Builds a registry at the given generation that holds either one reference for this
    /// installation and credential or none.
    /// </summary>
    private static ServiceClientReferenceRegistry Registry(long generation, bool withClient) =>
        new(1, generation, 1000, withClient
            ? [new ServiceClientReference(1, InstallationId, CredentialId, "windows_direct", "x64", "1.4.2", [1], new string('a', 64), new string('b', 40), UserSid, 1, 1)]
            : []);

    [Fact]
    public void RecoveryRestoresAnUncommittedRemoval_CompletesACommittedOne_AndRecognizesOnlyItsOwnReceipt()
    {
        byte[] credential = [1], hosts = [2];
        var prepared = Checkpoint("prepared", credential, hosts);
        // A prepared checkpoint with the registry unchanged at generation 4 and the client still
        // present is rolled back.
        Assert.Equal(ServiceFinalRemovalRecoveryAction.RestorePreparedRemoval, ServiceFinalRemovalCheckpointPolicy.DecideRecovery(prepared, Registry(4, true)));
        // Reaching the service_absent phase is not enough to complete the removal while the
        // registry still shows generation 4 with the client.
        Assert.Equal(ServiceFinalRemovalRecoveryAction.RestorePreparedRemoval, ServiceFinalRemovalCheckpointPolicy.DecideRecovery(prepared with { Phase = "service_absent" }, Registry(4, true)));
        // Once the registry has advanced to generation 5 without the client, the removal is
        // treated as committed and is completed.
        Assert.Equal(ServiceFinalRemovalRecoveryAction.CompleteCommittedRemoval, ServiceFinalRemovalCheckpointPolicy.DecideRecovery(prepared with { Phase = "service_absent" }, Registry(5, false)));
        // In the logical_state_removed phase, an empty registry at generation 0 is also taken as
        // committed.
        Assert.Equal(ServiceFinalRemovalRecoveryAction.CompleteCommittedRemoval, ServiceFinalRemovalCheckpointPolicy.DecideRecovery(prepared with { Phase = "logical_state_removed" }, Registry(0, false)));
        // Generation 6 fits neither the unchanged nor the committed state, so the checkpoint is
        // reported invalid.
        Assert.Equal("final_removal_checkpoint_invalid", Assert.Throws<ProvisioningException>(() => ServiceFinalRemovalCheckpointPolicy.DecideRecovery(prepared, Registry(6, false))).Code);

        // The receipt is created from the logical_state_removed copy but still matches the
        // prepared checkpoint, so the phase is not part of the match; a different OperationId is.
        var receipt = ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(prepared with { Phase = "logical_state_removed" }, 2000);
        Assert.True(ServiceFinalRemovalCheckpointPolicy.CompletionReceiptMatchesCheckpoint(receipt, prepared));
        Assert.False(ServiceFinalRemovalCheckpointPolicy.CompletionReceiptMatchesCheckpoint(receipt with { OperationId = Guid.NewGuid() }, prepared));
        // Asks whether the empty registry at generation 0, together with these identifiers and the
        // generation 4, shows a removal that the candidate receipt completed; the last flag says
        // whether the hosts file is clean.
        ServiceReferenceMutation? Recognize(ServiceFinalRemovalCompletionReceipt? candidate, bool hostsClean = true) =>
            ServiceFinalRemovalCheckpointPolicy.RecognizeCompletedRemoval(candidate, Registry(0, false), InstallationId, CredentialId, UserSid, "windows_direct", 4, true, true, true, hostsClean);
        Assert.Equal("remove_shared_service", Recognize(receipt)!.Outcome);
        // A receipt for another credential, a hosts file that is not clean, or no receipt at all
        // yields null instead of a mutation.
        Assert.Null(Recognize(receipt with { CredentialId = Guid.NewGuid().ToString("D") }));
        Assert.Null(Recognize(receipt, hostsClean: false));
        Assert.Null(Recognize(null));
    }

    [Fact]
    public void TheCheckpointKeepsItsSnapshotsAndRestoresThem()
    {
        var credentials = Directory.CreateDirectory(Path.Combine(_directory, "credentials")).FullName;
        var secured = new List<(string Path, string Sid)>();
        // The last callback records each path and SID it is asked to secure, so the test can see
        // which user the credential snapshot was secured for.
        var store = FileServiceFinalRemovalCheckpointStore.Production(_directory, credentials, _ => { }, (path, sid) => secured.Add((path, sid)));
        var credential = Encoding.UTF8.GetBytes("""{"credentialId":"x"}""");
        // Hosts content with a WelbeTec service block, so the restore below has to bring back
        // lines that the overwrite removes.
        var hosts = Encoding.UTF8.GetBytes("127.0.0.1 localhost\n# BEGIN WELBETEC SERVICE\n127.0.0.1 overlay-host.example\n# END WELBETEC SERVICE\n");
        var checkpoint = Checkpoint("prepared", credential, hosts);

        // Prepare stores the checkpoint with both snapshots, and Load returns an equal record.
        store.Prepare(checkpoint, credential, hosts);
        Assert.Equal(checkpoint, store.Load());
        Assert.Equal(UserSid, Assert.Single(secured).Sid);

        var hostsPath = Path.Combine(_directory, "hosts");
        // Overwrites the hosts file without the service block before the restore puts the snapshot
        // back.
        File.WriteAllText(hostsPath, "127.0.0.1 localhost\n");
        var credentialPath = Path.Combine(credentials, CredentialId + ".json");
        store.RestoreHosts(hostsPath, checkpoint);
        store.RestoreCredential(credentialPath, checkpoint);
        Assert.Equal(hosts, File.ReadAllBytes(hostsPath));
        Assert.Equal(credential, File.ReadAllBytes(credentialPath));

        // The receipt is saved before Clear, and it can still be loaded after the checkpoint
        // itself is gone.
        var receipt = ServiceFinalRemovalCheckpointPolicy.CreateCompletionReceipt(checkpoint, 3000);
        store.SaveCompletionReceipt(receipt);
        store.Clear(checkpoint);
        Assert.Null(store.Load());
        // CredentialOwners is nulled on both sides, so only the remaining receipt fields are
        // compared.
        Assert.Equal(receipt with { CredentialOwners = null }, store.LoadCompletionReceipt() with { CredentialOwners = null });
        Assert.Single(Directory.GetFiles(credentials));

        // A checkpoint file claiming schemaVersion 2 makes Load throw
        // final_removal_checkpoint_invalid instead of returning null.
        File.WriteAllBytes(Path.Combine(_directory, FileServiceFinalRemovalCheckpointStore.CheckpointFileName), Encoding.UTF8.GetBytes("""{"schemaVersion":2}"""));
        Assert.Equal("final_removal_checkpoint_invalid", Assert.Throws<ProvisioningException>(() => store.Load()).Code);
    }
}
