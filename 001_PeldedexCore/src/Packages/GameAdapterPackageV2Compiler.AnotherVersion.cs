/*
 * Turns a signature-verified v2 adapter package into a compiled, read-only form, and exposes the
 * same structural checks for authoring. Compile first checks the verified wrapper's hex
 * identities, reruns the authoring checks, passes the signing key to the codec and recomputes the
 * unsigned-envelope digest before it uses the manifest. It then copies the manifest into immutable
 * arrays and record copies and revalidates that copy. The copy's canonical unsigned envelope must
 * match, byte for byte, the one written from the verified manifest. Only then are firewall rules
 * and package metadata derived, and each definition list is indexed into ordinal immutable
 * dictionaries.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// Holds no state; every member is static, so a compilation result depends only on the arguments
/// passed in.
/// </summary>
public static class GameAdapterPackageV2Compiler
{
    /// <summary>
    /// The provider text is stamped into each compiled package's update metadata, and the scheme
    /// and host form the fixed prefix of its local ManifestUri.
    /// </summary>
    public const string UpdateProvider = "Peldedex signed declarative adapter v2";
    public const string LocalIdentityScheme = "peldedex-adapter-v2";
    public const string LocalIdentityHost = "packages";

    /// <summary>
    /// Runs the checks shared by authoring and compilation in a fixed order: the null check, the
    /// codec's manifest validation, enum range checks, then executable role bindings. The first
    /// failure throws, and later checks do not run.
    /// </summary>
    public static void ValidateAuthoringManifestAndThrow(
        GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        // Enum checks run before binding checks, so an out-of-range enum is reported even when
        // executable paths are also wrong.
        ValidateDefinedEnumsAndThrow(manifest);
        ValidateExecutableBindingsAndThrow(manifest);
    }

    public static CompiledGameAdapterPackageV2 Compile(
        VerifiedGameAdapterPackageV2 verified)
    {
        ArgumentNullException.ThrowIfNull(verified);
        // A wrapper with no manifest is reported as InvalidDataException, the same type as every
        // other failed check here, not as an argument error.
        var manifest = verified.Manifest ??
            throw new InvalidDataException(
                "The verified adapter manifest is absent.");
        // Must come before the digest check: it guarantees UnsignedEnvelopeSha256 is 64 lowercase
        // hex characters, so Convert.FromHexString later yields exactly 32 bytes instead of
        // throwing FormatException.
        ValidateVerifiedScalarsAndThrow(verified);
        ValidateAuthoringManifestAndThrow(manifest);
        // Ties the signing key id to the manifest through the codec before any digest or copy work
        // is done.
        GameAdapterPackageV2Codec.RequireRoleCredentialSigningKey(
            manifest,
            verified.SigningKeyId);
        // Runs on the original manifest, so the digest and envelope binding are checked against
        // exactly what was verified before any copying.
        ValidateVerifiedDigestAndThrow(verified, manifest);

        // Detach every mutable authoring collection once. No definition enters
        // compiled lookup state unless it also belongs to this detached manifest.
        var frozenManifest = FreezeManifest(manifest);
        // The detached copy is validated too, so a copy step that dropped or altered data is
        // caught by the same rules as the authored manifest.
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(frozenManifest);
        // Reordering a JSON object is semantically identical, but also changes
        // the exact bytes that the verified signature authenticated. Compare
        // the shared canonical unsigned envelope.
        var verifiedCanonicalBytes =
            GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(
                manifest,
                verified.SigningKeyId);
        var frozenCanonicalBytes =
            GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(
                frozenManifest,
                verified.SigningKeyId);
        // Both envelopes are written with the same signing key id, so any difference can only come
        // from the manifest copy. A mismatch stops compilation instead of returning a package
        // whose contents differ from what was signed.
        if (!verifiedCanonicalBytes.AsSpan().SequenceEqual(frozenCanonicalBytes))
        {
            throw new InvalidDataException(
                "The immutable adapter compilation changed signed manifest semantics.");
        }
        // Compiled from the frozen copy rather than the original, so later changes to the caller's
        // manifest collections cannot reach the compiled firewall rules.
        var firewall = ImmutableArray.ToImmutableArray(
            frozenManifest.Firewall.Select(CompileFirewall));
        var metadata = CompilePackageMetadata(frozenManifest, verified);
        // Copied field by field into a separate capabilities object, so the compiled package
        // exposes plain values rather than the manifest's capability record.
        var capabilities = new GamePackageCapabilities
        {
            RequiresTransientPasswordOnStart =
                frozenManifest.Capabilities.RequiresTransientPasswordOnStart,
            SupportsWorldImport =
                frozenManifest.Capabilities.SupportsWorldImport,
            SupportsBackupRestore =
                frozenManifest.Capabilities.SupportsBackupRestore,
            SupportsConnectionTest =
                frozenManifest.Capabilities.SupportsConnectionTest,
            SupportsInviteCode =
                frozenManifest.Capabilities.SupportsInviteCode,
            SupportsWindowsFirewall =
                frozenManifest.Capabilities.SupportsWindowsFirewall,
            SupportsExternalAccessTest =
                frozenManifest.Capabilities.SupportsExternalAccessTest
        };

        // Each ToImmutableDictionary call throws ArgumentException when two entries share a key,
        // so duplicate ids or duplicate file paths make compilation fail here. Keys compare
        // ordinally, so ids that differ only in case stay distinct. Firewall entries are keyed by
        // their compiled requirement id.
        return new CompiledGameAdapterPackageV2(
            frozenManifest,
            metadata,
            capabilities,
            verified.SigningKeyId,
            verified.UnsignedEnvelopeSha256,
            verified.ArchiveSha256,
            verified.IsExactReplay,
            frozenManifest.Settings.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            frozenManifest.Ports.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            frozenManifest.Probes.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            frozenManifest.SettingsDocuments.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            frozenManifest.SaveData.Roots.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            firewall.ToImmutableDictionary(
                value => value.Requirement.Id,
                StringComparer.Ordinal),
            frozenManifest.Prerequisites.ToImmutableDictionary(
                value => value.Id,
                StringComparer.Ordinal),
            frozenManifest.Files.ToImmutableDictionary(
                value => value.Path,
                StringComparer.Ordinal),
            frozenManifest.Launch.Arguments.ToImmutableArray());
    }

    /// <summary>
    /// Rejects a wrapper flagged incompatible, or one whose key id or hashes are not exactly 64
    /// lowercase hex characters. An uppercase digest of the right length is rejected as well,
    /// because IsLowerHex allows only 0-9 and a-f.
    /// </summary>
    private static void ValidateVerifiedScalarsAndThrow(
        VerifiedGameAdapterPackageV2 verified)
    {
        if (!verified.IsCompatible ||
            !IsLowerHex(verified.SigningKeyId, 64) ||
            !IsLowerHex(verified.UnsignedEnvelopeSha256, 64) ||
            !IsLowerHex(verified.ArchiveSha256, 64))
        {
            throw new InvalidDataException(
                "The verified adapter wrapper is incompatible or has invalid key/hash identity.");
        }
    }

    /// <summary>
    /// Recomputes SHA-256 over the retained signed envelope and requires it to equal the recorded
    /// hex digest. It then asks the codec whether the manifest is still bound to those envelope
    /// bytes; either failure throws.
    /// </summary>
    private static void ValidateVerifiedDigestAndThrow(
        VerifiedGameAdapterPackageV2 verified,
        GameAdapterPackageV2Manifest manifest)
    {
        // An empty byte array would still hash to a 32-byte digest, so a missing envelope is
        // rejected up front with its own message.
        if (verified.SignedUnsignedEnvelope.Length == 0)
        {
            throw new InvalidDataException(
                "The verified adapter wrapper does not retain its signed unsigned envelope.");
        }

        var actualDigest = SHA256.HashData(verified.SignedUnsignedEnvelope);
        var expectedDigest =
            Convert.FromHexString(verified.UnsignedEnvelopeSha256);
        // FixedTimeEquals takes the same time wherever the bytes differ. Both sides are 32 bytes,
        // because the digest string was already checked to be 64 hex characters.
        if (!CryptographicOperations.FixedTimeEquals(
                actualDigest,
                expectedDigest) ||
            !GameAdapterPackageV2Codec.IsManifestBoundToVerifiedUnsignedEnvelope(
                manifest,
                verified.SigningKeyId,
                verified.SignedUnsignedEnvelope))
        {
            throw new InvalidDataException(
                "The verified adapter manifest changed after its unsigned-envelope digest was established.");
        }
    }

    /// <summary>
    /// Builds one case-insensitive set from the managed and auxiliary executables, then requires
    /// the launch executable and every firewall executable to be in it. Example: managed
    /// 'bin/Server.exe' and auxiliary 'BIN/server.exe' collide and throw, while a launch path of
    /// 'bin/server.EXE' matches the managed entry and is accepted.
    /// </summary>
    private static void ValidateExecutableBindingsAndThrow(
        GameAdapterPackageV2Manifest manifest)
    {
        var executablePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in manifest.Process.ManagedExecutableRelativePaths)
        {
            // Add's result is ignored here, so a path repeated within the managed list is
            // tolerated.
            executablePaths.Add(value);
        }
        foreach (var value in manifest.Process.AuxiliaryExecutableRelativePaths)
        {
            // Add returns false when the path is already present, whether from the managed list or
            // from earlier in the auxiliary list. A path repeated within the auxiliary list
            // therefore also throws with this message.
            if (!executablePaths.Add(value))
            {
                throw new InvalidDataException(
                    "A process executable cannot hold both managed and auxiliary roles.");
            }
        }

        if (!executablePaths.Contains(
                manifest.Launch.ExecutableRelativePath))
        {
            throw new InvalidDataException(
                "The launch executable is absent from the exact managed/auxiliary process identity set.");
        }
        // An empty firewall list passes, since Any finds nothing to reject.
        if (manifest.Firewall.Any(value =>
                !executablePaths.Contains(value.ExecutableRelativePath)))
        {
            throw new InvalidDataException(
                "A firewall executable is absent from the exact managed/auxiliary process identity set.");
        }
    }

    /// <summary>
    /// Walks the enum fields across the manifest, including nested settings, probes, settings
    /// documents, save roots and firewall entries, and throws on the first value outside its enum's
    /// declared members. Output capture, console owner, first run and role credentials are
    /// optional, and each is checked only when present.
    /// </summary>
    private static void ValidateDefinedEnumsAndThrow(
        GameAdapterPackageV2Manifest manifest)
    {
        RequireDefined(
            manifest.Distribution.Kind,
            "distribution kind");
        foreach (var setting in manifest.Settings)
        {
            RequireDefined(setting.Kind, "setting kind");
            RequireDefined(setting.DefaultKind, "setting default kind");
            RequireDefined(setting.CharacterPolicy, "setting character policy");
            foreach (var constraint in setting.Constraints)
            {
                RequireDefined(
                    constraint.Kind,
                    "setting constraint kind");
            }
        }
        RequireDefined(manifest.Launch.WindowState, "launch window state");
        foreach (var argument in manifest.Launch.Arguments)
        {
            RequireDefined(argument.Kind, "launch value kind");
        }
        RequireDefined(manifest.Process.StopKind, "process stop kind");
        if (manifest.Process.OutputCapture is { } capture)
        {
            RequireDefined(capture.Encoding, "output capture encoding");
        }
        if (manifest.Process.ConsoleOwner is { } consoleOwner)
        {
            RequireDefined(
                consoleOwner.Provider,
                "console provider kind");
        }
        if (manifest.Process.FirstRun is { } firstRun)
        {
            RequireDefined(
                firstRun.Provider,
                "first-run provider kind");
        }
        // Each pattern part of a probe is checked in addition to the probe's own kinds; an empty
        // pattern adds no checks.
        foreach (var probe in manifest.Probes)
        {
            RequireDefined(probe.SourceKind, "probe source kind");
            RequireDefined(probe.MatchKind, "probe match kind");
            RequireDefined(
                probe.ValuePredicate,
                "probe value predicate");
            RequireDefined(probe.Result, "probe result kind");
            foreach (var part in probe.Pattern)
            {
                RequireDefined(part.Kind, "probe pattern-part kind");
            }
        }
        foreach (var document in manifest.SettingsDocuments)
        {
            RequireDefined(document.Kind, "settings-document kind");
            RequireDefined(
                document.WriteMode,
                "settings-document write mode");
            if (document.RoleCredentials is { } credentials)
            {
                RequireDefined(
                    credentials.Provider,
                    "role-credential provider kind");
            }
            foreach (var mapping in document.Mappings)
            {
                RequireDefined(
                    mapping.SourceKind,
                    "settings mapping source kind");
                RequireDefined(
                    mapping.ValueKind,
                    "settings mapping value kind");
            }
        }
        RequireDefined(
            manifest.SaveData.RestoreKind,
            "save restore kind");
        foreach (var root in manifest.SaveData.Roots)
        {
            RequireDefined(root.Provider, "save provider kind");
        }
        foreach (var firewall in manifest.Firewall)
        {
            RequireDefined(firewall.Protocol, "firewall network protocol");
            RequireDefined(firewall.Direction, "firewall direction");
            RequireDefined(
                firewall.ExternalProbe,
                "external probe kind");
            foreach (var profile in firewall.NetworkProfiles)
            {
                RequireDefined(
                    profile,
                    "firewall network profile");
            }
        }
        foreach (var prerequisite in manifest.Prerequisites)
        {
            RequireDefined(prerequisite.Kind, "prerequisite kind");
        }
    }

    /// <summary>
    /// Enum.IsDefined accepts only values declared on T, so a value cast from an integer with no
    /// matching member, such as (T)99, throws. The description names the failing field in the
    /// message.
    /// </summary>
    private static void RequireDefined<T>(
        T value,
        string description)
        where T : struct, Enum
    {
        if (!Enum.IsDefined(value))
        {
            throw new InvalidDataException(
                $"The compiled adapter {description} is unsupported.");
        }
    }

    /// <summary>
    /// Builds package metadata from the frozen manifest and the verified hashes. Remote updates are
    /// always disabled, and the update identity is a local URI built from the package's own
    /// identity fields.
    /// </summary>
    private static GamePackageMetadata CompilePackageMetadata(
        GameAdapterPackageV2Manifest manifest,
        VerifiedGameAdapterPackageV2 verified)
    {
        // Invariant culture keeps the sequence text in the URI the same on every machine, whatever
        // the current culture is.
        var formattedSequence = manifest.Sequence.ToString(
            CultureInfo.InvariantCulture);
        return new GamePackageMetadata
        {
            PackageId = manifest.PackageId,
            DisplayName = manifest.Presentation.DisplayName,
            PackageVersion = manifest.PackageVersion,
            Compatibility = new PackageCompatibilityMetadata
            {
                MinimumPeldedexVersion = manifest.MinimumPeldedexVersion,
                MaximumPeldedexVersion = manifest.MaximumPeldedexVersion
            },
            Update = new PackageUpdateMetadata
            {
                Provider = UpdateProvider,
                ManifestUri =
                    $"{LocalIdentityScheme}://{LocalIdentityHost}/" +
                    $"{manifest.PublisherId}/" +
                    $"{manifest.PackageId}/" +
                    $"{formattedSequence}/" +
                    $"{verified.UnsignedEnvelopeSha256}",
                RemoteUpdatesEnabled = false,
                RequiresPublisherSignature = true,
                RequiresSha256 = true,
                SignatureAlgorithm = "ECDSA-P256-SHA256-DER",
                PublisherKeyId = verified.SigningKeyId,
                HashAlgorithm = "SHA-256"
            },
            Distribution = new DistributionMetadata
            {
                Provider = manifest.Distribution.Kind switch
                {
                    GameAdapterDistributionKind.SteamCmd =>
                        DistributionProvider.SteamCmd,
                    GameAdapterDistributionKind.HttpsZip =>
                        DistributionProvider.HttpsZip,
                    _ => throw new InvalidDataException(
                        "The distribution provider is unsupported.")
                },
                SteamAppId = manifest.Distribution.Kind ==
                    GameAdapterDistributionKind.SteamCmd
                        ? manifest.Distribution.SteamAppId
                        : null,
                InstallDirectoryRelativePath =
                    manifest.Distribution.InstallDirectoryRelativePath,
                ValidateBeforeLaunch =
                    manifest.Distribution.ValidateBeforeLaunch
            },
            ConnectionIdentifierKind =
                manifest.Players.ConnectionIdentifierKind,
            SatelliteTransferSafety = manifest.SatelliteTransferSafety is null
                ? new GamePackageSatelliteTransferSafetyMetadata()
                : new GamePackageSatelliteTransferSafetyMetadata
                {
                    Provider = manifest.SatelliteTransferSafety.Provider,
                    LobbyLogRelativePath =
                        manifest.SatelliteTransferSafety.LobbyLogRelativePath,
                    SaveDataRelativePath =
                        manifest.SatelliteTransferSafety.SaveDataRelativePath,
                    EmptyServerDelaySeconds =
                        manifest.SatelliteTransferSafety.EmptyServerDelaySeconds
                },
            FirewallRequirements =
                ImmutableArray<FirewallRequirement>.Empty
        };
    }

    /// <summary>
    /// Maps one firewall definition into the shared FirewallRequirement shape, with PortId carried
    /// as PortName. These switches are narrower than the enum check: only Tcp and Udp, Inbound, and
    /// the Domain and Private profiles map, so any other declared value still throws here. The When
    /// condition is copied again, so the compiled rule holds its own condition object.
    /// </summary>
    private static CompiledGameAdapterFirewallV2 CompileFirewall(
        GameAdapterFirewallDefinition value)
    {
        return new CompiledGameAdapterFirewallV2
        {
            Requirement = new FirewallRequirement
            {
                Id = value.Id,
                DisplayName = value.DisplayName,
                Protocol = value.Protocol switch
                {
                    GameAdapterNetworkProtocol.Tcp => NetworkProtocol.Tcp,
                    GameAdapterNetworkProtocol.Udp => NetworkProtocol.Udp,
                    _ => throw new InvalidDataException(
                        "The firewall protocol is unsupported.")
                },
                Direction = value.Direction switch
                {
                    GameAdapterFirewallDirection.Inbound =>
                        FirewallDirection.Inbound,
                    _ => throw new InvalidDataException(
                        "The firewall direction is unsupported.")
                },
                PortName = value.PortId,
                StartOffset = value.StartOffset,
                EndOffset = value.EndOffset,
                ExecutableRelativePath =
                    value.ExecutableRelativePath,
                NetworkProfiles = ImmutableArray.ToImmutableArray(
                    value.NetworkProfiles.Select(profile => profile switch
                    {
                        GameAdapterFirewallProfile.Domain =>
                            FirewallNetworkProfile.Domain,
                        GameAdapterFirewallProfile.Private =>
                            FirewallNetworkProfile.Private,
                        _ => throw new InvalidDataException(
                            "The firewall network profile is unsupported.")
                    }))
            },
            ExternalProbe = value.ExternalProbe,
            LiveExternalCheck = value.LiveExternalCheck,
            When = FreezeCondition(value.When)
        };
    }

    /// <summary>
    /// Produces a detached copy: each listed nested record is recreated with a with-expression, and
    /// each listed collection is copied into a new ImmutableArray. Later mutation of the caller's
    /// lists therefore cannot change the copy. Null optional sections stay null. A with-expression
    /// copies members shallowly, so members not reassigned here still refer to the same objects as
    /// the original.
    /// </summary>
    private static GameAdapterPackageV2Manifest FreezeManifest(
        GameAdapterPackageV2Manifest value)
    {
        return value with
        {
            Presentation = value.Presentation with { },
            Distribution = value.Distribution with
            {
                HttpsZip = value.Distribution.HttpsZip is null
                    ? null
                    : value.Distribution.HttpsZip with
                    {
                        Files = ImmutableArray.ToImmutableArray(
                            value.Distribution.HttpsZip.Files.Select(file =>
                                file with { }))
                    ,
                        RawFiles = value.Distribution.HttpsZip.RawFiles is null
                            ? null
                            : ImmutableArray.ToImmutableArray(
                                value.Distribution.HttpsZip.RawFiles.Select(file =>
                                    file with { }))
                }
            },
            Capabilities = value.Capabilities with { },
            Settings = ImmutableArray.ToImmutableArray(value.Settings.Select(
                setting => setting with
                {
                    Constraints = ImmutableArray.ToImmutableArray(
                        setting.Constraints.Select(constraint =>
                            constraint with { })),
                    Choices = setting.Choices is null
                        ? null
                        : ImmutableArray.ToImmutableArray(
                            setting.Choices.Select(choice => choice with { }))
                })),
            Ports = ImmutableArray.ToImmutableArray(
                value.Ports.Select(port => port with
                {
                    DistinctFrom = ImmutableArray.ToImmutableArray(port.DistinctFrom),
                    When = FreezeCondition(port.When)
                })),
            Launch = value.Launch with
            {
                Arguments = ImmutableArray.ToImmutableArray(
                    value.Launch.Arguments.Select(argument => argument with
                    {
                        When = FreezeCondition(argument.When)
                    }))
            },
            Process = value.Process with
            {
                ManagedExecutableRelativePaths =
                    ImmutableArray.ToImmutableArray(
                        value.Process.ManagedExecutableRelativePaths),
                AuxiliaryExecutableRelativePaths =
                    ImmutableArray.ToImmutableArray(
                        value.Process.AuxiliaryExecutableRelativePaths),
                OutputCapture = value.Process.OutputCapture is null
                    ? null
                    : value.Process.OutputCapture with { },
                FirstRun = value.Process.FirstRun is null
                    ? null
                    : value.Process.FirstRun with
                    {
                        CompletionProbeIds = ImmutableArray.ToImmutableArray(
                            value.Process.FirstRun.CompletionProbeIds)
                    },
                RegistrationWatchdog =
                    value.Process.RegistrationWatchdog is null
                        ? null
                        : value.Process.RegistrationWatchdog with { }
            },
            Probes = ImmutableArray.ToImmutableArray(
                value.Probes.Select(probe => probe with
                {
                    Pattern = ImmutableArray.ToImmutableArray(
                        probe.Pattern.Select(part => part with { })),
                    AmbiguousLinePrefixes = probe.AmbiguousLinePrefixes is null
                        ? null
                        : ImmutableArray.ToImmutableArray(
                            probe.AmbiguousLinePrefixes),
                    BinaryString = probe.BinaryString is null
                        ? null
                        : probe.BinaryString with
                        {
                            RequiredBytes = ImmutableArray.ToImmutableArray(
                                probe.BinaryString.RequiredBytes.Select(item =>
                                    item with { }))
                        }
                })),
            Readiness = value.Readiness with
            {
                ReadyProbeIds = ImmutableArray.ToImmutableArray(
                    value.Readiness.ReadyProbeIds),
                FailureProbeIds = ImmutableArray.ToImmutableArray(
                    value.Readiness.FailureProbeIds)
            },
            Players = value.Players with
            {
                JoinProbeIds = ImmutableArray.ToImmutableArray(
                    value.Players.JoinProbeIds),
                LeaveProbeIds = ImmutableArray.ToImmutableArray(
                    value.Players.LeaveProbeIds),
                WorldPresentation = value.Players.WorldPresentation
                    is null
                        ? null
                        : value.Players.WorldPresentation with
                        {
                            ValueLabels = ImmutableArray.ToImmutableArray(
                                value.Players.WorldPresentation.ValueLabels
                                    .Select(item => item with { }))
                        }
            },
            SettingsDocuments = ImmutableArray.ToImmutableArray(
                value.SettingsDocuments.Select(document => document with
                {
                    RoleCredentials = document.RoleCredentials is null
                        ? null
                        : document.RoleCredentials with { },
                    Mappings = ImmutableArray.ToImmutableArray(
                        document.Mappings.Select(mapping => mapping with
                        {
                            ExistingObject = mapping.ExistingObject is null
                                ? null
                                : mapping.ExistingObject with { }
                        }))
                })),
            SaveData = value.SaveData with
            {
                Roots = ImmutableArray.ToImmutableArray(
                    value.SaveData.Roots.Select(root => root with
                    {
                        IncludeGlobs = ImmutableArray.ToImmutableArray(
                            root.IncludeGlobs),
                        ExcludeGlobs = ImmutableArray.ToImmutableArray(
                            root.ExcludeGlobs),
                        RequiredFiles = root.RequiredFiles is null
                            ? null
                            : ImmutableArray.ToImmutableArray(
                                root.RequiredFiles.Select(file =>
                                    file with { }))
                    }))
            },
            SatelliteTransferSafety =
                value.SatelliteTransferSafety is null
                    ? null
                    : value.SatelliteTransferSafety with { },
            Firewall = ImmutableArray.ToImmutableArray(
                value.Firewall.Select(firewall => firewall with
                {
                    NetworkProfiles = ImmutableArray.ToImmutableArray(
                        firewall.NetworkProfiles),
                    When = FreezeCondition(firewall.When)
                })),
            Prerequisites = ImmutableArray.ToImmutableArray(
                value.Prerequisites.Select(prerequisite => prerequisite with
                {
                })),
            Files = ImmutableArray.ToImmutableArray(
                value.Files.Select(file => file with { }))
        };
    }

    /// <summary>
    /// Returns null for an absent condition and otherwise a with-expression copy, so optional When
    /// clauses stay optional.
    /// </summary>
    private static GameAdapterCondition? FreezeCondition(
        GameAdapterCondition? value)
    {
        return value is null ? null : value with { };
    }

    /// <summary>
    /// Returns false for null, because value?.Length is then null and never equals length;
    /// otherwise every character must be 0-9 or a-f. Example: a 64-character lowercase SHA-256 hex
    /// string passes, while the same string containing one 'A', or one only 63 characters long,
    /// fails.
    /// </summary>
    private static bool IsLowerHex(string? value, int length)
    {
        return value?.Length == length &&
            value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
