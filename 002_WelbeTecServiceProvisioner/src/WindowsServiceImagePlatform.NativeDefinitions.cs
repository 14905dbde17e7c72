/*
 * Parses Windows security descriptors and manages scheduled-task definitions for a service
 * provisioner. ParseAclCore turns an SDDL string into an Acl record and rejects unexpected DACL
 * shapes. ReadLaunchPath checks and reads a JSON state file, then returns the executable path of
 * the single preference that matches a client reference. DeleteDefinition re-checks that a task
 * still matches its expected definition before deleting it and confirming it is gone.
 * RestoreDefinition creates a missing task in a disabled state under its stored descriptor,
 * removes it again if later checks fail, and then applies a restore mutation.
 */
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    private sealed partial class NativeBackend : IBackend, IDisposable
    {
        private static Acl ParseAclCore(string sddl, int[] counts)
        {
            // Rejects empty SDDL and SDDL longer than 4096 characters before any parsing happens.
            if (sddl.Length is > 4096 or 0) throw Failure();
            var descriptor = new RawSecurityDescriptor(sddl);
            var dacl = descriptor.DiscretionaryAcl;
            // The counts array lists the allowed entry counts, so passing { 4 } rejects a DACL
            // with 3 entries; a descriptor with no DACL also fails.
            if (dacl is null || !counts.Contains(dacl.Count)) throw Failure();
            var entries = new List<AclEntry>();
            foreach (var item in dacl)
            {
                // Any entry that is not a CommonAce, such as an object ACE, fails the whole parse
                // instead of being skipped.
                if (item is not CommonAce ace) throw Failure();
                // Each entry is built from the ACE's SID string, access mask, raw flag byte, a
                // constant true, whether the qualifier is AccessAllowed, and whether it is a
                // callback ACE.
                entries.Add(new AclEntry(
                    ace.SecurityIdentifier.Value,
                    ace.AccessMask,
                    (byte)ace.AceFlags,
                    true,
                    ace.AceQualifier == AceQualifier.AccessAllowed,
                    ace.IsCallback));
            }
            // Owner and group stay null when the descriptor omits them, and Protected reflects the
            // DiscretionaryAclProtected control flag.
            return new Acl(
                descriptor.Owner?.Value,
                (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0,
                entries,
                descriptor.Group?.Value);
        }

        public string ReadLaunchPath(ServiceClientReference reference)
        {
            var file = Path.Combine(Root, "runtime", "studio-state-v1.json");
            // The file is checked before it is read, and the JSON below is parsed from the same
            // bytes.
            WindowsServiceStorageAcl.VerifyFile(file, Array.Empty<string>(), true);
            var bytes = File.ReadAllBytes(file);
            HasEnabledPreferenceBytes(bytes, reference.UserSid, new[] { reference });
            using var document = JsonDocument.Parse(bytes);
            // A preference matches only when all six fields agree. The signer thumbprint is
            // compared case-insensitively and the other fields exactly, so "AB12" matches "ab12"
            // only for the thumbprint. A missing property makes GetProperty throw.
            var matches = document.RootElement.GetProperty("preferences")
                .EnumerateArray()
                .Where(value => value.GetProperty("installationId").GetString() == reference.InstallationId &&
                                value.GetProperty("credentialId").GetString() == reference.CredentialId &&
                                value.GetProperty("userSid").GetString() == reference.UserSid &&
                                value.GetProperty("channel").GetString() == reference.Channel &&
                                value.GetProperty("executableSha256").GetString() == reference.ExecutableSha256 &&
                                string.Equals(value.GetProperty("signerThumbprint").GetString(), reference.SignerThumbprint, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Both zero matches and duplicate matches fail.
            if (matches.Length != 1) throw Failure();
            var path = matches[0].GetProperty("executablePath").GetString();
            // A JSON null executablePath also fails.
            return path ?? throw Failure();
        }

        public void DeleteDefinition(TaskDefinition definition)
        {
            // The first check has no side effects. The same conditions are checked again inside
            // the folder just before deletion, so a task that changed in between is still refused.
            WithTask(definition.Name, false, task =>
            {
                var actual = Snapshot(task, definition.Name);
                RequireSameDefinition(definition, actual, authority);
                // Enabled tasks are never deleted. Running instances block deletion only when the
                // definition has no AppPath.
                if (actual.Enabled || (definition.AppPath is null && actual.Instances.Length != 0)) throw Failure();
                return true;
            });
            WithFolder(folder =>
            {
                _ = WithTaskLookup(() => folder.GetTask(definition.Name), false, task =>
                {
                    var actual = Snapshot(task, definition.Name);
                    RequireSameDefinition(definition, actual, authority);
                    if (actual.Enabled || (definition.AppPath is null && actual.Instances.Length != 0)) throw Failure();
                    folder.DeleteTask(definition.Name, 0);
                    return true;
                }, Release);
                // After deletion, a fresh lookup by name must find no task.
                ConfirmTaskAbsent(() => folder.GetTask(definition.Name), Release);
            });
        }

        public void RestoreDefinition(TaskDefinition definition)
        {
            // Only TrustedExecution authority may restore a task.
            if (authority != ImageAuthority.TrustedExecution) throw Failure();
            RequireTrustedImage();
            WithFolder(folder =>
            {
                // When the lookup returns true, the existing task must already match the
                // definition. When it returns false, the task is created.
                if (!WithTaskLookup(() => folder.GetTask(definition.Name), false, task =>
                {
                    RequireSameDefinition(definition, Snapshot(task, definition.Name), ImageAuthority.TrustedExecution);
                    return true;
                }, Release))
                    CreateProtectedTask((object)folder, definition, Snapshot);
            });
            // The task is read again after the folder work. Its XML and security fingerprint go to
            // MutateTask, so the restore applies to the state that was just checked.
            var actual = ReadTask(definition.Name) ?? throw Failure();
            RequireSameDefinition(definition, actual, ImageAuthority.TrustedExecution);
            MutateTask(definition.Name, Fingerprint(actual.Xml, actual.Security), TaskMutation.Restore, definition.WasEnabled, 0);
        }

        private static void CreateProtectedTask(dynamic folder, TaskDefinition definition, Func<dynamic, string, TaskState> snapshot)
        {
            var expected = ParseAcl(definition.Sddl);
            var owner = expected.Owner ?? throw Failure();
            // The definition's DACL must be protected, contain exactly four entries, and pass
            // ValidateAcl for its owner.
            if (!expected.Protected || expected.Entries is not { Count: 4 } || !ValidateAcl(expected, owner)) throw Failure();
            var document = ParseXml(definition.Xml);
            XNamespace ns = TaskNamespace;
            var enabled = document.Element(ns + "Settings")?.Element(ns + "Enabled");
            // The task is registered disabled whatever the stored XML says, by overwriting or
            // adding the Enabled element.
            if (enabled is null) document.Element(ns + "Settings").Add(new XElement(ns + "Enabled", "false"));
            else enabled.Value = "false";
            object? created = null;
            var createdByThisOperation = false;
            try
            {
                created = folder.RegisterTask(definition.Name, document.ToString(SaveOptions.DisableFormatting), 18, owner, null, 3, definition.Sddl);
                if (created is null) throw Failure();
                RequireCreatedTaskState(created, definition, expected);
                // The task is marked as created here only after its state is confirmed, so the
                // catch block deletes only a task it has verified.
                createdByThisOperation = true;
                ((dynamic)created).SetSecurityDescriptor(definition.Sddl, 16);
                var restored = snapshot(created, definition.Name);
                RequireSameDefinition(definition, restored, ImageAuthority.TrustedExecution);
                // The newly created task must be disabled and have no running instances.
                if (restored.Enabled || restored.Instances.Length != 0) throw Failure();
            }
            catch (Exception operation) when (operation is not OutOfMemoryException)
            {
                // Failures that happen before the created task is confirmed propagate unchanged
                // and trigger no deletion.
                if (created is null || !createdByThisOperation) throw;
                try
                {
                    _ = WithTaskLookup(() => folder.GetTask(definition.Name), false, task =>
                    {
                        RequireCreatedTaskState(task, definition, expected);
                        folder.DeleteTask(definition.Name, 0);
                        return true;
                    }, ReleaseNewTaskLease);
                    ConfirmTaskAbsent(() => folder.GetTask(definition.Name), ReleaseNewTaskLease);
                }
                catch (Exception cleanup) when (cleanup is not OutOfMemoryException)
                {
                    // When the cleanup also fails, both exceptions are wrapped together in a
                    // "replacement_failed" ProvisioningException.
                    throw new ProvisioningException(
                        "replacement_failed",
                        false,
                        null,
                        new AggregateException(operation, cleanup),
                        null);
                }
                // Rethrows the original failure with its stack trace preserved.
                ExceptionDispatchInfo.Capture(operation).Throw();
                throw;
            }
            finally
            {
                // The created object is released on every path, including success.
                ReleaseNewTaskLease(created);
            }
        }

        private static void ReleaseNewTaskLease(object? value) {
            // Null values and non-COM objects are ignored.
            if (value is not null && Marshal.IsComObject(value)) {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
