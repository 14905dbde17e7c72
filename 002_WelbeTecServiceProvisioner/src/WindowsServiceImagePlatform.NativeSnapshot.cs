/*
 * Builds a TaskState snapshot from a late-bound task object: it checks the name, path and size
 * limits, parses the security descriptor into an ACL and records each running instance's process
 * identity. The XML, descriptor and enabled flag are read again after the instance walk, so a
 * change during the walk fails the snapshot. Retirement authority uses its own ACL parser and
 * enabled-state check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable {
    private sealed partial class NativeBackend : IBackend, IDisposable {
        private readonly ImageAuthority authority;

        private TaskState Snapshot(dynamic task, string expectedName) {
            Observe("image_task_read");
            if ((string)task.Name != expectedName || (string)task.Path != "\\" + expectedName) {
                throw Failure();
            }
            var xml = (string)task.Xml;
            var sddl = (string)task.GetSecurityDescriptor(0x7);
            // Limits are in characters; oversized XML or descriptors fail before any parsing.
            if (xml.Length > 32768 || sddl.Length > 4096) {
                throw Failure();
            }
            var acl = authority == ImageAuthority.OwnedRetirement
                ? ParseRetirementAcl(sddl)
                : ParseAcl(sddl);
            bool enabled = (bool)task.Enabled;
            if (authority == ImageAuthority.OwnedRetirement) {
                RequireRetirementEnabledState(acl, enabled);
            }
            dynamic instances = null;
            var identities = new List<Instance>();
            try {
                instances = task.GetInstances(0);
                int count = (int)instances.Count;
                if (count < 0 || count > MaximumItems) {
                    throw Failure();
                }
                // Instances are indexed from 1 through count inclusive.
                for (int i = 1; i <= count; i++) {
                    dynamic instance = null;
                    try {
                        instance = instances[i];
                        if ((string)instance.Path != "\\" + expectedName ||
                            !Guid.TryParse((string)instance.InstanceGuid, out var id)) {
                            throw Failure();
                        }
                        int pid = (int)instance.EnginePID;
                        // The identity is disposed once its creation time, SID and session are
                        // copied into the Instance.
                        using var identity = OpenIdentity(pid, false);
                        identities.Add(new Instance(id, pid, identity.Creation, identity.Sid, identity.Session));
                    } finally {
                        // Each instance reference is released even when validation throws.
                        Release(instance);
                    }
                }
            } finally {
                Release(instances);
            }
            // Catches edits made while instances were enumerated, such as the task being disabled
            // midway.
            if ((string)task.Xml != xml || (string)task.GetSecurityDescriptor(0x7) != sddl ||
                (bool)task.Enabled != enabled) {
                throw Failure();
            }
            return new TaskState(expectedName, xml, acl, enabled, identities.ToArray(), sddl);
        }

        internal static Acl ParseAcl(string sddl) {
            return ParseAclCore(sddl, [4, 5]);
        }

        internal static Acl ParseRetirementAcl(string sddl) {
            // Compared with ParseAcl the list gains 8, and an 8-entry ACL is kept only if
            // IsFailedRestoreAcl accepts it, with a null owner passed as an empty string.
            var acl = ParseAclCore(sddl, [4, 5, 8]);
            if (acl.Entries.Count == 8 && !ServiceOwnedInstallationRetirement.IsFailedRestoreAcl(acl, acl.Owner ?? "")) {
                throw Failure();
            }
            return acl;
        }
    }
}
