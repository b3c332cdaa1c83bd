/*
 * Checks a server profile and collects readable error messages instead of stopping at the first
 * problem. Validate walks the profile in a fixed order: schema version and signed adapter
 * identity, display name, package metadata, launch arguments, network ports and game settings.
 * ValidatePackage and ValidateNetwork append to the same error list. The package update identity
 * must match one accepted combination of provider, manifest URI, signature algorithm and key ID;
 * for schema-v2 profiles it is derived from the signed adapter identity. ValidateAndThrow turns a
 * non-empty result into an exception.
 */
using System.Text.RegularExpressions;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Configuration;

public static partial class ServerProfileValidator
{
    /// <summary>
    /// Returns an empty list when the profile is valid. Otherwise it returns every message found,
    /// so one bad field does not hide later ones.
    /// </summary>
    public static IReadOnlyList<string> Validate(ServerProfile profile)
    {
        List<string> errors = [];
        // A null profile is reported alone, because every later check would dereference it.
        if (profile is null) { errors.Add("Profile is required."); return errors; }
        var isSchemaV2 = profile.SchemaVersion == 2;
        // An unsupported version is reported but validation continues. Since isSchemaV2 is false
        // for it, the rest of the profile is checked under schema-v1 rules.
        if (profile.SchemaVersion is not (1 or 2))
        {
            errors.Add($"Unsupported server profile schema version {profile.SchemaVersion}.");
        }
        if (isSchemaV2)
        {
            ValidateAdapterV2Identity(profile.AdapterPackageV2, errors);
        }
        else if (profile.AdapterPackageV2 is not null)
        {
            // A v1 profile carrying a v2 identity is rejected. Otherwise package checks could be
            // satisfied by a field that v1 never signs.
            errors.Add("Schema-v1 server profiles must not declare a schema-v2 adapter identity.");
        }
        if (profile.Id == Guid.Empty) errors.Add("Profile ID must not be empty.");
        ValidateText(profile.DisplayName, "Display name", 128, errors);
        if (profile.Package is null) errors.Add("Package metadata is required.");
        else ValidatePackage(profile.Package, profile.AdapterPackageV2, isSchemaV2, errors);
        if (profile.Launch is null)
        {
            errors.Add("Launch configuration is required.");
        }
        else
        {
            ValidatePortablePath(profile.Launch.ExecutableRelativePath, "Executable path", errors);
            ValidatePortablePath(profile.Launch.WorkingDirectoryRelativePath, "Working directory", errors);
            if (profile.Launch.Arguments is null) errors.Add("Launch arguments are required.");
            else for (var index = 0; index < profile.Launch.Arguments.Count; index++)
            {
                var argument = profile.Launch.Arguments[index];
                if (argument is null) { errors.Add($"Launch argument {index} is required."); continue; }
                // Both path kinds must hold a portable relative path in Value. Only the prefixed
                // kind also checks its Prefix.
                if (argument.Kind is LaunchArgumentKind.PeldedexRootRelativePath
                    or LaunchArgumentKind.PeldedexRootRelativePathWithPrefix)
                {
                    ValidatePortablePath(argument.Value, $"Launch argument {index}", errors);
                    // The prefix limit depends on the schema: 64 characters for v2, 32 for v1. For
                    // example, a 40-character prefix passes in v2 and fails in v1.
                    if (argument.Kind == LaunchArgumentKind.PeldedexRootRelativePathWithPrefix &&
                        (string.IsNullOrWhiteSpace(argument.Prefix) ||
                         argument.Prefix.Length > (isSchemaV2 ? 64 : 32) ||
                         argument.Prefix.Any(char.IsWhiteSpace) ||
                         argument.Prefix.Any(char.IsControl)))
                    {
                        errors.Add($"Launch argument {index} has an invalid path prefix.");
                    }
                }
                else if (argument.Kind == LaunchArgumentKind.ProfilePort)
                {
                    // If Network or Ports is null, ContainsKey yields null, which is not true.
                    // That case is reported as an undeclared port.
                    if (string.IsNullOrWhiteSpace(argument.Value) ||
                        profile.Network?.Ports?.ContainsKey(argument.Value) != true)
                    {
                        errors.Add($"Launch argument {index} references an undeclared profile port.");
                    }
                }
                else if (argument.Kind == LaunchArgumentKind.ProfilePortWithPrefix)
                {
                    // This kind is still checked for port and prefix after the schema error, so a
                    // v1 profile can get several messages for one argument.
                    if (!isSchemaV2)
                        errors.Add($"Launch argument {index} uses a schema-v2 argument kind in a schema-v1 profile.");
                    if (string.IsNullOrWhiteSpace(argument.Value) ||
                        profile.Network?.Ports?.ContainsKey(argument.Value) != true)
                    {
                        errors.Add($"Launch argument {index} references an undeclared profile port.");
                    }
                    if (!IsValidArgumentPrefix(argument.Prefix))
                        errors.Add($"Launch argument {index} has an invalid port prefix.");
                }
                else if (string.IsNullOrEmpty(argument.Value) && !isSchemaV2)
                {
                    errors.Add($"Launch argument {index} must not be empty.");
                }
                // Schema-v2 profiles reject a prefix on every kind except the two port kinds and
                // the path-with-prefix kind.
                if (isSchemaV2 &&
                    argument.Kind is not LaunchArgumentKind.ProfilePort and not LaunchArgumentKind.ProfilePortWithPrefix
                        and not LaunchArgumentKind.PeldedexRootRelativePathWithPrefix &&
                    argument.Prefix is not null)
                {
                    errors.Add($"Launch argument {index} has an unexpected prefix.");
                }
                // Only v2 rejects numeric values outside the declared enum members. A v1 profile
                // with an undefined kind falls through to the empty-value check.
                if (isSchemaV2 && !Enum.IsDefined(argument.Kind))
                    errors.Add($"Launch argument {index} has an unsupported kind.");
            }
        }
        // Runs even when package or launch checks already failed, so port errors still appear.
        ValidateNetwork(profile, errors);
        // A null dictionary and one with more than 32 entries share a single message.
        if (profile.GameSettings is null || profile.GameSettings.Count > 32)
        {
            errors.Add("Game settings must contain at most 32 values.");
        }
        else foreach (var setting in profile.GameSettings)
        {
            // Setting names follow the package-ID pattern. A null value makes the
            // control-character test yield null, which differs from false, so a null value is
            // rejected too.
            if (!PackageIdPattern().IsMatch(setting.Key) || setting.Value?.Length > 512 ||
                setting.Value?.Any(char.IsControl) != false)
                errors.Add($"Game setting '{setting.Key}' is invalid.");
        }
        return errors;
    }

    public static void ValidateAndThrow(ServerProfile profile)
    {
        var errors = Validate(profile);
        // Callers that need a hard stop use this; the exception carries the full list from
        // Validate.
        if (errors.Count != 0) throw new ProfileValidationException(errors);
    }

    /// <summary>
    /// Checks package metadata; adapterIdentity is consulted only when isSchemaV2 is true.
    /// </summary>
    private static void ValidatePackage(
        GamePackageMetadata package,
        GameAdapterProfileV2Identity? adapterIdentity,
        bool isSchemaV2,
        List<string> errors)
    {
        if (package.SchemaVersion != 1)
        {
            errors.Add($"Unsupported game package schema version {package.SchemaVersion}.");
        }
        if (string.IsNullOrWhiteSpace(package.PackageId) || !PackageIdPattern().IsMatch(package.PackageId))
            errors.Add("Package ID must contain only lowercase letters, digits, and single hyphens.");
        ValidateText(package.DisplayName, "Package display name", 128, errors);
        ValidateText(package.PackageVersion, "Package version", 32, errors);
        // Version.TryParse needs at least two components, so "1.0" passes and "1" fails.
        if (!Version.TryParse(package.PackageVersion, out _))
            errors.Add("Package version must be a numeric adapter version.");
        if (package.Compatibility is null)
        {
            errors.Add("Package compatibility metadata is required.");
        }
        else
        {
            ValidateText(package.Compatibility.MinimumPeldedexVersion, "Minimum Peldedex version", 32, errors);
            if (!Version.TryParse(package.Compatibility.MinimumPeldedexVersion, out _))
                errors.Add("Minimum Peldedex version is invalid.");
            if (package.Compatibility.MaximumPeldedexVersion is
                { } maximum && !Version.TryParse(maximum, out _))
            {
                errors.Add("Maximum Peldedex version is invalid.");
            }
        }
        if (package.Update is null)
        {
            errors.Add("Package update metadata is required.");
        }
        else
        {
            ValidateText(package.Update.Provider, "Package update provider", 128, errors);
            // The expected local manifest URI embeds the package ID, so it changes with each
            // package.
            const string localManifestPrefix = "peldedex-local://packages/";
            var localManifestUri = localManifestPrefix +
                $"{package.PackageId}/manifest-v1";
            // The local Peldedex identity holds only when provider, manifest URI, signature
            // algorithm and publisher key ID all match exactly; one differing field rejects the
            // whole identity.
            var exactLocalIdentity =
                string.Equals(package.Update.Provider, "Peldedex", StringComparison.Ordinal) &&
                Uri.TryCreate(package.Update.ManifestUri, UriKind.Absolute, out var localManifest) &&
                string.Equals(localManifest.AbsoluteUri, localManifestUri, StringComparison.Ordinal) &&
                string.Equals(package.Update.SignatureAlgorithm,
                    "ECDSA-P256-SHA256", StringComparison.Ordinal) &&
                string.Equals(package.Update.PublisherKeyId,
                    "remote-package-updates-disabled", StringComparison.Ordinal);
            // Two spellings of the legacy manifest URI are accepted, differing only in letter
            // case. They are compared ordinally as raw strings, without URI parsing.
            var recognizedV1MigrationIdentity =
                string.Equals(package.Update.Provider, "Legacy local package", StringComparison.Ordinal) &&
                (string.Equals(package.Update.ManifestUri,
                    "https://packages.example/peldedex/packages/legacy.json", StringComparison.Ordinal) ||
                 string.Equals(package.Update.ManifestUri,
                    "https://packages.example/Peldedex/Packages/legacy.json", StringComparison.Ordinal)) &&
                string.Equals(package.Update.SignatureAlgorithm,
                    "Ed25519", StringComparison.Ordinal) &&
                string.Equals(package.Update.PublisherKeyId,
                    PackageUpdateMetadata.LegacyPublisherKeyId, StringComparison.Ordinal);
            // Uses the same manifest URI, algorithm and key ID as the exact local identity. It
            // differs in the provider text and applies only to packages BuiltInGamePackageFacts
            // recognizes.
            var reviewedRemoteArtifactIdentity =
                BuiltInGamePackageFacts.IsKnown(package.PackageId) &&
                string.Equals(package.Update.Provider,
                    "Peldedex code-reviewed local package definition", StringComparison.Ordinal) &&
                Uri.TryCreate(package.Update.ManifestUri, UriKind.Absolute, out var remoteArtifactManifest) &&
                string.Equals(remoteArtifactManifest.AbsoluteUri, localManifestUri, StringComparison.Ordinal) &&
                string.Equals(package.Update.SignatureAlgorithm,
                    "ECDSA-P256-SHA256", StringComparison.Ordinal) &&
                string.Equals(package.Update.PublisherKeyId,
                    "remote-package-updates-disabled", StringComparison.Ordinal);
            // The expected legacy hosted manifest URI is computed per package ID. A known package
            // with another package's URI fails.
            var recognizedSchemaV1HostedMigrationIdentity =
                BuiltInGamePackageFacts.IsKnown(package.PackageId) &&
                string.Equals(package.Update.Provider,
                    PackageUpdateMetadata.LegacyHostedProvider, StringComparison.Ordinal) &&
                string.Equals(package.Update.ManifestUri,
                    PackageUpdateMetadata.LegacyHostedManifestUri(package.PackageId), StringComparison.Ordinal) &&
                string.Equals(package.Update.SignatureAlgorithm,
                    "Ed25519", StringComparison.Ordinal) &&
                string.Equals(package.Update.PublisherKeyId,
                    PackageUpdateMetadata.LegacyPublisherKeyId, StringComparison.Ordinal);
            // The publisher key ID must equal the adapter's signing-key ID. The manifest URI must
            // equal the locator rebuilt from the signed identity fields, so changing any signed
            // field invalidates the update identity.
            var exactAdapterV2RemoteArtifactIdentity = isSchemaV2 &&
                adapterIdentity is not null &&
                string.Equals(package.Update.Provider,
                    "Peldedex signed declarative adapter v2", StringComparison.Ordinal) &&
                string.Equals(package.Update.ManifestUri,
                    CreateAdapterV2ManifestIdentity(package.PackageId, adapterIdentity), StringComparison.Ordinal) &&
                string.Equals(package.Update.SignatureAlgorithm,
                    "ECDSA-P256-SHA256-DER", StringComparison.Ordinal) &&
                string.Equals(package.Update.PublisherKeyId,
                    adapterIdentity.SigningKeyId, StringComparison.Ordinal);
            // A v2 profile accepts only the adapter-derived identity. A v1 profile accepts any of
            // the four v1 forms and can never use the v2 form.
            var exactIdentity = isSchemaV2
                ? exactAdapterV2RemoteArtifactIdentity
                : exactLocalIdentity || recognizedV1MigrationIdentity ||
                    reviewedRemoteArtifactIdentity || recognizedSchemaV1HostedMigrationIdentity;
            if (!exactIdentity)
            {
                errors.Add(isSchemaV2
                    ? "Package update identity must exactly match the signed schema-v2 adapter identity."
                    : "Package update identity must be the exact local Peldedex identifier or a recognized fail-closed schema-v1 migration sentinel.");
            }
            // A wrong identity also triggers this second message, so an identity mismatch yields
            // two errors. Any enabled remote update or dropped signature or hash requirement is
            // rejected even when the identity matches.
            if (package.Update.RemoteUpdatesEnabled ||
                !package.Update.RequiresPublisherSignature ||
                !package.Update.RequiresSha256 ||
                !exactIdentity ||
                !string.Equals(package.Update.HashAlgorithm, "SHA-256", StringComparison.Ordinal))
            {
                errors.Add("Remote package updates must remain disabled and fail-closed with the code-owned signature and SHA-256 requirements.");
            }
        }
        if (package.Distribution is null)
        {
            errors.Add("Distribution metadata is required.");
        }
        else
        {
            ValidatePortablePath(package.Distribution.InstallDirectoryRelativePath, "Install directory", errors);
            // A null app ID and a zero app ID are treated alike.
            if (package.Distribution.Provider == DistributionProvider.SteamCmd &&
                (package.Distribution.SteamAppId is null or 0))
                errors.Add("A non-zero Steam app ID is required for SteamCMD packages.");
            // The install directory is compared as an exact string with forward slashes. An
            // equivalent path in another spelling, such as one with backslashes, is rejected.
            if (package.Distribution.Provider == DistributionProvider.HttpsZip &&
                (!isSchemaV2 ||
                 package.Distribution.SteamAppId is not null ||
                 package.Distribution.InstallDirectoryRelativePath !=
                     "Runtime/Games/" + package.PackageId ||
                 !package.Distribution.ValidateBeforeLaunch))
            {
                errors.Add("HTTPS ZIP distribution requires a signed schema-v2 profile with an isolated package runtime root and no Steam app identity.");
            }
        }
        if (package.FirewallRequirements is null)
        {
            errors.Add("Firewall requirements are required.");
            // Without a requirement list there is nothing to check, so the loop is skipped.
            return;
        }
        // The ID pattern allows only lowercase, so case-insensitive matching behaves like exact
        // matching for IDs that reach Add.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var requirement in package.FirewallRequirements)
        {
            if (requirement is null) { errors.Add("Firewall requirements must not contain null entries."); continue; }
            // Duplicates are checked only for IDs that pass the pattern, so an invalid ID is never
            // added to the set.
            if (string.IsNullOrWhiteSpace(requirement.Id) || !PackageIdPattern().IsMatch(requirement.Id))
                errors.Add("Firewall requirement IDs must contain only lowercase letters, digits, and single hyphens.");
            else if (!ids.Add(requirement.Id)) errors.Add($"Duplicate firewall requirement ID '{requirement.Id}'.");
            ValidateText(requirement.DisplayName, "Firewall display name", 128, errors);
            // The offset order is checked only when the port name is valid; the range itself is
            // resolved in ValidateNetwork.
            if (string.IsNullOrWhiteSpace(requirement.PortName) || !PackageIdPattern().IsMatch(requirement.PortName))
                errors.Add($"Firewall requirement '{requirement.Id}' has an invalid port name.");
            else if (requirement.StartOffset > requirement.EndOffset)
                errors.Add($"Firewall requirement '{requirement.Id}' has a reversed port-offset range.");
            ValidatePortablePath(requirement.ExecutableRelativePath, $"Firewall executable path for '{requirement.Id}'", errors);
            if (requirement.NetworkProfiles is null || requirement.NetworkProfiles.Count == 0)
                errors.Add($"Firewall requirement '{requirement.Id}' must select at least one Windows network profile.");
        }
    }

    /// <summary>
    /// A null identity returns early, so the field checks below never see null.
    /// </summary>
    private static void ValidateAdapterV2Identity(
        GameAdapterProfileV2Identity? identity,
        List<string> errors)
    {
        if (identity is null)
        {
            errors.Add("Schema-v2 server profiles require a signed adapter identity.");
            return;
        }
        if (string.IsNullOrWhiteSpace(identity.PublisherId) ||
            identity.PublisherId.Length > 64 ||
            !PackageIdPattern().IsMatch(identity.PublisherId))
            errors.Add("Schema-v2 adapter publisher ID is invalid.");
        // Zero and negative sequences are rejected; the first valid sequence is 1.
        if (identity.Sequence < 1)
            errors.Add("Schema-v2 adapter sequence must be positive.");
        if (!IsLowerHex(identity.SigningKeyId, 64))
            errors.Add("Schema-v2 adapter signing-key ID is invalid.");
        if (!IsLowerHex(identity.UnsignedEnvelopeSha256, 64))
            errors.Add("Schema-v2 adapter unsigned-envelope digest is invalid.");
        if (!IsLowerHex(identity.ArchiveSha256, 64))
            errors.Add("Schema-v2 adapter archive digest is invalid.");
    }

    // Build the expected v2 locator from already-validated signed fields. This
    // produces one fixed representation of the exact publisher, package,
    // sequence, and unsigned-envelope identity.
    private static string CreateAdapterV2ManifestIdentity(
        string packageId,
        GameAdapterProfileV2Identity identity)
    {
        return string.Concat(
            "peldedex-adapter-v2",
            "://",
            "packages",
            "/",
            identity.PublisherId,
            "/",
            packageId,
            "/",
            identity.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "/",
            identity.UnsignedEnvelopeSha256);
    }

    // Port prefixes must be non-empty, at most 64 characters, and free of
    // whitespace and control characters.
    private static bool IsValidArgumentPrefix(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 64 &&
        !value.Any(char.IsWhiteSpace) && !value.Any(char.IsControl);

    // Signed profile identities use fixed-width lowercase hexadecimal values.
    private static bool IsLowerHex(string? value, int length)
    {
        // Uppercase hex and any other length fail, so "ABCD…" of length 64 is rejected.
        return value is not null && value.Length == length &&
            value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Validates port names and ranges, then resolves each firewall requirement against its named
    /// port.
    /// </summary>
    private static void ValidateNetwork(ServerProfile profile, List<string> errors)
    {
        if (profile.Network is null)
        {
            errors.Add("Network configuration is required.");
            return;
        }
        if (profile.Network.Ports is null)
        {
            errors.Add("Profile ports are required.");
            return;
        }
        foreach (var port in profile.Network.Ports)
        {
            if (!PackageIdPattern().IsMatch(port.Key))
                errors.Add($"Profile port name '{port.Key}' is invalid.");
            if (port.Value is < 1 or > 65535)
                errors.Add($"Profile port '{port.Key}' is outside 1-65535.");
        }
        // Package may be null here, because this runs regardless of the earlier package result.
        if (profile.Package?.FirewallRequirements is null) return;
        // Null entries and null port names are skipped because ValidatePackage already reported
        // them.
        foreach (var requirement in profile.Package.FirewallRequirements.Where(value => value is not null && value.PortName is not null))
        {
            if (!profile.Network.Ports.TryGetValue(requirement.PortName, out var port))
            {
                errors.Add($"Firewall requirement '{requirement.Id}' references undeclared port '{requirement.PortName}'.");
                continue;
            }
            // Widening to long keeps port plus offset from overflowing int. Port 7777 with
            // EndOffset 60000 gives 67777, which is reported as out of range.
            var first = (long)port + requirement.StartOffset;
            var last = (long)port + requirement.EndOffset;
            if (first is < 1 or > 65535 || last is < 1 or > 65535)
                errors.Add($"Firewall requirement '{requirement.Id}' resolves outside 1-65535.");
        }
    }

    private static void ValidateText(string? value, string fieldName, int maximumLength, List<string> errors)
    {
        // Whitespace-only text counts as missing, and the length check is then skipped.
        if (string.IsNullOrWhiteSpace(value)) { errors.Add($"{fieldName} is required."); return; }
        if (value.Length > maximumLength)
            errors.Add($"{fieldName} must be no longer than {maximumLength} characters.");
    }

    private static void ValidatePortablePath(string? value, string fieldName, List<string> errors)
    {
        // The message reuses the reason given by SafeRelativePath; the normalized path is
        // discarded.
        if (!SafeRelativePath.TryNormalize(value, out _, out var reason))
            errors.Add($"{fieldName} is invalid: {reason}");
    }

    /// <summary>
    /// Matches lowercase alphanumeric runs joined by single hyphens. "conan-exiles" passes; "a--b",
    /// "-a" and "A" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageIdPattern();
}
