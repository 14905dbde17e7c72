/*
 * Turns the helper's command-line arguments into a validated immutable request, and turns a
 * request back into arguments for an elevated run. Parse reads the command, collects "--name
 * value" pairs and two standalone flags, then accepts only the exact option set that the command
 * and flags call for. Any deviation throws ProvisioningException with the single code
 * "helper_failed". ToElevatedArguments writes the required options, "--elevated", the given result
 * pipe and the optional values Parse kept, in formats Parse accepts.
 */
namespace WelbeTec.Service.Provisioner;

using System.Globalization;
using System.Text.RegularExpressions;

internal sealed record ProvisioningRequest(
    string Command,
    Guid InstallationId,
    Guid CredentialId,
    string Channel,
    string Architecture,
    string AppVersion,
    int AppProcessId,
    bool Elevated,
    string? ResultPipe,
    string? DiagnosticId,
    string? ApprovedOwnerFingerprint,
    long? ExpectedRegistryGeneration,
    bool NativeQualification)
{
    private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
    {
        "diagnose", "install", "update", "remove", "repair", "studio-service-snapshot", "studio-app-discovery",
    };

    private static readonly HashSet<string> Channels = new(StringComparer.Ordinal)
    {
        "windows_direct", "windows_store",
    };

    private static readonly HashSet<string> Architectures = new(StringComparer.Ordinal)
    {
        "x64", "arm64",
    };

    /// <summary>
    /// Three dot-separated numeric parts plus an optional suffix of letters, digits, dots and
    /// hyphens: "1.4.0-beta.2" passes, "1.4" fails.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?$",
        RegexOptions.CultureInvariant);

    internal static ProvisioningRequest Parse(string[] args)
    {
        // Thirteen is the command plus the six required option pairs; this is only a coarse bound,
        // and the option count check below gives the exact number.
        if (args.Length is < 13 or > 23 ||
            !Commands.Contains(args[0]))
        {
            throw new ProvisioningException("helper_failed");
        }

        // Option names mean the same thing no matter where the caller placed them, and an
        // unknown or duplicated option means the caller and helper disagree about the protocol.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Flags take no value, so they are tracked apart from the option dictionary, and a
        // repeated flag is rejected.
        var elevated = false;
        var nativeQualification = false;
        for (var index = 1; index < args.Length; index++)
        {
            if (args[index] == "--elevated")
            {
                if (elevated)
                {
                    throw new ProvisioningException("helper_failed");
                }

                elevated = true;
                continue;
            }

            if (args[index] == "--native-qualification")
            {
                if (nativeQualification)
                {
                    throw new ProvisioningException("helper_failed");
                }

                nativeQualification = true;
                continue;
            }

            // The pre-increment consumes the value, so whatever follows the name is taken as its
            // value: "--channel --elevated" stores "--elevated" as the channel, which the channel
            // check then rejects.
            if (!args[index].StartsWith("--", StringComparison.Ordinal) ||
                index + 1 >= args.Length ||
                !values.TryAdd(args[index], args[++index]))
            {
                throw new ProvisioningException("helper_failed");
            }
        }

        var required = new[]
        {
            "--installation-id", "--credential-id", "--channel", "--architecture",
            "--app-version", "--app-process-id",
        };
        var diagnostic = args[0] is "studio-service-snapshot" or "studio-app-discovery";
        var repair = args[0] == "repair";
        var remove = args[0] == "remove";
        long expectedRegistryGeneration = 0;
        var approvalFingerprint = values.ContainsKey("--approved-owner-fingerprint");
        // The flags are not in the dictionary, so only value options are counted. For example, an
        // elevated repair with an approved fingerprint expects 6 + 1 + 1 + 1 = 9 entries. Together
        // with the presence checks, the exact count rejects any unknown option name.
        var expectedOptionCount = required.Length + (elevated ? 1 : 0) +
                                  (repair ? 1 : 0) + (approvalFingerprint ? 1 : 0) +
                                  (remove ? 1 : 0);
        // The checks run in order and stop at the first failure. Diagnostic commands may not be
        // elevated or qualified. A result pipe must appear exactly when elevated and must be 32
        // hex digits without hyphens ("N"). A diagnostic id appears only for repair. An owner
        // fingerprint appears only with repair. The expected generation appears exactly for remove
        // and must be non-negative. The lookups by index come after the required-key check, so
        // they cannot miss.
        if (diagnostic && (elevated || nativeQualification) ||
            values.Count != expectedOptionCount ||
            required.Any(key => !values.ContainsKey(key)) ||
            (elevated &&
             (!values.TryGetValue("--result-pipe", out var resultPipeText) ||
              !Guid.TryParseExact(resultPipeText, "N", out _))) ||
            (!elevated && values.ContainsKey("--result-pipe")) ||
            (repair &&
             (!values.TryGetValue("--diagnostic-id", out var diagnosticId) ||
              !IsSha256(diagnosticId))) ||
            (!repair && (values.ContainsKey("--diagnostic-id") || approvalFingerprint)) ||
            approvalFingerprint && !IsSha256(values["--approved-owner-fingerprint"]) ||
            (remove &&
             (!values.TryGetValue("--expected-registry-generation", out var expectedGenerationText) ||
              !long.TryParse(expectedGenerationText, out expectedRegistryGeneration) ||
              expectedRegistryGeneration < 0)) ||
            (!remove && values.ContainsKey("--expected-registry-generation")) ||
            !Guid.TryParseExact(values["--installation-id"], "D", out var installationId) ||
            !Guid.TryParseExact(values["--credential-id"], "D", out var credentialId) ||
            !Channels.Contains(values["--channel"]) ||
            !Architectures.Contains(values["--architecture"]) ||
            nativeQualification && (values["--channel"] != "windows_store" ||
                                    args[0] is not ("diagnose" or "install" or "update" or "remove")) ||
            !VersionPattern.IsMatch(values["--app-version"]) ||
            !int.TryParse(values["--app-process-id"], out var appProcessId) ||
            appProcessId <= 0)
        {
            throw new ProvisioningException("helper_failed");
        }

        // Optional fields are null unless their command or flag made them required, so callers can
        // test presence instead of the command.
        return new ProvisioningRequest(
            args[0],
            installationId,
            credentialId,
            values["--channel"],
            values["--architecture"],
            values["--app-version"],
            appProcessId,
            elevated,
            elevated ? values["--result-pipe"] : null,
            repair ? values["--diagnostic-id"] : null,
            approvalFingerprint ? values["--approved-owner-fingerprint"] : null,
            remove ? expectedRegistryGeneration : null,
            nativeQualification);
    }

    /// <summary>
    /// The caller supplies resultPipe; Parse on the elevated side accepts it only as an "N"-format
    /// GUID.
    /// </summary>
    internal string[] ToElevatedArguments(string resultPipe)
    {
        // Parse rejects these commands when elevated, so building arguments for them could never
        // succeed.
        if (Command is "studio-service-snapshot" or "studio-app-discovery")
        {
            throw new ProvisioningException("helper_failed");
        }

        // Ids use "D" and the process id uses the invariant culture to match the formats Parse
        // checks.
        var arguments = new List<string>
        {
            Command,
            "--installation-id", InstallationId.ToString("D"),
            "--credential-id", CredentialId.ToString("D"),
            "--channel", Channel,
            "--architecture", Architecture,
            "--app-version", AppVersion,
            "--app-process-id", AppProcessId.ToString(CultureInfo.InvariantCulture),
            "--elevated",
            "--result-pipe", resultPipe,
        };
        // Each optional value is non-null only for the command that allows it, so appending by
        // presence reproduces a valid option set.
        if (DiagnosticId is not null)
        {
            arguments.AddRange(["--diagnostic-id", DiagnosticId]);
        }
        if (ApprovedOwnerFingerprint is not null)
        {
            arguments.AddRange(["--approved-owner-fingerprint", ApprovedOwnerFingerprint]);
        }
        if (ExpectedRegistryGeneration is not null)
        {
            arguments.AddRange([
                "--expected-registry-generation",
                ExpectedRegistryGeneration.Value.ToString(
                    CultureInfo.InvariantCulture),
            ]);
        }
        if (NativeQualification)
        {
            arguments.Add("--native-qualification");
        }
        return arguments.ToArray();
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters; an uppercase "A" or a 63-character string fails.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
