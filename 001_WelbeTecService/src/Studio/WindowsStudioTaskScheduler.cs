/*
 * Decides whether a per-user Windows Task Scheduler task for the Studio app exists in an approved
 * form, reports its state, and can start it in a chosen session. WithTask does the work: it
 * connects to the Schedule.Service COM object, opens the task by name in the root folder, checks
 * its XML and security descriptor through ValidateDefinition, optionally verifies the target
 * image, and maps the task state to a StudioLaunchTaskStatus. IsReady verifies the image without
 * running anything. DispatchStatus and Launch first require the preference's admitted binding to
 * match StudioLaunchStateStore, and Launch also runs the task. ValidateBrokerTaskXml checks a
 * logon-triggered broker task by rewriting it into launch-task form and reusing ValidateTaskXml.
 * In the validators and in WithTask, exceptions other than OutOfMemoryException become false or
 * Unavailable.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using WelbeTec.Service.Control;
namespace WelbeTec.Service.Studio;
internal sealed class WindowsStudioTaskScheduler : IStudioTaskScheduler
{
    internal static string TaskName(StudioLaunchPreference preference) =>
        "WelbeTec.Studio." + preference.UserSid + "." + preference.InstallationId;
    /// <summary>
    /// Same pattern as TaskName with an extra "Broker" segment, so the two tasks can never share a
    /// name.
    /// </summary>
    internal static string BrokerTaskName(StudioLaunchPreference preference) =>
        "WelbeTec.Studio.Broker." + preference.UserSid + "." + preference.InstallationId;
    /// <summary>
    /// Expected Arguments value of the launch task on the windows_store channel, both in
    /// ValidateTaskXml and when the broker XML is rewritten.
    /// </summary>
    internal static string StoreArguments => "--studio-activate-store";
    /// <summary>
    /// Passing no verifier makes VerifyTargetInContext check the image in the current security
    /// context.
    /// </summary>
    public bool IsReady(StudioLaunchPreference preference) => IsReady(preference, null);
    /// <summary>
    /// True for both Ready and Running. This path verifies the target image (verifyImage is true)
    /// but never passes a session, so it never runs the task.
    /// </summary>
    public bool IsReady(
        StudioLaunchPreference preference,
        Action<Action>? verifyAsUser) =>
        WithTask(preference, null, true, verifyAsUser) != StudioLaunchTaskStatus.Unavailable;
    /// <summary>
    /// A preference whose admitted binding no longer matches the stored binding is reported as
    /// Unavailable without touching COM. Otherwise the task is checked without image verification
    /// and without running it.
    /// </summary>
    public StudioLaunchTaskStatus DispatchStatus(StudioLaunchPreference preference) =>
        preference.AdmittedBinding != StudioLaunchStateStore.Binding(preference)
            ? StudioLaunchTaskStatus.Unavailable
            : WithTask(preference, null, false);
    /// <summary>
    /// The &amp;&amp; chain short-circuits, so a non-positive session id or a stale binding never
    /// reaches COM. The result is true only when WithTask issued the run and returned Ready; an
    /// already queued or running task yields Running and therefore false.
    /// </summary>
    public bool Launch(StudioLaunchPreference preference, int sessionId) =>
        sessionId > 0 &&
        preference.AdmittedBinding == StudioLaunchStateStore.Binding(preference) &&
        WithTask(preference, sessionId, false) == StudioLaunchTaskStatus.Ready;
    /// <summary>
    /// Forwards to the two-argument overload, so launching behaves the same whatever verifier is
    /// supplied.
    /// </summary>
    public bool Launch(
        StudioLaunchPreference preference,
        int sessionId,
        Action<Action>? verifyAsUser) => Launch(preference, sessionId);
    /// <summary>
    /// With a session id the task is run in that session; without one only its status is computed.
    /// verifyImage picks full image verification over the store-only check.
    /// </summary>
    static StudioLaunchTaskStatus WithTask(
        StudioLaunchPreference preference,
        int? sessionId,
        bool verifyImage,
        Action<Action>? verifyAsUser = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return StudioLaunchTaskStatus.Unavailable;
        }
        // Declared before the try block so that the finally block can release whichever COM
        // objects were actually obtained.
        dynamic? scheduler = null;
        dynamic? folder = null;
        dynamic? task = null;
        // Reads the task XML and its security descriptor each time it is called, so the launch
        // path re-checks the live definition. The value 7 requests the owner, group and DACL parts
        // of the descriptor.
        bool Valid() => ValidateDefinition(
            (string)task!.Xml,
            (string)task.GetSecurityDescriptor(7),
            preference);
        try
        {
            // A missing ProgID or a failed activation throws, which the catch block turns into
            // Unavailable.
            var type = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new IOException();
            scheduler = Activator.CreateInstance(type)
                ?? throw new IOException();
            scheduler.Connect();
            folder = scheduler.GetFolder("\\");
            // GetTask throws when no task has this name, which also ends in Unavailable.
            task = folder.GetTask(TaskName(preference));
            if (!Valid())
            {
                return StudioLaunchTaskStatus.Unavailable;
            }
            // VerifyTargetInContext signals any hash, signature or path mismatch by throwing, so a
            // failed verification lands in the catch block.
            if (verifyImage)
            {
                VerifyTargetInContext(preference, verifyAsUser, null);
            }
            else if (
                preference.Channel ==
                "windows_store")
            {
                // Without image verification, the windows_store channel still has to pass the
                // protected-service check before any status is reported.
                StudioStoreActivation.RequireProtectedServiceTarget();
            }
            // Task Scheduler states 2 (queued) and 4 (running) are reported as Running, and only 3
            // (ready) continues. Any other state, such as disabled, is Unavailable.
            var state = (int)task.State;
            if (state is 2 or 4)
            {
                return StudioLaunchTaskStatus.Running;
            }
            if (state != 3)
            {
                return StudioLaunchTaskStatus.Unavailable;
            }
            if (sessionId is not null)
            {
                // Re-reads the definition and the state immediately before RunEx, so the run
                // depends on current values rather than on the checks made above.
                if (!Valid() || (int)task.State != 3)
                {
                    return StudioLaunchTaskStatus.Unavailable;
                }
                // Flag 4 tells RunEx to use the third argument as the target session id. The
                // returned running-task object is released at once because it is not needed.
                object? process = task.RunEx(null, 4, sessionId.Value, null);
                if (process is not null && Marshal.IsComObject(process))
                {
                    Marshal.FinalReleaseComObject(process);
                }
            }
            // Ready means "launchable" on status calls and "run issued" on launch calls.
            return StudioLaunchTaskStatus.Ready;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return StudioLaunchTaskStatus.Unavailable;
        }
        finally
        {
            // Releases the task, then the folder, then the scheduler, in reverse order of
            // acquisition. Null entries are skipped.
            foreach (object? value in new object?[] { task, folder, scheduler })
            {
                if (value is not null && Marshal.IsComObject(value))
                {
                    Marshal.FinalReleaseComObject(value);
                }
            }
        }
    }

    /// <summary>
    /// Both checks must pass. The null resolver makes ResolvePrincipal fall back to NTAccount
    /// translation for non-SID user ids.
    /// </summary>
    internal static bool ValidateDefinition(
        string xml,
        string sddl,
        StudioLaunchPreference preference) =>
        ValidateTaskXml(xml, preference, null) &&
        ValidateTaskAcl(sddl, preference);

    /// <summary>
    /// Accepts only the exact launch-task shape: one interactive, least-privilege principal for the
    /// user, one Exec action with the expected command, no triggers, and fixed settings. An
    /// optional elements is accepted only when it is absent or holds the documented default value.
    /// </summary>
    internal static bool ValidateTaskXml(
        string xml,
        StudioLaunchPreference preference,
        Func<string, string?>? resolveSid = null)
    {
        try
        {
            // Caps the input at 32 KiB and rejects every "<!" construct (DOCTYPE, comments, CDATA)
            // before parsing, so no DTD processing or hidden markup reaches the parser.
            if (xml.Length > 32 * 1024 || xml.Contains("<!", StringComparison.Ordinal))
            {
                return false;
            }
            var document = XDocument.Parse(xml, LoadOptions.None);
            // Every lookup is qualified with the task schema namespace, so same-named elements in
            // another namespace count as absent.
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            var root = document.Root;
            if (root?.Name != ns + "Task")
            {
                return false;
            }
            if (root.Element(ns + "RegistrationInfo")?.Element(ns + "Source")?.Value !=
                "WelbeTec.Studio.v1|" + preference.UserSid + "|" +
                preference.InstallationId + "|" + preference.Channel)
            {
                return false;
            }
            // Principals must have exactly one child element, and it must be named Principal.
            // Zero, two, or an element of another type is rejected.
            var principals = root.Element(ns + "Principals")?.Elements().ToArray();
            if (principals is not { Length: 1 } || principals[0].Name != ns + "Principal")
            {
                return false;
            }
            var principal = principals[0];
            // UserId may be the SID itself or an account name that resolves to it. GroupId must be
            // absent, and RunLevel may be omitted or set to LeastPrivilege.
            if (ResolvePrincipal(
                    principal.Element(ns + "UserId")?.Value,
                    preference.UserSid,
                    resolveSid) != preference.UserSid ||
                principal.Element(ns + "GroupId") is not null ||
                principal.Element(ns + "LogonType")?.Value != "InteractiveToken" ||
                !MatchesDocumentedDefault(principal, ns + "RunLevel", "LeastPrivilege"))
            {
                return false;
            }
            var actions = root.Element(ns + "Actions")?.Elements().ToArray();
            if (actions is not { Length: 1 } || actions[0].Name != ns + "Exec")
            {
                return false;
            }
            // The store channel launches the installed service binary with StoreArguments. Other
            // channels run the preference's executable with no arguments.
            var expectedCommand = preference.Channel == "windows_store"
                ? ServicePaths.InstalledServiceFile
                : preference.ExecutablePath;
            var expectedArgs = preference.Channel ==
                "windows_store" ? StoreArguments : "";
            // The command is compared case-insensitively, as Windows paths are. Missing Arguments
            // and WorkingDirectory count as empty, and any child element besides these three
            // fails.
            if (!string.Equals(
                    actions[0].Element(ns + "Command")?.Value,
                    expectedCommand,
                    StringComparison.OrdinalIgnoreCase) ||
                (actions[0].Element(ns + "Arguments")?.Value ?? "") != expectedArgs ||
                (actions[0].Element(ns + "WorkingDirectory")?.Value ?? "") != "" ||
                actions[0].Elements().Any(element =>
                    element.Name != ns + "Command" &&
                    element.Name != ns + "Arguments" &&
                    element.Name != ns + "WorkingDirectory"))
            {
                return false;
            }
            // A Triggers element with children fails, while a missing or empty one passes, so the
            // task can only start on demand.
            if (root.Element(ns + "Triggers")?.HasElements ?? false)
            {
                return false;
            }
            var settings = root.Element(ns + "Settings");
            // Settings must be present. The entries checked with != must appear with the exact
            // value, RestartOnFailure must be absent, and the MatchesDocumentedDefault entries may
            // be omitted.
            if (settings is null ||
                !MatchesDocumentedDefault(settings, ns + "Enabled", "true") ||
                !MatchesDocumentedDefault(
                    settings,
                    ns + "AllowStartOnDemand",
                    "true") ||
                settings.Element(ns + "MultipleInstancesPolicy")?.Value != "IgnoreNew" ||
                settings.Element(ns + "ExecutionTimeLimit")?.Value !=
                    "PT0S" ||
                !MatchesDocumentedDefault(
                    settings,
                    ns + "WakeToRun",
                    "false") ||
                !MatchesDocumentedDefault(
                    settings,
                    ns + "StartWhenAvailable",
                    "false") ||
                !MatchesDocumentedDefault(
                    settings,
                    ns + "RunOnlyIfIdle",
                    "false") ||
                !MatchesDocumentedDefault(
                    settings,
                    ns + "RunOnlyIfNetworkAvailable",
                    "false") ||
                settings.Element(ns + "DisallowStartIfOnBatteries")?.Value !=
                    "false" ||
                settings.Element(ns + "StopIfGoingOnBatteries")?.Value !=
                    "false" ||
                settings.Element(ns + "RestartOnFailure") is not null ||
                settings.Element(ns + "IdleSettings")?.Element(
                    ns + "StopOnIdleEnd")?.Value != "false" ||
                settings.Element(ns + "IdleSettings")?.Element(
                    ns + "RestartOnIdle")?.Value != "false")
            {
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the broker's own fields, then rewrites the parsed document into the launch-task form
    /// and runs ValidateTaskXml on it. Every field the broker task shares with the launch task
    /// therefore has to meet the launch-task rules.
    /// </summary>
    internal static bool ValidateBrokerTaskXml(
        string xml,
        StudioLaunchPreference preference,
        Func<string, string?>? resolveSid = null)
    {
        try
        {
            if (xml.Length > 32 * 1024 || xml.Contains("<!", StringComparison.Ordinal))
            {
                return false;
            }
            // The root name is not checked here. ValidateTaskXml checks it on the rewritten
            // document.
            var root = XDocument.Parse(xml).Root!;
            XNamespace ns =
                "http://schemas.microsoft.com/windows/2004/02/mit/task";
            if (root.Element(ns + "RegistrationInfo")?.Element(ns + "Source")?.Value !=
                "WelbeTec.Studio.Broker.v1|" + preference.UserSid + "|" +
                preference.InstallationId + "|" + preference.Channel)
            {
                return false;
            }
            // Exactly one LogonTrigger is allowed, for the same user, containing only UserId and
            // an optional Enabled set to true.
            var triggers = root.Element(ns + "Triggers")?.Elements().ToArray();
            if (triggers is not { Length: 1 } ||
                triggers[0].Name != ns + "LogonTrigger" ||
                ResolvePrincipal(
                    triggers[0].Element(ns + "UserId")?.Value,
                    preference.UserSid,
                    resolveSid) != preference.UserSid ||
                !MatchesDocumentedDefault(triggers[0], ns + "Enabled", "true") ||
                triggers[0].Elements().Any(e => e.Name != ns + "UserId" &&
                    e.Name != ns + "Enabled"))
            {
                return false;
            }
            // The broker runs the installed service with "--studio-presence-broker" and allows
            // parallel instances. A missing Exec makes the command comparison fail here, so the
            // later non-null assertions hold.
            var exec = root.Element(ns + "Actions")?.Element(ns + "Exec");
            if (!string.Equals(
                    exec?.Element(ns + "Command")?.Value,
                    ServicePaths.InstalledServiceFile,
                    StringComparison.OrdinalIgnoreCase) ||
                exec?.Element(ns + "Arguments")?.Value !=
                    "--studio-presence-broker" ||
                root.Element(ns + "Settings")?.Element(ns + "MultipleInstancesPolicy")
                    ?.Value != "Parallel")
            {
                return false;
            }
            // The rewrite swaps the broker-only values for the ones the launch task would carry:
            // Source, empty triggers, the channel-specific command and arguments, and IgnoreNew.
            root.Element(ns + "RegistrationInfo")!.Element(ns + "Source")!.Value =
                "WelbeTec.Studio.v1|" + preference.UserSid + "|" +
                preference.InstallationId + "|" + preference.Channel;
            root.Element(ns + "Triggers")!.RemoveNodes();
            exec!.Element(ns + "Command")!.Value =
                preference.Channel == "windows_store"
                    ? ServicePaths.InstalledServiceFile
                    : preference.ExecutablePath;
            exec.Element(ns + "Arguments")!.Value =
                preference.Channel == "windows_store"
                    ? StoreArguments
                    : "";
            root.Element(ns + "Settings")!.Element(ns + "MultipleInstancesPolicy")!.Value =
                "IgnoreNew";
            // The resolver is passed through, so the principal is resolved the same way as in the
            // direct launch-task check.
            return ValidateTaskXml(root.ToString(), preference, resolveSid);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Matches children by local name in any namespace. None found means the default applies and
    /// the check passes. One found must be in the expected namespace, have no child elements and
    /// equal the value. Duplicates, such as two Enabled elements, fail.
    /// </summary>
    static bool MatchesDocumentedDefault(
        XElement? parent,
        XName name,
        string value)
    {
        if (parent is null)
        {
            return false;
        }
        var fields = parent.Elements()
            .Where(field => field.Name.LocalName == name.LocalName)
            .ToArray();
        return fields.Length == 0 ||
               (fields.Length == 1 &&
                fields[0].Name == name &&
                !fields[0].HasElements &&
                fields[0].Value == value);
    }
    /// <summary>
    /// Returns the SID that a task user id stands for, or null when the value is missing or longer
    /// than 512 characters. Other values are resolved through the supplied resolver or, on Windows,
    /// through NTAccount translation; an unmapped name throws, and callers turn that into false.
    /// </summary>
    static string? ResolvePrincipal(
        string? value,
        string expected,
        Func<string, string?>? resolveSid)
    {
        if (value is null || value.Length > 512)
        {
            return null;
        }
        if (value == expected)
        {
            return expected;
        }
        return resolveSid is not null
            ? resolveSid(value)
            : OperatingSystem.IsWindows()
                ? ((SecurityIdentifier)new NTAccount(value)
                    .Translate(typeof(SecurityIdentifier))).Value
                : null;
    }

    /// <summary>
    /// One ACE reduced to plain values, so ValidateTaskAclPolicy can judge entries built without
    /// parsing SDDL. Flags holds the ACE flags byte.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed record TaskAclEntry(
        string Sid,
        int AccessMask,
        int Flags = 0,
        bool IsCommon = true,
        bool IsAllow = true,
        bool IsCallback = false);

    /// <summary>
    /// Owner, DACL-protected flag and DACL entries extracted from a task's security descriptor.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed record TaskAcl(
        string? OwnerSid,
        bool DaclProtected,
        IReadOnlyList<TaskAclEntry> Entries);
    /// <summary>
    /// Requires the user to own the task and the DACL to hold 4 or 5 allow entries with no flags.
    /// For example, user, "S-1-5-18" and "S-1-5-32-544" with mask 2032127 or 268435456, plus
    /// "S-1-5-19" with 1179817, passes. An extra user entry with mask 1179785 makes 5.
    /// </summary>
    internal static bool ValidateTaskAclPolicy(
        TaskAcl descriptor,
        StudioLaunchPreference preference)
    {
        if (descriptor.OwnerSid != preference.UserSid ||
            descriptor.Entries is not { Count: >= 4 and <= 5 })
        {
            return false;
        }
        var trusted = new HashSet<string>
        {
            preference.UserSid,
            "S-1-5-18",
            "S-1-5-32-544"
        };
        // Fails when the user SID equals "S-1-5-18" or "S-1-5-32-544" (which collapses the set to
        // 2) or equals "S-1-5-19", so the three roles stay distinct.
        if (trusted.Count != 3 || trusted.Contains("S-1-5-19"))
        {
            return false;
        }
        var allowed = new HashSet<string>();
        var observedLocalService = false;
        var observedUser = false;
        foreach (var entry in descriptor.Entries)
        {
            // Inherited, deny, callback or flagged entries all fail.
            if (!entry.IsCommon || !entry.IsAllow || entry.IsCallback ||
                entry.Flags != 0)
            {
                return false;
            }
            // The optional extra user entry with mask 1179785 may appear only once, and it does
            // not count toward the trusted set.
            if (entry.Sid == preference.UserSid && entry.AccessMask == 1179785)
            {
                if (observedUser)
                {
                    return false;
                }
                observedUser = true;
                continue;
            }
            if (trusted.Contains(entry.Sid))
            {
                // Each trusted SID may appear once with one of the two listed masks. allowed.Add
                // returns false on a repeat.
                if ((entry.AccessMask is not (2032127 or 268435456)) ||
                    !allowed.Add(entry.Sid))
                {
                    return false;
                }
                continue;
            }
            // Any other entry must be the single "S-1-5-19" entry with one of its two masks.
            if (entry.Sid != "S-1-5-19" || observedLocalService ||
                entry.AccessMask is not (-1610612736 or 1179817))
            {
                return false;
            }
            observedLocalService = true;
        }
        // All three trusted SIDs and the "S-1-5-19" entry must have been seen.
        return allowed.SetEquals(trusted) && observedLocalService;
    }
    /// <summary>
    /// Parses SDDL into TaskAclEntry values and applies ValidateTaskAclPolicy. Text longer than
    /// 4096 characters, parse errors and non-common ACEs are rejected.
    /// </summary>
    static bool ValidateTaskAcl(string sddl, StudioLaunchPreference preference)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || sddl.Length > 4096)
            {
                return false;
            }
            var descriptor = new RawSecurityDescriptor(sddl);
            var discretionary = descriptor.DiscretionaryAcl;
            if (discretionary is not { Count: >= 4 and <= 5 })
            {
                return false;
            }
            var entries = new List<TaskAclEntry>(
                descriptor.DiscretionaryAcl.Count);
            foreach (GenericAce item in descriptor.DiscretionaryAcl)
            {
                if (item is not CommonAce ace)
                {
                    return false;
                }
                // IsCommon is true because any non-common ACE has already returned false.
                // AceQualifier decides IsAllow.
                entries.Add(new TaskAclEntry(
                    ace.SecurityIdentifier.Value,
                    ace.AccessMask,
                    (byte)ace.AceFlags,
                    true,
                    ace.AceQualifier == AceQualifier.AccessAllowed,
                    ace.IsCallback));
            }
            return ValidateTaskAclPolicy(new TaskAcl(
                descriptor.Owner?.Value,
                (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0,
                entries), preference);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }
    /// <summary>
    /// Runs the image check inside verifyAsUser only for windows_direct when a verifier is given,
    /// and otherwise directly. The verifier must invoke its callback exactly once: a second call
    /// throws, and returning without a completed check throws too.
    /// </summary>
    internal static void VerifyTargetInContext(
        StudioLaunchPreference preference,
        Action<Action>? verifyAsUser,
        Action<StudioLaunchPreference>? verifyTarget = null)
    {
        // Lets callers substitute the check while the default remains VerifyTarget.
        verifyTarget ??= VerifyTarget;
        if (preference.Channel != "windows_direct" || verifyAsUser is null)
        {
            verifyTarget(preference);
            return;
        }
        var verified = false;
        verifyAsUser(() =>
        {
            if (verified)
            {
                throw new UnauthorizedAccessException(
                    "The target verification scope was reused.");
            }
            verifyTarget(preference);
            // Set only after verifyTarget returns, so a check that throws also leaves verified
            // false unless the exception escapes verifyAsUser first.
            verified = true;
        });
        if (!verified)
        {
            throw new UnauthorizedAccessException(
                "The target verification scope did not verify the image.");
        }
    }
    /// <summary>
    /// Throws instead of returning false. The windows_store channel only needs the
    /// protected-service check, while the other channels hash the file and windows_direct also
    /// checks its signer.
    /// </summary>
    static void VerifyTarget(StudioLaunchPreference preference)
    {
        if (preference.Channel == "windows_store")
        {
            StudioStoreActivation.RequireProtectedServiceTarget();
            return;
        }
        // Rejects a path that is a directory or a reparse point, such as a symbolic link or a
        // junction.
        if ((File.GetAttributes(preference.ExecutablePath) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new IOException();
        }
        // FileShare.Read lets other readers in but refuses writers while the hash is computed.
        using var stream = new FileStream(
            preference.ExecutablePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Lowercase hex, so ExecutableSha256 must be stored as 64 lowercase hex characters to
        // match.
        var actual = Convert.ToHexString(
            SHA256.HashData(stream)).ToLowerInvariant();
        if (actual != preference.ExecutableSha256)
        {
            throw new IOException();
        }
        if (preference.Channel == "windows_direct")
        {
            AuthenticodeVerifier.RequireTrusted(
                preference.ExecutablePath);
            using var certificate = new System.Security.Cryptography.X509Certificates
                .X509Certificate2(System.Security.Cryptography.X509Certificates
                    .X509Certificate.CreateFromSignedFile(
                        preference.ExecutablePath));
            // Passes when the thumbprint matches regardless of case, or when a publisher is set
            // and equals the certificate subject exactly.
            if (!certificate.Thumbprint.Equals(
                    preference.SignerThumbprint,
                    StringComparison.OrdinalIgnoreCase) &&
                (preference.SignerPublisher is null ||
                    certificate.Subject != preference.SignerPublisher))
            {
                throw new IOException();
            }
        }
    }
}
