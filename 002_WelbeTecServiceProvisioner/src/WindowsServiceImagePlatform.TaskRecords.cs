/*
 * Declares immutable records nested in the platform class that hold task snapshots: a task's XML,
 * its security as owner, protection flag and entries, enabled state and instance records.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
#pragma warning disable SYSLIB0042
#pragma warning disable CA1416
namespace WelbeTec.Service.Provisioner;
internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    /// <summary>
    /// Optional parameters default to an allowing, non-callback entry with zero flags and Common
    /// set, so the plain case needs only Sid and Mask.
    /// </summary>
    internal sealed record AclEntry(string Sid, int Mask, int Flags = 0, bool Common = true, bool Allow = true, bool Callback = false);
    internal sealed record Acl(string Owner, bool Protected, IReadOnlyList<AclEntry> Entries, string Group = null);
    internal sealed record Instance(Guid Id, int EnginePid, ulong EngineCreation, string UserSid, int Session);
    internal sealed record TaskState(string Name, string Xml, Acl Security, bool Enabled, Instance[] Instances, string Sddl = null);
    internal sealed record TaskDefinition(string Name, string Xml, string Sddl, bool WasEnabled, string AppPath);
}
