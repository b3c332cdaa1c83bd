/*
 * Checks stored server profiles against the four built-in adapters (core-keeper, windrose,
 * valheim, icarus) and upgrades the older released shapes that are accepted.
 * TryUpgradeReleasedProfile first normalizes the update-metadata record, then sends the profile to
 * a per-package routine. Each routine reads the editable values, rebuilds a canonical profile with
 * that package's factory, and compares whole profiles as JSON. Any difference outside the listed
 * older shapes throws InvalidDataException. Validate and GetOwnedFirewallRequirementIds hand the
 * package-specific checks to the Trusted*Profile types, and the firewall method also limits which
 * firewall ids a profile may declare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Serialization;

namespace Peldedex.Service;

/// <summary>
/// Central compile-time trust boundary for Peldedex's built-in adapters.
/// The profile stores only the immutable package id and adapter version; the
/// executable owns the package manifest, launch contract and firewall identities.
/// </summary>
internal static class TrustedServerProfile
{
    /// <summary>
    /// Upgrades only exact profiles produced by Peldedex releases before the
    /// standard adapter schema was introduced. The profile package id,
    /// background Platform throttle and already-upgraded package compatibility envelope select the
    /// complete expected adapter shape; none of those hints is trusted by
    /// itself. Unknown editable settings and any launch/firewall/health drift are
    /// rejected before this helper synthesizes the explicit adapter schema. A
    /// profile with no Platform throttle and the current package envelope must already equal the
    /// current trusted adapter exactly, without writing synthetic defaults.
    /// </summary>
    public static bool TryUpgradeReleasedProfile(ServerProfile profile, out ServerProfile upgraded)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // An id that BuiltInGamePackageFacts does not recognize is handed back untouched with
        // false, so no normalization is tried for it.
        if (!BuiltInGamePackageFacts.IsKnown(profile.Package.PackageId))
        {
            upgraded = profile;
            return false;
        }

        // Every adapter routine receives the normalized profile. A profile whose only difference
        // was an accepted update record is therefore compared with that record already replaced.
        ServerProfile normalized = NormalizeReleasedUpdateIdentity(profile, out bool updateIdentityChanged);
        upgraded = normalized;
        bool adapterChanged;
        if (normalized.Package.PackageId == "core-keeper")
        {
            adapterChanged = TryNormalizeCoreKeeperProfile(normalized, out upgraded);
        }
        else if (normalized.Package.PackageId == "windrose")
        {
            adapterChanged = TryNormalizeWindRoseProfile(normalized, out upgraded);
        }
        else if (normalized.Package.PackageId == "valheim")
        {
            adapterChanged = TryNormalizeValheimProfile(normalized, out upgraded);
        }
        else if (normalized.Package.PackageId == "icarus")
        {
            adapterChanged = TryNormalizeIcarusProfile(normalized, out upgraded);
        }
        else
        {
            return false;
        }
        // The non-short-circuit OR combines two flags that are both already computed. The result
        // is true when either the update record or the adapter shape was rewritten.
        return updateIdentityChanged | adapterChanged;
    }

    /// <summary>
    /// Swaps the stored update record for the compiled one for this package id, but only when the
    /// stored record is one of two exact recognized forms. Any other record is returned as-is with
    /// changed false.
    /// </summary>
    private static ServerProfile NormalizeReleasedUpdateIdentity(
        ServerProfile profile,
        out bool changed)
    {
        changed = false;
        PackageUpdateMetadata currentUpdate = profile.Package.Update;
        PackageUpdateMetadata expectedUpdate =
            BuiltInPackageVersioning.Update(profile.Package.PackageId);

        // Normalise exactly the transitional provider string without changing
        // the compiled endpoint, signer, hash or remote kill switch.
        bool transitionalLabelOnly = string.Equals(
                currentUpdate.Provider,
                "Peldedex code-reviewed local package definition",
                StringComparison.Ordinal) &&
            UpdateMetadataEqual(
                currentUpdate,
                expectedUpdate with
                {
                    Provider = "Peldedex code-reviewed local package definition"
                });
        // Matches only the complete legacy hosted record: the legacy provider, the legacy manifest
        // URI built for this package id, remote updates off, signature and SHA-256 both required,
        // Ed25519, the legacy key id and SHA-256. Changing any one of these fields leaves the
        // record alone.
        bool releasedUnavailableIdentity = string.Equals(
                currentUpdate.Provider,
                PackageUpdateMetadata.LegacyHostedProvider,
                StringComparison.Ordinal) &&
            // v1.1.x stored the old hosted endpoint shape only as an inert migration reference. This is residency, not a matched update identity, and provides no transport or publisher trust.
            string.Equals(
                currentUpdate.ManifestUri,
                PackageUpdateMetadata.LegacyHostedManifestUri(profile.Package.PackageId),
                StringComparison.Ordinal) &&
            !currentUpdate.RemoteUpdatesEnabled &&
            currentUpdate.RequiresPublisherSignature &&
            currentUpdate.RequiresSha256 &&
            string.Equals(currentUpdate.SignatureAlgorithm, "Ed25519", StringComparison.Ordinal) &&
            string.Equals(
                currentUpdate.PublisherKeyId,
                PackageUpdateMetadata.LegacyPublisherKeyId,
                StringComparison.Ordinal) &&
            string.Equals(currentUpdate.HashAlgorithm, "SHA-256", StringComparison.Ordinal);

        if (!transitionalLabelOnly && !releasedUnavailableIdentity)
        {
            return profile;
        }

        changed = true;
        // Only Update is replaced; every other profile and package member is kept as stored.
        return profile with
        {
            Package = profile.Package with { Update = expectedUpdate }
        };
    }

    /// <summary>
    /// Compares the serialized JSON trees rather than using record equality, so every serialized
    /// member counts, nested values included.
    /// </summary>
    private static bool UpdateMetadataEqual(
        PackageUpdateMetadata left,
        PackageUpdateMetadata right)
    {
        return JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(left, PeldedexJson.Options),
            JsonSerializer.SerializeToElement(right, PeldedexJson.Options));
    }

    private static bool TryNormalizeCoreKeeperProfile(
        ServerProfile profile,
        out ServerProfile upgraded)
    {
        // Throws unless both schema versions are 1 and the profile id is non-empty, before either
        // version branch runs.
        EnsureSchemaAndIdentity(profile, "core-keeper");

        // Current adapter version: the profile is rebuilt from its own values and must equal that
        // rebuild, or equal it apart from connection identifier metadata.
        if (string.Equals(
                profile.Package.PackageVersion,
                "1.0.0",
                StringComparison.Ordinal))
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            // Password is the only allowed editable setting. World name, player limit and game
            // port come from the launch arguments and the network port map.
            Dictionary<string, string> exact = ReadExactSettings(
                profile,
                new HashSet<string>(new[] { "password" }, StringComparer.OrdinalIgnoreCase));
            string worldName = ReadLiteralFollowing(profile, "-worldname", "core-keeper");
            int maximumPlayers = ParseInteger(
                ReadLiteralFollowing(profile, "-maxplayers", "core-keeper"), "maxplayers", 1, 100);
            // The game port must lie in 1..65534, so a stored 65535 is rejected here before the
            // factory runs.
            int gamePort = ReadRequiredPort(profile, "game", "core-keeper", 1, 65534);
            ServerProfile current = CoreKeeperProfileFactory.Create(
                "Core Keeper",
                worldName,
                maximumPlayers,
                gamePort,
                exact["password"],
                profile.Id,
                profile.AllowPublicFirewallProfile);
            // The stored profile already matches the factory output exactly, so the original is
            // returned and nothing is reported as changed.
            if (ProfilesEqual(profile, current))
            {
                upgraded = profile;
                return false;
            }
            // The same rebuild with ConnectionIdentifierKind cleared. A profile that differs from
            // the canonical one only by lacking this value is upgraded to the canonical profile.
            ServerProfile withoutGeneratedMetadata = current with
            {
                Package = current.Package with { ConnectionIdentifierKind = null }
            };
            // A mismatch with both the full and the metadata-less rebuild counts as drift.
            if (!ProfilesEqual(profile, withoutGeneratedMetadata))
            {
                throw new InvalidDataException(
                    "The profile does not match Peldedex's trusted Core Keeper package definition.");
            }
            upgraded = current;
            return true;
        }

        // Apart from 1.0.0, only the legacy version string "1.0" is accepted; any other value
        // throws.
        if (!string.Equals(profile.Package.PackageVersion, "1.0", StringComparison.Ordinal))
        {
            throw UnsupportedAdapterVersion(profile, "core-keeper");
        }
        // A legacy profile must have an empty settings map, which is why the rebuild below uses an
        // empty password.
        EnsureNoLegacySettings(profile, "core-keeper");
        ServerProfileValidator.ValidateAndThrow(profile);

        string legacyWorldName = ReadLiteralFollowing(profile, "-worldname", "core-keeper");
        int legacyMaximumPlayers = ParseInteger(
            ReadLiteralFollowing(profile, "-maxplayers", "core-keeper"),
            "maxplayers",
            1,
            100);
        int legacyGamePort = ReadRequiredPort(
            profile,
            "game",
            "core-keeper",
            1,
            65534);
        ServerProfile passwordlessCanonical;
        try
        {
            // Values read from the legacy launch line go through the current factory, so the
            // upgraded profile is whatever the factory builds from them.
            passwordlessCanonical = CoreKeeperProfileFactory.Create(
                "Core Keeper",
                legacyWorldName,
                legacyMaximumPlayers,
                legacyGamePort,
                string.Empty,
                profile.Id,
                profile.AllowPublicFirewallProfile);
        }
        catch (ArgumentException exception)
        {
            // A factory ArgumentException becomes the InvalidDataException used for every other
            // rejection in this class.
            throw new InvalidDataException("The released Core Keeper profile contains invalid editable settings.", exception);
        }

        // Rewraps the canonical rebuild in the legacy package metadata and stored display name.
        // The display name only takes part in the comparison; the upgrade result keeps the
        // factory's.
        ServerProfile legacyMetadata = CreateLegacyMetadataProfile(
            passwordlessCanonical,
            profile.DisplayName);
        // A second accepted legacy form has its -logfile value replaced by a root-relative path.
        // For an id shown as 3f2a…-…, this gives Logs/Servers/3f2a…-…/CoreKeeperServer.log, using
        // the hyphenated "D" format.
        ServerProfile withLog = ReplaceArgumentAfter(
            legacyMetadata,
            "-logfile",
            LaunchArgument.RootRelativePath($"Logs/Servers/{profile.Id:D}/CoreKeeperServer.log"));
        // The stored profile must equal one of the two legacy forms exactly; equality with neither
        // throws.
        if (!ProfilesEqual(profile, legacyMetadata) && !ProfilesEqual(profile, withLog))
        {
            throw new InvalidDataException(
                "The released Core Keeper profile does not match an allowlisted legacy adapter shape.");
        }
        // The result is the current canonical shape with an empty password, not the legacy form
        // that matched.
        upgraded = passwordlessCanonical;
        return true;
    }

    /// <summary>
    /// Follows the Core Keeper pattern. Here all five editable values, including the
    /// direct-connection switch and port, are stored as game settings rather than read from launch
    /// arguments.
    /// </summary>
    private static bool TryNormalizeWindRoseProfile(
        ServerProfile profile,
        out ServerProfile upgraded)
    {
        EnsureSchemaAndIdentity(profile, "windrose");
        if (string.Equals(
                profile.Package.PackageVersion,
                "1.0.0",
                StringComparison.Ordinal))
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            Dictionary<string, string> exact = ReadExactSettings(
                profile,
                new HashSet<string>(
                    new[]
                    {
                        "server-name",
                        "password",
                        "max-players",
                        "use-direct-connection",
                        "direct-connection-port"
                    },
                    StringComparer.OrdinalIgnoreCase));
            bool directConnection = ParseBoolean(
                exact["use-direct-connection"],
                "use-direct-connection");
            // The direct-connection port may take the full 1..65535 range, unlike the Core Keeper
            // game port.
            int directPort = ParseInteger(
                exact["direct-connection-port"],
                "direct-connection-port",
                1,
                65535);
            int maximumPlayers = ParseInteger(
                exact["max-players"],
                "max-players",
                1,
                100);
            // The rebuild copies AllowPublicFirewallProfile from the stored profile, so that flag
            // can never be the source of a mismatch on this path.
            ServerProfile current = WindRoseProfileFactory.Create(
                "WindRose",
                profile.Id,
                directConnection,
                directPort,
                exact["server-name"],
                exact["password"],
                maximumPlayers,
                profile.AllowPublicFirewallProfile);
            if (ProfilesEqual(profile, current))
            {
                upgraded = profile;
                return false;
            }
            ServerProfile withoutGeneratedMetadata = current with
            {
                Package = current.Package with { ConnectionIdentifierKind = null }
            };
            if (!ProfilesEqual(profile, withoutGeneratedMetadata))
            {
                throw new InvalidDataException(
                    "The profile does not match Peldedex's trusted WindRose package definition.");
            }
            upgraded = current;
            return true;
        }

        if (!string.Equals(profile.Package.PackageVersion, "1.0", StringComparison.Ordinal))
        {
            throw UnsupportedAdapterVersion(profile, "windrose");
        }
        // Legacy WindRose profiles carry no settings at all. They are accepted only when they
        // match the factory's fixed defaults.
        EnsureNoLegacySettings(profile, "windrose");
        ServerProfileValidator.ValidateAndThrow(profile);

        // Fixed inputs: direct connection off, port 7777, name "WindRose", empty password, 10
        // players, public firewall profile off. A legacy profile whose launch, network or firewall
        // shape differs from what these values build is rejected below.
        ServerProfile passwordlessDefaults = WindRoseProfileFactory.Create(
            "WindRose",
            profile.Id,
            false,
            7777,
            "WindRose",
            string.Empty,
            10,
            false);
        ServerProfile withoutSecret = CreateLegacyMetadataProfile(
            passwordlessDefaults,
            profile.DisplayName);
        if (!ProfilesEqual(profile, withoutSecret))
        {
            throw new InvalidDataException(
                "The released WindRose profile does not match the allowlisted legacy adapter shape.");
        }
        upgraded = passwordlessDefaults;
        return true;
    }

    /// <summary>
    /// Builds the legacy comparison shape: the stored display name, package version "1.0", a
    /// minimum Peldedex version of 0.7.0, the fixed legacy update record and an empty settings map.
    /// Launch, network and firewall members stay as the factory built them.
    /// </summary>
    private static ServerProfile CreateLegacyMetadataProfile(
        ServerProfile current,
        string legacyDisplayName)
    {
        return current with
        {
            DisplayName = legacyDisplayName,
            Package = current.Package with
            {
                PackageVersion = "1.0",
                Compatibility = new PackageCompatibilityMetadata
                {
                    MinimumPeldedexVersion = "0.7.0"
                },
                Update = new PackageUpdateMetadata
                {
                    Provider = "Legacy local package",
                    ManifestUri = "https://updates.example/Peldedex/Packages/legacy.json",
                    RemoteUpdatesEnabled = false,
                    SignatureAlgorithm = "Ed25519",
                    PublisherKeyId = PackageUpdateMetadata.LegacyPublisherKeyId
                }
            },
            GameSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };
    }

    private static void EnsureNoLegacySettings(ServerProfile profile, string packageId)
    {
        // The pattern fails for both a null map and a non-empty one, so each of these cases
        // throws.
        if (profile.GameSettings is not { Count: 0 })
        {
            throw new InvalidDataException(
                $"The released {packageId} legacy profile contains unsupported game settings.");
        }
    }

    /// <summary>
    /// The exception is returned, not thrown, so callers write `throw
    /// UnsupportedAdapterVersion(...)`. That keeps control flow visible to the compiler.
    /// </summary>
    private static InvalidDataException UnsupportedAdapterVersion(ServerProfile profile, string packageId)
    {
        return new InvalidDataException(
            $"The released {packageId} profile uses unsupported adapter version '{profile.Package.PackageVersion}'.");
    }

    /// <summary>
    /// Returns the first literal argument that comes directly after a literal matching switchName
    /// by ordinal comparison.
    /// </summary>
    private static string ReadLiteralFollowing(
        ServerProfile profile,
        string switchName,
        string packageId)
    {
        // Stopping one short of the end means a switch in the last position, which has no value
        // after it, is never matched.
        for (int index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            LaunchArgument? current = profile.Launch.Arguments[index];
            if (current is { Kind: LaunchArgumentKind.Literal } &&
                string.Equals(current.Value, switchName, StringComparison.Ordinal))
            {
                // If the next argument is not a literal, the search carries on, so a later
                // occurrence of the same switch can still supply the value.
                LaunchArgument? value = profile.Launch.Arguments[index + 1];
                if (value is { Kind: LaunchArgumentKind.Literal })
                {
                    return value.Value;
                }
            }
        }

        throw new InvalidDataException($"The released {packageId} profile is missing '{switchName}'.");
    }

    private static int ReadRequiredPort(
        ServerProfile profile,
        string portName,
        string packageId,
        int minimum,
        int maximum)
    {
        // Throws when the network block or port map is missing, the named port is absent, or it
        // falls outside the inclusive range. For example, a game port of 0 is rejected with
        // minimum 1.
        if (profile.Network?.Ports is null ||
            !profile.Network.Ports.TryGetValue(portName, out int value) ||
            value < minimum ||
            value > maximum)
        {
            throw new InvalidDataException($"The released {packageId} profile contains an invalid {portName} port.");
        }
        return value;
    }

    /// <summary>
    /// Returns a copy of the profile in which the argument after the first literal switchName is
    /// replaced. The source argument list is copied to an array and is not modified.
    /// </summary>
    private static ServerProfile ReplaceArgumentAfter(
        ServerProfile profile,
        string switchName,
        LaunchArgument replacement)
    {
        LaunchArgument[] arguments = profile.Launch.Arguments.ToArray();
        for (int index = 0; index < arguments.Length - 1; index++)
        {
            LaunchArgument? current = arguments[index];
            if (current is { Kind: LaunchArgumentKind.Literal } &&
                string.Equals(current.Value, switchName, StringComparison.Ordinal))
            {
                arguments[index + 1] = replacement;
                return profile with
                {
                    Launch = profile.Launch with { Arguments = arguments }
                };
            }
        }

        // This runs only on factory-built profiles, so the message blames the trusted definition;
        // InvalidOperationException sets it apart from rejections of stored data.
        throw new InvalidOperationException($"The trusted package definition is missing '{switchName}'.");
    }

    private static bool TryNormalizeValheimProfile(
        ServerProfile profile,
        out ServerProfile upgraded)
    {
        // True when the profile holds the earlier released version 1.0.2 and false when it holds
        // the current 1.0.3. Any other version, or a compatibility range that excludes this
        // Peldedex, throws.
        bool migratingFromPendingRelease = EnsureMigrationEnvelope(
            profile,
            "valheim",
            "1.0.3",
            "1.0.2");
        // The settings must be exactly these five keys, matched case-insensitively, with no extra
        // keys and none missing.
        Dictionary<string, string> exact = ReadExactSettings(
            profile,
            new HashSet<string>(
                new[]
                {
                    "server-name", "world-name", "password",
                    "game-port", "crossplay"
                },
                StringComparer.OrdinalIgnoreCase));
        // The game port is limited to 1..65534; crossplay must parse as a boolean.
        int gamePort = ParseInteger(
            exact["game-port"],
            "game-port",
            1,
            65534);
        bool crossPlay = ParseBoolean(exact["crossplay"], "crossplay");
        try
        {
            ServerProfile canonical = ValheimProfileFactory.Create(
                exact["server-name"],
                exact["world-name"],
                exact["password"],
                gamePort,
                crossPlay,
                profile.Id,
                profile.AllowPublicFirewallProfile);
            upgraded = canonical;
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The released Valheim profile contains invalid editable settings.",
                exception);
        }
        // For an earlier-release profile, the accepted shape is the current canonical rebuild with
        // only the package version set back to 1.0.2. When it matches, the rebuild with the
        // current version becomes the result.
        if (migratingFromPendingRelease)
        {
            ServerProfile pendingRelease = upgraded with
            {
                Package = upgraded.Package with { PackageVersion = "1.0.2" }
            };
            if (!ProfilesEqual(profile, pendingRelease))
            {
                throw new InvalidDataException(
                    "The released Valheim profile does not match the allowlisted 1.0.2 adapter shape.");
            }
        }
        // A current-version profile that already matches is returned unchanged with false. A
        // current-version profile that differs is drift and is rejected.
        if (!migratingFromPendingRelease)
        {
            if (!ProfilesEqual(profile, upgraded))
            {
                throw new InvalidDataException(
                    "The profile does not match Peldedex's trusted Valheim package definition.");
            }
            upgraded = profile;
            return false;
        }
        // Only an earlier-release profile that matched the allowed shape gets here, and it reports
        // a change.
        return true;
    }

    private static bool TryNormalizeIcarusProfile(
        ServerProfile profile,
        out ServerProfile upgraded)
    {
        // Same envelope check as Valheim, with 1.8.4 as current and 1.8.3 as the earlier release.
        bool migratingFromPendingRelease = EnsureMigrationEnvelope(
            profile,
            "icarus",
            "1.8.4",
            "1.8.3");
        // A current-version profile that already has a stay-on-loaded-map setting is not in the
        // six-key shape below. It goes to the Icarus validator and comes back unchanged.
        if (!migratingFromPendingRelease && profile.GameSettings.ContainsKey("stay-on-loaded-map"))
        {
            TrustedIcarusProfile.ValidateAndRead(profile);
            upgraded = profile;
            return false;
        }
        // Six keys are required. Because every key must be present, this path never accepts
        // stay-on-loaded-map.
        Dictionary<string, string> exact = ReadExactSettings(
            profile,
            new HashSet<string>(
                new[]
                {
                    "server-name",
                    "password",
                    "admin-password",
                    "max-players",
                    "game-port",
                    "query-port"
                },
                StringComparer.OrdinalIgnoreCase));
        // The player limit is 1..8. Game and query ports may each use the full 1..65535 range.
        int maximumPlayers = ParseInteger(
            exact["max-players"],
            "max-players",
            1,
            8);
        int gamePort = ParseInteger(
            exact["game-port"],
            "game-port",
            1,
            65535);
        int queryPort = ParseInteger(
            exact["query-port"],
            "query-port",
            1,
            65535);
        try
        {
            ServerProfile canonical = IcarusProfileFactory.Create(
                exact["server-name"],
                gamePort,
                queryPort,
                exact["password"],
                exact["admin-password"],
                maximumPlayers,
                profile.Id,
                profile.AllowPublicFirewallProfile,
                false);
            upgraded = canonical;
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The released Icarus profile contains invalid editable settings.",
                exception);
        }
        // As for Valheim, the earlier-release shape is the canonical rebuild with only the package
        // version set to 1.8.3.
        if (migratingFromPendingRelease)
        {
            ServerProfile pendingRelease = upgraded with
            {
                Package = upgraded.Package with { PackageVersion = "1.8.3" }
            };
            if (!ProfilesEqual(profile, pendingRelease))
            {
                throw new InvalidDataException(
                    "The released Icarus profile does not match the allowlisted 1.8.3 adapter shape.");
            }
        }
        if (!migratingFromPendingRelease)
        {
            if (!ProfilesEqual(profile, upgraded))
            {
                throw new InvalidDataException(
                    "The profile does not match Peldedex's trusted Icarus package definition.");
            }
            upgraded = profile;
            return false;
        }
        // Reached only for a matching 1.8.3 profile. The returned profile is the 1.8.4 rebuild.
        return true;
    }

    /// <summary>
    /// Checks schema and identity, checks that the version is the current or earlier one, and
    /// checks that the stored compatibility range includes Peldedex 0.8.0. Returns whether the
    /// profile holds the earlier version.
    /// </summary>
    private static bool EnsureMigrationEnvelope(
        ServerProfile profile,
        string expectedPackageId,
        string currentPackageVersion,
        string previousReleasedVersion)
    {
        EnsureSchemaAndIdentity(profile, expectedPackageId);
        bool migratingFromPendingRelease = string.Equals(
            profile.Package.PackageVersion,
            previousReleasedVersion,
            StringComparison.Ordinal);
        if (!migratingFromPendingRelease && !string.Equals(
            profile.Package.PackageVersion,
            currentPackageVersion,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The released {expectedPackageId} profile uses unsupported adapter version '{profile.Package.PackageVersion}'.");
        }
        // The running version is fixed in code, so the compatibility check does not depend on the
        // host assembly.
        const string peldedexVersion = "0.8.0";
        Version current = ParseSemanticVersion(peldedexVersion, "current Peldedex version");
        // A missing compatibility block throws rather than being treated as unrestricted.
        PackageCompatibilityMetadata compatibility = profile.Package.Compatibility ??
            throw new InvalidDataException(
                $"The released {expectedPackageId} profile has no compatibility metadata.");
        Version minimum = ParseSemanticVersion(
            compatibility.MinimumPeldedexVersion,
            "minimum Peldedex version");
        // A missing maximum means no upper limit.
        Version? maximum = compatibility.MaximumPeldedexVersion is null
            ? null
            : ParseSemanticVersion(compatibility.MaximumPeldedexVersion, "maximum Peldedex version");
        // The range must include 0.8.0 and must not be inverted. For example, minimum 0.7.0 with
        // no maximum passes; a maximum of 0.7.5 fails because it is below 0.8.0.
        if (minimum > current || (maximum is not null && (maximum < minimum || maximum < current)))
        {
            throw new InvalidDataException(
                $"The released {expectedPackageId} profile is incompatible with this Peldedex version.");
        }
        return migratingFromPendingRelease;
    }

    private static void EnsureSchemaAndIdentity(ServerProfile profile, string expectedPackageId)
    {
        // The profile schema and the package schema must both be exactly 1; either differing
        // throws.
        if (profile.SchemaVersion != 1 || profile.Package.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"The released {expectedPackageId} profile uses an unsupported schema version.");
        }
        // An all-zero Guid is rejected, since profile ids feed into factory calls and log paths.
        if (profile.Id == Guid.Empty)
        {
            throw new InvalidDataException(
                $"The released {expectedPackageId} profile has no valid profile identity.");
        }
    }

    /// <summary>
    /// Copies the settings into a case-insensitive dictionary that holds exactly the expected keys,
    /// each with a non-null value. Callers can then index it without checking.
    /// </summary>
    private static Dictionary<string, string> ReadExactSettings(
        ServerProfile profile,
        IReadOnlySet<string> expectedKeys)
    {
        if (profile.GameSettings is null)
        {
            throw new InvalidDataException("The released profile has no editable game settings.");
        }

        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each stored entry must use an expected key and a non-null value. Two keys that differ
        // only by case, such as "Password" and "password", make TryAdd fail.
        foreach ((string? key, string? value) in profile.GameSettings)
        {
            if (!expectedKeys.Contains(key) ||
                value is null ||
                !settings.TryAdd(key, value))
            {
                throw new InvalidDataException(
                    "The released profile contains unknown, duplicate, or invalid editable game settings.");
            }
        }

        // Rejects a map that lacks any expected key. For example, with only "password" expected,
        // an empty map throws here.
        if (settings.Count != expectedKeys.Count || expectedKeys.Any(key => !settings.ContainsKey(key)))
        {
            throw new InvalidDataException(
                "The released profile is missing required editable game settings.");
        }
        return settings;
    }

    private static int ParseInteger(string value, string setting, int minimum, int maximum)
    {
        // NumberStyles.None accepts digits only: "+5", "-1", " 7" and "1,000" all fail, and the
        // parsed value must then lie in the inclusive range.
        if (!int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int parsed) ||
            parsed < minimum ||
            parsed > maximum)
        {
            throw new InvalidDataException($"The released profile contains an invalid {setting} setting.");
        }
        return parsed;
    }

    private static bool ParseBoolean(string value, string setting)
    {
        // bool.TryParse accepts "true" or "false" in any letter case. Any other text, such as "1"
        // or "yes", throws.
        if (!bool.TryParse(value, out bool parsed))
        {
            throw new InvalidDataException($"The released profile contains an invalid {setting} setting.");
        }
        return parsed;
    }

    private static Version ParseSemanticVersion(string value, string field)
    {
        string[]? parts = value?.Split('.');
        if (parts is not { Length: 3 } ||
            parts.Any(part => part.Length == 0 || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)) ||
            !Version.TryParse(value, out Version? parsed))
        {
            throw new InvalidDataException($"The released profile has an invalid {field}.");
        }
        return parsed;
    }

    /// <summary>
    /// Compares whole profiles as JSON trees. Record equality would compare list and dictionary
    /// members such as launch arguments and game settings by reference.
    /// </summary>
    private static bool ProfilesEqual(ServerProfile left, ServerProfile right)
    {
        return JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(left, PeldedexJson.Options),
            JsonSerializer.SerializeToElement(right, PeldedexJson.Options));
    }

    /// <summary>
    /// Returns the concrete package implementation for a schema-valid profile
    /// only if its fixed adapter identity and current version match Peldedex.
    /// </summary>
    public static TrustedServerPackageKind Validate(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Dispatches on the exact, case-sensitive package id. Any id outside the four throws
        // instead of returning a value.
        return profile.Package.PackageId switch
        {
            "core-keeper" => ValidateCoreKeeper(profile),
            "windrose" => ValidateWindRose(profile),
            "valheim" => ValidateValheim(profile),
            "icarus" => ValidateIcarus(profile),
            _ => throw new InvalidDataException("The profile does not reference a code-trusted built-in Peldedex package.")
        };
    }

    /// <summary>
    /// These four helpers check only the package id and validate nothing, so a true result does not
    /// mean the profile passed Validate.
    /// </summary>
    public static bool IsCoreKeeper(ServerProfile profile)
    {
        return string.Equals(profile.Package.PackageId, "core-keeper", StringComparison.Ordinal);
    }

    public static bool IsWindRose(ServerProfile profile)
    {
        return string.Equals(profile.Package.PackageId, "windrose", StringComparison.Ordinal);
    }

    public static bool IsValheim(ServerProfile profile)
    {
        return string.Equals(profile.Package.PackageId, "valheim", StringComparison.Ordinal);
    }

    public static bool IsIcarus(ServerProfile profile)
    {
        return string.Equals(profile.Package.PackageId, "icarus", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the bounded firewall identities Peldedex knows how to create or rename for this adapter.
    /// The identities are fixed in code. A profile cannot request arbitrary firewall ownership, paths or protocol combinations.
    /// </summary>
    public static IReadOnlySet<string> GetOwnedFirewallRequirementIds(ServerProfile profile)
    {
        // Full validation runs first, so an invalid profile throws before any firewall ids are
        // returned.
        Validate(profile);
        // The default arm cannot be reached after Validate, because Validate already throws for
        // any other package id.
        HashSet<string> owned = profile.Package.PackageId switch
        {
            "core-keeper" => new(new[] { "direct-connect-udp" }, StringComparer.Ordinal),
            "windrose" => new(
                new[] { "direct-connection-tcp", "direct-connection-udp" },
                StringComparer.Ordinal),
            "valheim" => new(new[] { "steam-backend-udp" }, StringComparer.Ordinal),
            "icarus" => new(
                new[] { "game-udp", "steam-query-udp" },
                StringComparer.Ordinal),
            _ => throw new InvalidDataException("The package has no trusted firewall identity union.")
        };

        // A profile may declare a subset of the owned ids. For example, windrose declaring only
        // direct-connection-udp passes, while a windrose profile declaring game-udp throws.
        if (profile.Package.FirewallRequirements.Any(requirement => !owned.Contains(requirement.Id)))
        {
            throw new InvalidDataException("The profile declares a firewall rule outside its trusted package identity union.");
        }

        // The full fixed set is returned whatever subset the profile declared.
        return owned;
    }

    private static TrustedServerPackageKind ValidateCoreKeeper(ServerProfile profile)
    {
        // Only the validation matters in these four methods; any value read by ValidateAndRead is
        // discarded and the fixed kind is returned.
        TrustedCoreKeeperProfile.ValidateAndRead(profile);
        return TrustedServerPackageKind.CoreKeeper;
    }

    private static TrustedServerPackageKind ValidateWindRose(ServerProfile profile)
    {
        TrustedWindRoseProfile.Validate(profile);
        return TrustedServerPackageKind.WindRose;
    }

    private static TrustedServerPackageKind ValidateValheim(ServerProfile profile)
    {
        TrustedValheimProfile.ValidateAndRead(profile);
        return TrustedServerPackageKind.Valheim;
    }

    private static TrustedServerPackageKind ValidateIcarus(ServerProfile profile)
    {
        TrustedIcarusProfile.ValidateAndRead(profile);
        return TrustedServerPackageKind.Icarus;
    }
}
