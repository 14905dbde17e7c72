/*
 * Validates and fingerprints the inputs the provisioner relies on: scheduled-task XML, task ACLs,
 * a JSON preferences file, and WMI property reads. Task XML always goes through ParseXml, which
 * bounds its size and rejects markup declarations and repeated elements. ValidateXml then checks
 * the broker task shape. ValidateLaunchXml checks a launch task, rewrites it into the broker shape
 * in memory and passes the result to ValidateXml. The XML validators return false on rejection,
 * while Fingerprint, the preference parser and the storage check throw ProvisioningException
 * through Failure and Guard. The WMI helpers release what they acquire on both success and failure
 * paths.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    internal static readonly TimeSpan ExitDeadline = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Accepts an ACL only when sid owns it and it holds only plain allow entries. It needs one
    /// full-or-generic grant each for sid, S-1-5-18 and S-1-5-32-544, exactly one reader entry for
    /// S-1-5-19, and at most one read entry for sid. Example: the four mandatory entries give Count
    /// 4, and adding sid's read entry gives 5, the only other count allowed.
    /// </summary>
    internal static bool ValidateAcl(Acl acl, string sid)
    {
        const int read = 0x120089;
        const int full = 0x1f01ff;
        const int generic = 0x10000000;
        const int genericReadExecute = unchecked((int)0xA0000000);
        if (acl.Owner != sid || acl.Entries is not { Count: 4 or 5 }) return false;
        HashSet<string> trustees = [sid, "S-1-5-18", "S-1-5-32-544"];
        // The set collapses below three when sid equals one of the fixed SIDs, and a sid of
        // S-1-5-19 is refused outright, so the owner can never double as a system trustee or as
        // the reader.
        if (trustees.Count != 3 || trustees.Contains("S-1-5-19")) return false;
        HashSet<string> allowedSystem = [];
        bool foreignReader = false, creator = false;
        foreach (AclEntry entry in acl.Entries)
        {
            // A single entry that is not Common, not an allow entry, a callback entry or has any
            // flag set rejects the whole ACL.
            if (!entry.Common || !entry.Allow || entry.Callback || entry.Flags != 0) return false;
            // A read mask for sid is matched before the trustee branch, so it counts as the
            // creator entry. sid still needs its own full-or-generic entry to satisfy the trustee
            // set, and a second read entry is refused.
            if (entry.Sid == sid && entry.Mask == read)
            {
                if (creator) return false;
                creator = true;
            }
            else if (trustees.Contains(entry.Sid) && entry.Mask is (full or generic) && allowedSystem.Add(entry.Sid)) { }
            else if (entry.Sid == "S-1-5-19"
                && !foreignReader && entry.Mask is genericReadExecute or (read | 0x20)) foreignReader = true;
            else return false;
        }
        // Set equality catches a missing trustee grant, and the flag catches a missing S-1-5-19
        // reader. Repeats were already refused inside the loop by Add or by the flags.
        return allowedSystem.SetEquals(trustees) && foreignReader;
    }
    /// <summary>
    /// Client-reference overload: it checks that appPath is an absolute path naming WelbeTec.exe,
    /// builds an identity from LaunchTaskName and the reference with the flag false, then defers to
    /// the identity overload.
    /// </summary>
    internal static bool ValidateLaunchXml(string xml, ServiceClientReference reference, string image, string appPath, bool enabled,
        Func<string, string?>? resolveSid = null)
    {
        return Path.IsPathFullyQualified(appPath)
               && Path.GetFileName(appPath).Equals("WelbeTec.exe", StringComparison.OrdinalIgnoreCase)
               && ValidateLaunchXml(xml, new ServiceOwnedInstallationRetirement.TaskIdentity(LaunchTaskName(reference), reference.UserSid, reference.InstallationId,
                   reference.Channel, false, appPath), image, appPath, enabled, resolveSid);
    }
    /// <summary>
    /// Checks the launch-specific parts, then edits the parsed tree into broker form: the broker
    /// Source, one LogonTrigger for the user, the Parallel policy, the image command and
    /// BrokerArgument. The result goes to ValidateXml, so principal and settings rules are shared
    /// with broker tasks. Any exception other than OutOfMemoryException yields false.
    /// </summary>
    internal static bool ValidateLaunchXml(string xml, ServiceOwnedInstallationRetirement.TaskIdentity reference,
        string image, string? appPath, bool enabled, Func<string, string?>? resolveSid = null)
    {
        try
        {
            // For the direct channel, appPath must be an absolute path to WelbeTec.exe. The store
            // channel skips this because its command is the image itself.
            if (reference.Channel != "windows_store" && (appPath is null || !Path.IsPathFullyQualified(appPath)
                || !Path.GetFileName(appPath).Equals("WelbeTec.exe", StringComparison.OrdinalIgnoreCase))) return false;
            XElement root = ParseXml(xml);
            XNamespace ns = TaskNamespace;
            XElement? source = root.Element(ns + "RegistrationInfo")?.Element(ns + "Source");
            XElement? triggers = root.Element(ns + "Triggers");
            XElement[]? actions = root.Element(ns + "Actions")?.Elements().ToArray();
            XElement? settings = root.Element(ns + "Settings");
            // The launch task must carry the launch Source tag, have no triggers (an empty
            // Triggers element passes), hold exactly one Exec action and use IgnoreNew.
            if (source?.Value != $"WelbeTec.Studio.v1|{reference.UserSid}|{reference.InstallationId}|{reference.Channel}"
                || triggers?.HasElements == true || actions is not { Length: 1 }
                || actions[0].Name != ns + "Exec" || settings?.Element(ns + "MultipleInstancesPolicy")?.Value != "IgnoreNew") return false;
            XElement action = actions[0];
            // Example: for windows_store the command must equal image and the arguments
            // StoreArgument. For any other channel the command must equal appPath, with Arguments
            // absent or empty. Only the command comparison ignores case.
            string expected = reference.Channel == "windows_store" ? image : appPath!;
            string argument = reference.Channel == "windows_store" ? StoreArgument : "";
            if (!string.Equals(action.Element(ns + "Command")?.Value, expected, StringComparison.OrdinalIgnoreCase)
                || (action.Element(ns + "Arguments")?.Value ?? "") != argument
                || action.Elements().Any(field => field.Name != ns + "Command" && field.Name != ns + "Arguments"
                    && field.Name != ns + "WorkingDirectory")) return false;
            // The tree is local to this call, so these edits change nothing outside it. They only
            // make the broker comparison possible.
            source.Value = $"WelbeTec.Studio.Broker.v1|{reference.UserSid}|{reference.InstallationId}|{reference.Channel}";
            // An empty Triggers element is removed before the new one is added, so the rebuilt
            // tree holds exactly one LogonTrigger for reference.UserSid.
            triggers?.Remove();
            root.Add(new XElement(ns + "Triggers", new XElement(ns + "LogonTrigger",
                new XElement(ns + "UserId", reference.UserSid))));
            // Both null-forgiving uses here are covered by the checks above: settings has a
            // MultipleInstancesPolicy, and the single action has a Command.
            settings!.Element(ns + "MultipleInstancesPolicy")!.Value = "Parallel";
            action.Element(ns + "Command")!.Value = image;
            // WorkingDirectory is left as is, so a launch task with a non-empty working directory
            // fails the broker check, which requires it to be absent or empty.
            action.Element(ns + "Arguments")?.Remove();
            action.Add(new XElement(ns + "Arguments", BrokerArgument));
            // Serialising and reparsing reruns ParseXml's size, declaration and duplicate checks
            // on the rewritten tree.
            return ValidateXml(root.ToString(SaveOptions.DisableFormatting), reference, image, enabled, resolveSid);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }
    /// <summary>
    /// Client-reference overload: it builds the identity from TaskName with the flag true and no
    /// app path.
    /// </summary>
    internal static bool ValidateXml(string xml, ServiceClientReference reference, string image, bool enabled,
        Func<string, string?>? resolveSid = null)
    {
        return ValidateXml(xml, new ServiceOwnedInstallationRetirement.TaskIdentity(TaskName(reference), reference.UserSid, reference.InstallationId, reference.Channel,
            true, null), image, enabled, resolveSid);
    }
    /// <summary>
    /// Verifies a broker task element by element: the Source tag, one Principal, one LogonTrigger,
    /// one Exec of image with BrokerArgument and no working directory, and a fixed set of Settings.
    /// Any non-OOM exception, including a ParseXml failure, yields false.
    /// </summary>
    internal static bool ValidateXml(string xml, ServiceOwnedInstallationRetirement.TaskIdentity reference,
        string image, bool enabled, Func<string, string?>? resolveSid = null)
    {
        try
        {
            XElement root = ParseXml(xml);
            XNamespace ns = TaskNamespace;
            if (root.Element(ns + "RegistrationInfo")?.Element(ns + "Source")?.Value
                != $"WelbeTec.Studio.Broker.v1|{reference.UserSid}|{reference.InstallationId}|{reference.Channel}") return false;
            XElement[]? principals = root.Element(ns + "Principals")?.Elements().ToArray();
            if (principals is not { Length: 1 } || principals[0].Name != ns + "Principal") return false;
            XElement principal = principals[0];
            // UserId may be the SID itself or a name that resolveSid maps to it. A GroupId is
            // refused even beside a matching UserId, and RunLevel, if present, must be
            // LeastPrivilege.
            if (!Represents(principal.Element(ns + "UserId")?.Value, reference, resolveSid)
                || principal.Element(ns + "GroupId") is not null
                || principal.Element(ns + "LogonType")?.Value != "InteractiveToken"
                || !Default(principal, ns + "RunLevel", "LeastPrivilege")) return false;
            XElement[]? triggers = root.Element(ns + "Triggers")?.Elements().ToArray();
            // The trigger may carry only UserId and Enabled, and Enabled, if present, must be
            // "true".
            if (triggers is not { Length: 1 } || triggers[0].Name != ns + "LogonTrigger"
                || !Represents(triggers[0].Element(ns + "UserId")?.Value, reference, resolveSid)
                || !Default(triggers[0], ns + "Enabled", "true")
                || triggers[0].Elements().Any(e => e.Name != ns + "UserId" && e.Name != ns + "Enabled")) return false;
            XElement[]? actions = root.Element(ns + "Actions")?.Elements().ToArray();
            if (actions is not { Length: 1 } || actions[0].Name != ns + "Exec") return false;
            XElement action = actions[0];
            if (!string.Equals(action.Element(ns + "Command")?.Value, image, StringComparison.OrdinalIgnoreCase)
                || action.Element(ns + "Arguments")?.Value != BrokerArgument || (action.Element(ns + "WorkingDirectory")?.Value ?? "") != ""
                || action.Elements().Any(e => e.Name != ns + "Command" && e.Name != ns + "Arguments" && e.Name != ns + "WorkingDirectory")) return false;
            XElement? settings = root.Element(ns + "Settings");
            // Settings Enabled: when enabled is true, the element may be missing or "true". When
            // it is false, the element must be present with "false", because Default returns its
            // absent argument on a missing element.
            return settings is not null && Default(settings, ns + "Enabled", enabled ? "true" : "false", enabled)
                && Default(settings, ns + "AllowStartOnDemand", "true")
                && settings.Element(ns + "MultipleInstancesPolicy")?.Value == "Parallel"
                && settings.Element(ns + "ExecutionTimeLimit")?.Value == "PT0S"
                && Default(settings, ns + "WakeToRun", "false")
                && Default(settings, ns + "StartWhenAvailable", "false")
                && Default(settings, ns + "RunOnlyIfIdle", "false")
                && Default(settings, ns + "RunOnlyIfNetworkAvailable", "false")
                && settings.Element(ns + "DisallowStartIfOnBatteries")?.Value == "false"
                && settings.Element(ns + "StopIfGoingOnBatteries")?.Value == "false"
                && settings.Element(ns + "RestartOnFailure") is null
                && settings.Element(ns + "IdleSettings")?.Element(ns + "StopOnIdleEnd")?.Value == "false"
                && settings.Element(ns + "IdleSettings")?.Element(ns + "RestartOnIdle")?.Value == "false";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }
    /// <summary>
    /// Throws on empty text, text over 32768 characters, or any "&lt;!", which keeps DOCTYPE
    /// declarations, comments and CDATA sections out of the parse.
    /// </summary>
    private static XElement ParseXml(string xml)
    {
        if (xml.Length is > 32768 or 0 || xml.Contains("<!", StringComparison.Ordinal)) throw Failure();
        XElement root = XDocument.Parse(xml).Root ?? throw Failure();
        if (root.Name != XName.Get("Task", TaskNamespace)) throw Failure();
        // An element may not have two children with the same local name, even from different
        // namespaces. Principal and Exec are exempt because callers count them with their own
        // length checks.
        foreach (XElement element in root.DescendantsAndSelf())
            if (element.Elements().GroupBy(e => e.Name.LocalName).Any(g => g.Count() > 1
                && g.Key is not ("Principal" or "Exec"))) throw Failure();
        return root;
    }
    /// <summary>
    /// True when value is at most 512 characters and equals UserSid, either directly or through
    /// resolveSid. A null value, or a non-SID name with no resolver, gives false.
    /// </summary>
    private static bool Represents(string? value, ServiceOwnedInstallationRetirement.TaskIdentity reference,
        Func<string, string?>? resolveSid)
    {
        return value is { Length: <= 512 } && (value == reference.UserSid || resolveSid?.Invoke(value) == reference.UserSid);
    }
    /// <summary>
    /// Children are matched by local name, so a same-named element in another namespace is also
    /// caught. No match returns absent. Otherwise there must be exactly one child, with the exact
    /// namespaced name, no children and the given value. Example: two "true" Enabled children
    /// return false.
    /// </summary>
    private static bool Default(XElement? parent, XName field, string value, bool absent = true)
    {
        if (parent is null) return false;
        XElement[] matches = parent.Elements().Where(e => e.Name.LocalName == field.LocalName).ToArray();
        return matches.Length == 0 ? absent : matches is [{ } one] && one.Name == field && !one.HasElements && one.Value == value;
    }
    /// <summary>
    /// Hashes the task XML together with the ACL, leaving out Settings/Enabled so that enabling or
    /// disabling the task keeps the same fingerprint. It throws rather than returning false, and
    /// returns 64 lowercase hex characters.
    /// </summary>
    internal static string Fingerprint(string xml, Acl acl)
    {
        XElement root = ParseXml(xml);
        XNamespace ns = TaskNamespace;
        XElement[] enabled = (root.Element(ns + "Settings") ?? throw Failure()).Elements().Where(e => e.Name.LocalName == "Enabled").ToArray();
        // Enabled is removed only after checking that it is a single plain "true" or "false", so a
        // malformed setting cannot be hidden from the hash.
        if (enabled.Length > 1 || enabled.Any(e => e.Name != ns + "Enabled" || e.HasElements || e.Value is not ("true" or "false")))
            throw Failure();
        foreach (XElement settingsEnabled in enabled) settingsEnabled.Remove();
        // A newline separates the compact XML from the ACL's JSON serialisation.
        string payload = root.ToString(SaveOptions.DisableFormatting) + "\n" + JsonSerializer.Serialize(acl);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
    /// <summary>
    /// Guard turns parse errors, such as a missing property or a wrong JSON type, into
    /// ProvisioningException. A well-formed file with no matching enabled entry gives false.
    /// </summary>
    internal static bool HasEnabledPreferenceBytes(byte[] bytes, string sid, ServiceClientReference[] references)
        => Guard(() => ParseEnabledPreferenceBytes(bytes, sid, references));
    private static bool ParseEnabledPreferenceBytes(byte[] bytes, string sid, ServiceClientReference[] references)
    {
        // The size must be between 1 byte and 512 KiB, and MaxDepth 8 limits nesting, which also
        // bounds NoDuplicates' recursion.
        if (bytes.Length is < 1 or > 512 * 1024) throw Failure();
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        // Every object is checked for repeated property names before any lookup, so each
        // GetProperty below sees a single value.
        NoDuplicates(document.RootElement);
        JsonElement root = document.RootElement;
        // The root must hold exactly two properties, schemaVersion 1 and a preferences array of at
        // most MaximumItems entries. A missing property or a non-integer version throws, and Guard
        // wraps the error.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2
            || root.GetProperty("schemaVersion").GetInt32() != 1
            || root.GetProperty("preferences") is not { ValueKind: JsonValueKind.Array } preferences
            || preferences.GetArrayLength() > MaximumItems) throw Failure();
        HashSet<string> knownFields = new(StringComparer.Ordinal)
        {
            "credentialId", "installationId", "channel", "userSid", "executablePath", "executableSha256",
            "signerThumbprint", "signerPublisher", "enabled", "lastObservedGeneration", "lastDemandAtMs",
            "demandConsumed", "admittedBinding"
        };
        HashSet<string> credentials = new(StringComparer.Ordinal), enabledUsers = new(StringComparer.Ordinal);
        JsonElement? installationPreference = null;
        foreach (JsonElement preference in preferences.EnumerateArray())
        {
            // Unknown fields throw. Required fields are read with GetProperty and throw when
            // missing, while the optional ones below may be absent or null.
            if (preference.ValueKind != JsonValueKind.Object || preference.EnumerateObject().Any(field => !knownFields.Contains(field.Name))) throw Failure();
            string Text(string field) => preference.GetProperty(field).GetString() ?? throw Failure();
            string credential = Text("credentialId"), installation = Text("installationId"), userSid = Text("userSid");
            string channel = Text("channel"), path = Text("executablePath"), digest = Text("executableSha256"), signer = Text("signerThumbprint");
            // Credential and installation IDs must be hyphenated GUIDs (format "D"), and
            // credential IDs must be unique across the file. The digest must be 64 hex characters
            // and the thumbprint 40 to 64 hex characters.
            if (!Guid.TryParseExact(credential, "D", out _) || !Guid.TryParseExact(installation, "D", out _)
                || !credentials.Add(credential) || channel is not ("windows_direct" or "windows_store")
                || userSid.Length is < 5 or > 184 || !userSid.StartsWith("S-1-", StringComparison.Ordinal)
                || path.Length is < 1 or > 1024 || !Path.IsPathFullyQualified(path)
                || !Path.GetFileName(path).Equals("WelbeTec.exe", StringComparison.OrdinalIgnoreCase)
                || digest.Length != 64 || !digest.All(Uri.IsHexDigit) || signer.Length is < 40 or > 64
                || !signer.All(Uri.IsHexDigit)
                || preference.GetProperty("enabled") is not { ValueKind: JsonValueKind.True or JsonValueKind.False }) throw Failure();
            if (preference.TryGetProperty("signerPublisher", out JsonElement publisher) && publisher.ValueKind != JsonValueKind.Null
                && (publisher.ValueKind != JsonValueKind.String || publisher.GetString()?.Length > 1024)) throw Failure();
            if (preference.TryGetProperty("lastObservedGeneration", out JsonElement generation) && generation.ValueKind != JsonValueKind.Null
                && (generation.ValueKind != JsonValueKind.String || generation.GetString()?.Length > 128)) throw Failure();
            if (preference.TryGetProperty("lastDemandAtMs", out JsonElement demand) && demand.ValueKind != JsonValueKind.Null
                && (demand.ValueKind != JsonValueKind.Number || !demand.TryGetInt64(out long demandAt) || demandAt < 0)) throw Failure();
            if (preference.TryGetProperty("admittedBinding", out JsonElement binding) && binding.ValueKind != JsonValueKind.Null
                && (binding.ValueKind != JsonValueKind.String || binding.GetString() is not { Length: 64 } bindingText
                    || !bindingText.All(Uri.IsHexDigit))) throw Failure();
            if (preference.TryGetProperty("demandConsumed", out JsonElement consumed) && consumed.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Failure();
            // The var pattern always matches and only names the flag for the next line. Two
            // enabled entries for the same user SID reject the file, while disabled entries may
            // repeat a user.
            if (preference.GetProperty("enabled").GetBoolean() is var preferenceEnabled && preferenceEnabled && !enabledUsers.Add(userSid)) throw Failure();
            // Because enabled users are unique, at most one entry can be selected for sid.
            if (preferenceEnabled && userSid == sid) installationPreference = preference;
        }
        if (installationPreference is not { } value) return false;
        // The selected entry must match a reference for the same sid on installation, credential,
        // channel and digest exactly, and on thumbprint ignoring case. An empty references array
        // gives false.
        return references.Any(reference => reference.UserSid == sid
            && value.GetProperty("installationId").GetString() == reference.InstallationId
            && value.GetProperty("credentialId").GetString() == reference.CredentialId
            && value.GetProperty("channel").GetString() == reference.Channel
            && value.GetProperty("executableSha256").GetString() == reference.ExecutableSha256
            && string.Equals(value.GetProperty("signerThumbprint").GetString(), reference.SignerThumbprint,
                StringComparison.OrdinalIgnoreCase));
    }
    private static void NoDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw Failure();
                NoDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement child in element.EnumerateArray()) NoDuplicates(child);
    }
    /// <summary>
    /// Zero is the only success. Any other code throws Failure, and when Marshal.GetExceptionForHR
    /// returns null, as it can for non-error codes, a COMException carrying the code is used
    /// instead.
    /// </summary>
    internal static void RequireStopResult(int result)
    {
        if (result != 0) throw Failure(Marshal.GetExceptionForHR(result) ?? new COMException(null, result));
    }
    internal static void ConfirmTaskAbsent(Func<object> lookup, Action<object> release)
    {
        // The callback handed to WithTaskLookup throws Failure whenever it runs, and false is
        // passed as the other argument. lookup and release are passed through unchanged.
        WithTaskLookup<bool>(lookup, false, _ => throw Failure(), release);
    }
    /// <summary>
    /// Disposes each owner's lease in enumeration order.
    /// </summary>
    private static void DisposeOwners(IEnumerable<Owner> owners) { foreach (Owner owner in owners) owner.Lease.Dispose(); }
    /// <summary>
    /// Every failure raised here carries the same "replacement_failed" code, with an optional inner
    /// exception.
    /// </summary>
    private static ProvisioningException Failure(Exception? inner = null) => new("replacement_failed", true, null, inner, null);
    private static T Guard<T>(Func<T> action)
    {
        // ProvisioningException passes through unwrapped so it is not nested twice, and
        // OutOfMemoryException is never wrapped. Every other exception becomes Failure with the
        // original as its inner exception.
        try { return action(); } catch (Exception exception) when (exception is not OutOfMemoryException and not ProvisioningException)
        { throw Failure(exception); }
    }
    private static void Guard(Action action) => Guard(() => { action(); return true; });
    /// <summary>
    /// Maps the field to a fixed property name, so an unknown enum value throws before anything is
    /// acquired. It then reads the value through the transport and releases the intermediate
    /// objects.
    /// </summary>
    internal static object ReadFixedImageWmiProperty(object row, ImageWmiField field, IImageWmiPropertyTransport transport)
    {
        string name = field switch
        {
            ImageWmiField.ProcessId => "ProcessId",
            ImageWmiField.ParentProcessId => "ParentProcessId",
            ImageWmiField.CommandLine => "CommandLine",
            ImageWmiField.CreationDate => "CreationDate",
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
        object? properties = null;
        object? property = null;
        Exception? primary = null;
        try
        {
            properties = transport.GetProperties(row) ?? throw new InvalidCastException();
            // If the transport hands back the row itself, the variable is cleared before throwing,
            // so the finally block never releases the row, which belongs to the caller.
            if (ReferenceEquals(properties, row)) { properties = null; throw new InvalidCastException(); }
            property = transport.GetProperty(properties, name, 0) ?? throw new InvalidCastException();
            // The same guard applies to the property: it may not alias the row or properties, or
            // they would be released twice.
            if (ReferenceEquals(property, row) || ReferenceEquals(property, properties))
            { property = null; throw new InvalidCastException(); }
            return transport.GetValue(property);
        }
        catch (Exception exception)
        {
            primary = exception;
            throw;
        }
        finally
        {
            Exception? cleanup = null;
            // The property is released before properties, and each release is attempted even when
            // an earlier one fails.
            foreach (object? acquired in new[] { property, properties })
                if (acquired is not null)
                {
                    try { transport.Release(acquired); }
                    catch (Exception exception) { cleanup ??= exception; }
                }
            // A release failure surfaces only when the read itself succeeded. Otherwise the
            // original exception propagates and the release error is dropped.
            if (primary is null && cleanup is not null) ExceptionDispatchInfo.Capture(cleanup).Throw();
        }
    }
    /// <summary>
    /// On success, the returned enumerator holds the created source and the release delegate.
    /// </summary>
    internal static System.Collections.IEnumerator AcquireImageWmiVariantEnumerator(
        object acquired, Func<object, IImageWmiVariantSource> create, Action<object> release)
    {
        IImageWmiVariantSource? owned = null;
        try
        {
            owned = create(acquired);
            return new ImageWmiVariantEnumerator(owned, release);
        }
        catch
        {
            // If create returned, only the source is disposed. Otherwise acquired is released
            // directly. Errors during this cleanup are swallowed so that the original exception is
            // rethrown.
            try { if (owned is not null) owned.Dispose(); else release(acquired); }
            catch { }
            throw;
        }
    }
    internal static void VerifyImageStorage(string path, bool directory, string[] readers, ImageAuthority authority)
    {
        // Any authority other than the two handled values throws Failure.
        if (authority == ImageAuthority.OwnedRetirement)
        {
            WindowsServiceStorageAcl.VerifyRetirementImageEntry(path, directory, readers);
        }
        else if (authority == ImageAuthority.TrustedStageSid)
        {
            if (directory) WindowsServiceStorageAcl.VerifyDirectory(path, readers, false, false);
            else WindowsServiceStorageAcl.VerifyFile(path, readers, false);
        }
        else throw Failure();
    }
}
