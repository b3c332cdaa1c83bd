/*
 * Validates several optional adapter manifest features and serializes a canonical timestamp. The
 * features are output capture with event-log player tracking, store links, composed raw HTTPS
 * downloads, one fixed role-credential binding and a Valheim stop mode. Each validator compares
 * the declared minimum host version against the version that feature needs and throws
 * InvalidDataException on the first broken rule. Most of them return without checks when their
 * feature is absent. Shared static state is limited to read-only encoding, JSON options and
 * envelope property lists. The nested converter limits timestamps to whole UTC seconds in both
 * directions.
 */
namespace Peldedex.Core.Packages;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>Codec and validator for separately signed declarative game adapters.</summary>
public static partial class GameAdapterPackageV2Codec
{
    private static readonly Version EarliestV2PeldedexVersion = new(0, 9, 0);
    /// <summary>
    /// Emits no byte order mark and throws on invalid byte sequences rather than substituting
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private static readonly string[] RootProperties = ["SchemaVersion", "PackageType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"];
    /// <summary>
    /// Identical to RootProperties except that Signature is omitted.
    /// </summary>
    private static readonly string[] UnsignedRootProperties = ["SchemaVersion", "PackageType", "SigningAlgorithm", "SigningKeyId", "Payload"];

    private static void ValidateOutputAndEventLog(GameAdapterPackageV2Manifest manifest, Version minimum, IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes)
    {
        var output = manifest.Process.OutputCapture;
        if (output is not null)
        {
            // Bounds are 64 KiB to 16 MiB per file, 1 to 10 retained files and 256 to 16384
            // characters per line. A zero launcher handoff timeout is required, and the capture
            // path must equal the displayed primary log path so both point at the same file.
            if (minimum < new Version(0, 9, 103) || !Enum.IsDefined(output.Encoding) || output.MaximumFileBytes is < 65536 or > 16777216 || output.RetainedFileCount is < 1 or > 10 || output.MaximumLineCharacters is < 256 or > 16384 || manifest.Process.LauncherHandoffTimeoutSeconds != 0 || output.RelativePath != manifest.Presentation.PrimaryLogRelativePath)
                throw new InvalidDataException("Output capture requires a supported bounded direct-launch contract and matching display log on host 0.9.103 or newer.");

            RequirePathTemplate(output.RelativePath, "output capture");
            // The prefix check is ordinal, so a differently cased Logs segment is rejected even if
            // the template check passed.
            if (!output.RelativePath.StartsWith("Data/Servers/{profile-id}/Logs/", StringComparison.Ordinal))
                throw new InvalidDataException("Output capture must remain in the profile data Logs directory.");

            // For the path "Data/Servers/{profile-id}/Logs/server.log" this leaves "server.log",
            // whose 10 characters pass the bounds below.
            var filename = output.RelativePath["Data/Servers/{profile-id}/Logs/".Length..];
            // The minimum length of 5 is one leading letter or digit plus ".log". Because '/' is
            // not an allowed character, the name cannot reach a subdirectory.
            if (filename.Length is < 5 or > 64 || !filename.EndsWith(".log", StringComparison.Ordinal) || !char.IsAsciiLetterOrDigit(filename[0]) || filename.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_'))
                throw new InvalidDataException("Output capture requires a bounded single ASCII log filename.");

            // A null settings document list yields null rather than true, so it counts as no
            // collision.
            if (manifest.SettingsDocuments?.Any(document => document is not null && document.RelativePath == output.RelativePath) == true)
                throw new InvalidDataException("Output capture cannot overwrite a settings document.");
        }

        var events = manifest.Players;
        if (events.Provider != GameAdapterPlayerProviderKind.EventLog)
            return;

        // The epoch probe must exist, report Ready and read a current-run text log. EventLog also
        // excludes a current-players probe and needs at least one join probe and one leave probe.
        if (minimum < new Version(0, 9, 103) || events.CurrentPlayersProbeId is not null || events.JoinProbeIds.Count is 0 || events.LeaveProbeIds.Count is 0 || events.ActivityLogProbeId is null || !probes.TryGetValue(events.ActivityLogProbeId, out var epoch) || epoch.Result != GameAdapterProbeResultKind.Ready || !IsCurrentTextLog(epoch))
            throw new InvalidDataException("EventLog requires a current-run Ready text-log epoch and join and leave probes on host 0.9.103 or newer.");

        // Every join and leave id must resolve to a current-run text-log probe that reads the same
        // file as the epoch probe. An unknown id fails here too.
        foreach (var id in events.JoinProbeIds.Concat(events.LeaveProbeIds))
            if (!probes.TryGetValue(id, out var probe) || !IsCurrentTextLog(probe) || probe.SourceRelativePath != epoch.SourceRelativePath)
                throw new InvalidDataException("EventLog epoch and event probes must use the same current-run text log.");
    }

    /// <summary>
    /// All three conditions must hold, so a text pattern on a non-log source is not a current text
    /// log.
    /// </summary>
    private static bool IsCurrentTextLog(GameAdapterProbeDefinition probe) => probe.SourceKind == GameAdapterProbeSourceKind.LogFile && probe.MatchKind == GameAdapterProbeMatchKind.TextPattern && probe.CurrentRunOnly;

    private static void ValidateStoreUrl(string? value, Version minimum)
    {
        if (value is null)
            return;
        // From 0.9.103 only Steam store URLs pass. Other parsed URLs need 0.9.123, so a minimum of
        // 0.9.110 with a website URL throws.
        if (minimum < new Version(0, 9, 103) || GameAdapterStoreUri.TryParse(value) is null || (!GameAdapterStoreUri.IsSteamStore(value) && minimum < new Version(0, 9, 123)))
            throw new InvalidDataException("StoreUrl requires a canonical Steam game URL from host103, or a signed canonical official HTTPS website URL from host123.");
    }

    private static void ValidateHttpsRawFiles(GameAdapterHttpsZipDistributionDefinition zip, string installRoot, Version minimum)
    {
        if (zip.RawFiles is null)
            return;
        // One to eight raw files are allowed, and archive entries plus raw files together stay
        // within the mapped-file limit.
        if (minimum < new Version(0, 9, 123) || zip.RawFiles.Count is < 1 or > 8 || zip.Files.Count + zip.RawFiles.Count > MaximumHttpsZipMappedFiles)
            throw new InvalidDataException("Composed HTTPS raw files require host123 and bounded nonempty inventory.");

        // Seeding the set with the archive URL stops a raw file from re-downloading the archive
        // itself.
        var urls = new HashSet<string>(StringComparer.Ordinal) { zip.Url };
        var archiveBytes = zip.ArchiveLength;
        // Raw files are added to both running totals, because each one is downloaded and also
        // lands on disk unexpanded.
        var expandedBytes = zip.Files.Sum(static file => file.Length);
        foreach (var raw in zip.RawFiles)
        {
            // The hash must be exactly 64 lowercase hex characters, and each length lies between 1
            // and the archive byte cap.
            if (raw is null || raw.Length is < 1 or > MaximumHttpsZipArchiveBytes || !IsLowerHex(raw.Sha256, 64))
                throw new InvalidDataException("A raw HTTPS file has invalid signed identity or bounds.");
            ValidateRawHttpsUrl(raw.Url);
            RequireCanonicalPath(raw.DestinationRelativePath, "raw HTTPS destination");
            // The destination must also stay canonical once joined under the install root, not
            // just on its own.
            RequireCanonicalPath(installRoot + '/' + raw.DestinationRelativePath, "installed raw HTTPS destination");
            // Forbidden extensions are checked on both the destination name and the source URL
            // path, so renaming either side alone does not pass.
            if (!urls.Add(raw.Url) || IsForbiddenRawExtension(Path.GetExtension(raw.DestinationRelativePath)) || IsForbiddenRawExtension(Path.GetExtension(new Uri(raw.Url).AbsolutePath)))
                throw new InvalidDataException("Raw HTTPS files cannot duplicate sources or install scripts/hooks/installers.");
            archiveBytes += raw.Length;
            expandedBytes += raw.Length;
            // The totals are checked after every raw file. For example, an archive already at the
            // cap fails on the first raw file of any length.
            if (archiveBytes > MaximumHttpsZipArchiveBytes || expandedBytes > zip.MaximumExpandedBytes)
                throw new InvalidDataException("Composed HTTPS objects exceed the original aggregate download or expansion bound.");
        }

        // Case-insensitive keys make "Game/a.dll" and "game/A.dll" collide, as they would on a
        // case-insensitive file system.
        var destinations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var installed = GameAdapterHttpsZipInventory.GetInstalledFiles(zip);
        foreach (var file in installed)
            if (!destinations.TryAdd(file.DestinationRelativePath, file.DestinationRelativePath))
                throw new InvalidDataException("Composed HTTPS destinations duplicate or case-collide.");
        // Maps each directory prefix, case-insensitively, to the first casing seen for it.
        var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in installed)
        {
            var parts = file.DestinationRelativePath.Split('/');
            // Walks every proper prefix. "bin/x/a.dll" yields "bin" and "bin/x", but not the file
            // itself.
            for (var length = 1; length < parts.Length; length++)
            {
                var directory = string.Join('/', parts.Take(length));
                // A prefix fails if it is also a file destination, or if it was seen with other
                // casing. For example, "bin/a" then "Bin/b" finds "bin" stored and differing from
                // "Bin".
                if (destinations.ContainsKey(directory) || directories.TryGetValue(directory, out var existing) && existing != directory)
                    throw new InvalidDataException("Composed HTTPS files contain directory prefix or casing collisions.");
                directories[directory] = directory;
            }
        }
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot and matching ignores case, so ".PS1" is also
    /// rejected.
    /// </summary>
    private static bool IsForbiddenRawExtension(string extension) => ((ReadOnlySpan<string>)[".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".sh", ".msi"]).Contains(extension, StringComparer.OrdinalIgnoreCase);

    private static void ValidateRawHttpsUrl(string value)
    {
        // Requires HTTPS on port 443 without user info, query, fragment, '%', backslash,
        // whitespace or non-ASCII characters, and a lowercase dotted DNS host whose labels hold 1
        // to 63 a-z, 0-9 or '-' characters with no edge hyphens. Reserved suffixes fail. The exact
        // match with AbsoluteUri rejects any form the parser would rewrite, such as an explicit
        // ":443", which AbsoluteUri drops.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c > 127) || value.IndexOfAny(['%', '\\']) >= 0 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.HostNameType != UriHostNameType.Dns || uri.Host != uri.Host.ToLowerInvariant() || !uri.Host.Contains('.') || uri.Host.EndsWith('.') || uri.AbsolutePath.EndsWith('/') || !string.Equals(value, uri.AbsoluteUri, StringComparison.Ordinal) || uri.Host.Split('.').Any(label => label.Length is < 1 or > 63 || label.StartsWith('-') || label.EndsWith('-') || !label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')) || new[] { ".localhost", ".local", ".internal", ".invalid", ".test", ".onion" }.Any(suffix => uri.Host.EndsWith(suffix, StringComparison.Ordinal)))
            throw new InvalidDataException("A raw file requires an exact canonical public DNS HTTPS endpoint without redirects or credentials.");
    }

    /// <summary>Schema-validates the exact fixed existing-role credential binding without storing or logging its values.</summary>
    private static void ValidateRoleCredentials(GameAdapterPackageV2Manifest manifest, Version minimum, IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        var documents = manifest.SettingsDocuments.Where(d => d.Kind == GameAdapterSettingsDocumentKind.RoleCredentials).ToArray();
        if (documents.Length == 0)
            return;
        // Exactly one such document is allowed, and only for the official Enshrouded package:
        // single instance, a SteamCmd install with app id 2278520, and the server executable
        // launched from its install directory.
        if (documents.Length != 1 || minimum < new Version(0, 9, 90) || manifest.PackageId != "enshrouded" || manifest.PublisherId != "peldedex-official" || manifest.Presentation.MaximumInstances != 1 || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd || manifest.Distribution.SteamAppId != 2278520u || manifest.Launch.ExecutableRelativePath != manifest.Distribution.InstallDirectoryRelativePath + "/enshrouded_server.exe" || manifest.Launch.WorkingDirectoryRelativePath != manifest.Distribution.InstallDirectoryRelativePath)
            throw InvalidRoles();
        var document = documents[0];
        // A document of this kind with no binding object is treated as invalid.
        var binding = document.RoleCredentials ?? throw InvalidRoles();
        var target = manifest.Distribution.InstallDirectoryRelativePath + "/enshrouded_server.json";
        // The target must be the existing server JSON next to the executable and written
        // ExistingOnly, with no container or mappings. The credential ids are fixed, the role ids
        // are identifiers up to 64 characters, and all four ids must differ ignoring case.
        if (document.RelativePath != target || document.WriteMode != GameAdapterSettingsWriteMode.ExistingOnly || document.Container is not null || document.Mappings.Count is not 0 || binding.Provider != GameAdapterRoleCredentialProviderKind.EnshroudedExistingRoles || binding.AdminCredentialSettingId != "admin-password" || binding.JoinCredentialSettingId != "password" || !IsIdentifier(binding.AdminRoleSettingId, 64) || !IsIdentifier(binding.JoinRoleSettingId, 64) || new[] { binding.AdminRoleSettingId, binding.JoinRoleSettingId, binding.AdminCredentialSettingId, binding.JoinCredentialSettingId }.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 4)
            throw InvalidRoles();
        var roleRequests = RoleCredentials(binding, settings);
        // Both role settings are validated before their derived identities are compared, and two
        // roles with the same identity, ignoring case, are rejected.
        if (string.Equals(EnshroudedRoleCredentialProvider.RoleIdentity(roleRequests.Admin.DefaultValue), EnshroudedRoleCredentialProvider.RoleIdentity(roleRequests.Join.DefaultValue), StringComparison.OrdinalIgnoreCase))
            throw InvalidRoles();
        var passwordRequests = CredentialSettings(binding, settings);
        // Only literal defaults can be compared here. Other default kinds are covered by the
        // DistinctFrom rule below.
        if (passwordRequests.Admin.DefaultKind == GameAdapterDefaultValueKind.Literal && passwordRequests.Join.DefaultKind == GameAdapterDefaultValueKind.Literal && passwordRequests.Admin.DefaultValue == passwordRequests.Join.DefaultValue)
            throw InvalidRoles();
        // At least one password setting must declare DistinctFrom the other, so the admin and join
        // passwords are kept apart at entry time.
        if (!passwordRequests.Admin.Constraints.Any(c => c.Kind == GameAdapterSettingConstraintKind.DistinctFrom && c.OtherSettingId == passwordRequests.Join.Id) && !passwordRequests.Join.Constraints.Any(c => c.Kind == GameAdapterSettingConstraintKind.DistinctFrom && c.OtherSettingId == passwordRequests.Admin.Id))
            throw InvalidRoles();
        // This explicit return separates the checks above from the local helper functions below.
        return;

        (GameAdapterSettingDefinition Admin, GameAdapterSettingDefinition Join) RoleCredentials(GameAdapterRoleCredentialsDefinition binding, IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
        {
            // Both role settings must be required Text settings whose literal default yields a
            // nonempty role identity.
            if (!settings.TryGetValue(binding.AdminRoleSettingId, out var admin) || admin.Kind != GameAdapterSettingKind.Text || !admin.Required || admin.DefaultKind != GameAdapterDefaultValueKind.Literal || admin.DefaultValue is null || EnshroudedRoleCredentialProvider.RoleIdentity(admin.DefaultValue).Length is 0 || !settings.TryGetValue(binding.JoinRoleSettingId, out var join) || join.Kind != GameAdapterSettingKind.Text || !join.Required || join.DefaultKind != GameAdapterDefaultValueKind.Literal || join.DefaultValue is null || EnshroudedRoleCredentialProvider.RoleIdentity(join.DefaultValue).Length is 0)
                throw InvalidRoles();
            return (admin, join);
        }

        (GameAdapterSettingDefinition Admin, GameAdapterSettingDefinition Join) CredentialSettings(GameAdapterRoleCredentialsDefinition binding, IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
        {
            // Both credential settings must be required Password settings. Their defaults are
            // checked by the caller, not here.
            if (!settings.TryGetValue(binding.AdminCredentialSettingId, out var admin) || admin.Kind != GameAdapterSettingKind.Password || !admin.Required || !settings.TryGetValue(binding.JoinCredentialSettingId, out var join) || join.Kind != GameAdapterSettingKind.Password || !join.Required)
                throw InvalidRoles();
            return (admin, join);
        }
    }

    /// <summary>Authorizes only the official signing key for role credential declarations.</summary>
    internal static void RequireRoleCredentialSigningKey(GameAdapterPackageV2Manifest manifest, string signingKeyId)
    {
        // Either marker triggers the key check, so a binding attached to a document of another
        // kind still needs the official key.
        if (manifest.SettingsDocuments.Any(d => d.RoleCredentials is not null || d.Kind == GameAdapterSettingsDocumentKind.RoleCredentials) && !EnshroudedRoleCredentialProvider.IsOfficialSigningKeyId(signingKeyId))
            throw InvalidRoles();
    }

    /// <summary>Validates a role id or credential setting value.</summary>
    internal static bool IsValidRoleCredentialSettingValue(string value, GameAdapterSettingDefinition definition)
        => value.Length > 0 && IsValidSettingText(value, definition.MaximumLength, definition.CharacterPolicy);

    /// <summary>
    /// Returns a fresh exception with one shared message, so the failures above do not reveal which
    /// rule failed.
    /// </summary>
    private static InvalidDataException InvalidRoles()
        => new("The fixed existing-role credential declaration is invalid or unsupported.");

    private static void ValidateValheimBreakSaveExit(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        if (process.StopKind != GameAdapterStopKind.ValheimBreakSaveExit)
            return;
        // Valid only on host 0.9.126 or newer for the official Valheim SteamCmd package (app id
        // 896660). The single managed executable must be the launched server, with no auxiliary
        // executables, launcher handoff, console owner, output capture, native file output or
        // first-run step.
        if (minimum < new Version(0, 9, 126) || manifest.PackageId != "valheim" || manifest.PublisherId != "peldedex-official" || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd || manifest.Distribution.SteamAppId != 896660 || manifest.Launch.ExecutableRelativePath != ValheimServerExecutableRelativePath || process.ManagedExecutableRelativePaths.Count != 1 || process.ManagedExecutableRelativePaths[0] != ValheimServerExecutableRelativePath || process.AuxiliaryExecutableRelativePaths.Count != 0 || process.LauncherHandoffTimeoutSeconds != 0 || process.ConsoleOwner is not null || process.OutputCapture is not null || process.NativeFileOutput is not null || process.FirstRun is not null)
            throw new InvalidDataException("The Valheim save-and-exit stop requires host 0.9.126 and the exact official Valheim server launch.");
    }

    private sealed class CanonicalUtcSecondsConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only the exact pattern with a literal Z is accepted, so offsets and fractional
            // seconds fail to parse. A null string also fails, which raises the JsonException.
            if (!DateTimeOffset.TryParseExact(reader.GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
                throw new JsonException("PublishedAtUtc must use canonical UTC seconds.");
            return value;
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Refusing non-zero offsets and sub-second ticks makes Write emit only values that
            // Read accepts unchanged, so timestamps round-trip exactly.
            if (value.Offset != TimeSpan.Zero || value.Ticks % TimeSpan.TicksPerSecond != 0)
                throw new JsonException("PublishedAtUtc must use canonical UTC seconds.");
            writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }
}
