/*
 * Compiles a verified adapter package wrapper into an immutable compiled package. It first checks
 * the wrapper's compatibility flag and its key and hash text, then validates the authored
 * manifest. Next it confirms that the manifest is still bound to the retained signed envelope
 * bytes, both by their SHA-256 and by the codec's binding check. It then freezes the manifest into
 * rebuilt copies and requires that freezing leaves the canonical envelope byte-for-byte unchanged.
 * Build derives package metadata, capabilities, firewall requirements and id-keyed dictionaries
 * from the frozen manifest. CompileInstallCopy turns a declared compilation into a per-copy
 * compilation that keeps the same key and digest identity.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// An immutable compilation, not a mutable manifest.  The evidence hashes, the
/// canonical manifest boundary, the verified key identity and the record's
/// compile-time provenance are stored together in immutable collections.
/// </summary>
public static class GameAdapterPackageV2Compiler
{
	/// <summary>
	/// Written into each compiled package's update metadata as its provider string.
	/// </summary>
	public const string UpdateProvider = "Peldedex signed declarative adapter v2";
	public const string LocalIdentityScheme = "peldedex-adapter-v2";
	public const string LocalIdentityHost = "packages";

	/// <summary>
	/// Shared by Compile and CompileInstallCopy. Codec-level manifest validation runs first, then
	/// the enum checks and the executable-role checks, and each throws on the first problem it
	/// finds.
	/// </summary>
	public static void ValidateAuthoringManifestAndThrow(GameAdapterPackageV2Manifest manifest)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
		ValidateDefinedEnumsAndThrow(manifest);
		ValidateExecutableBindingsAndThrow(manifest);
	}

	/// <summary>
	/// Compile only a locally verified wrapper.  This never touches IO,
	/// firewall state, authored setting values or save state; its pure output is
	/// safe for loading a stopped instance.
	/// </summary>
	public static CompiledGameAdapterPackageV2 Compile(VerifiedGameAdapterPackageV2 verified)
	{
		ArgumentNullException.ThrowIfNull(verified);
		GameAdapterPackageV2Manifest authored = verified.Manifest
			?? throw new InvalidDataException("The verified adapter manifest is absent.");
		// The scalar identity checks run before any manifest work, so a wrapper marked
		// incompatible or carrying malformed hex never reaches the codec.
		ValidateVerifiedScalarsAndThrow(verified);
		// Refuses a signed manifest whose install directory GameAdapterInstallCopy.TryParse
		// accepts; the parsed values are discarded because only acceptance matters here.
		if (GameAdapterInstallCopy.TryParse(
			authored.Distribution?.InstallDirectoryRelativePath,
			out _,
			out _))
			throw new InvalidDataException(
				"A signed adapter cannot declare a server copy install directory.");
		ValidateAuthoringManifestAndThrow(authored);
		// The verified signing key id must pass the codec's role-credential key check for this
		// manifest before the digest is checked.
		GameAdapterPackageV2Codec.RequireRoleCredentialSigningKey(
			authored,
			verified.SigningKeyId);
		// Confirms that the authored manifest is the one bound to the retained signed envelope
		// bytes; freezing happens only after this check.
		ValidateVerifiedDigestAndThrow(verified, authored);

		// Freezing rebuilds nested records and collections into new instances, and the codec
		// validates the frozen copy again.
		GameAdapterPackageV2Manifest frozen = FreezeManifest(authored);
		GameAdapterPackageV2Codec.ValidateManifestAndThrow(frozen);
		// Both manifests are serialised to canonical unsigned envelopes under the same key id. Any
		// byte difference means freezing altered the content, and compilation stops.
		var authoredEnvelope = GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(
			authored,
			verified.SigningKeyId);
		var frozenEnvelope = GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(
			frozen,
			verified.SigningKeyId);
		if (!authoredEnvelope.AsSpan().SequenceEqual(frozenEnvelope))
			throw new InvalidDataException(
				"The immutable adapter compilation changed signed manifest semantics.");
		// Only the frozen manifest goes on to Build, with the verified key id, the digests and the
		// replay flag; no install copy is set.
		return Build(
			frozen,
			verified.SigningKeyId,
			verified.UnsignedEnvelopeSha256,
			verified.ArchiveSha256,
			verified.IsExactReplay);
	}

	/// <summary>
	/// Materialises one install-copy from the declared immutable plan. The
	/// declared plan is never mutated; concrete copy paths live only in the
	/// returned compilation.
	/// </summary>
	internal static CompiledGameAdapterPackageV2 CompileInstallCopy(
		CompiledGameAdapterPackageV2 declared,
		int copy)
	{
		ArgumentNullException.ThrowIfNull(declared);
		// Only a declared compilation, one whose InstallCopy is null, can be copied, so a copy is
		// never made from another copy.
		if (declared.InstallCopy.HasValue)
			throw new InvalidOperationException(
				"A server copy is made from the declared package plan only.");
		// The copy number must pass IsCopyNumber and must not exceed MaximumInstances. For
		// example, with MaximumInstances 3, copy 3 is accepted and copy 4 throws.
		if (!GameAdapterInstallCopy.IsCopyNumber(copy) ||
			copy > declared.Manifest.Presentation.MaximumInstances)
			throw new InvalidDataException(
				"The signed package does not allow this many servers.");
		// ForCopy derives a concrete manifest from the declared one, which is then frozen and put
		// through the full authoring validation again.
		GameAdapterPackageV2Manifest concrete = FreezeManifest(
			GameAdapterInstallCopy.ForCopy(declared.Manifest, copy));
		ValidateAuthoringManifestAndThrow(concrete);
		// The key id, both digests and the replay flag come from the declared compilation
		// unchanged, so the copy reports the same signed identity, and the copy number is recorded
		// in InstallCopy.
		return Build(
			concrete,
			declared.SigningKeyId,
			declared.UnsignedEnvelopeSha256,
			declared.ArchiveSha256,
			declared.IsExactReplay,
			copy);
	}

	/// <summary>
	/// Assembles the compiled package from a frozen manifest: it derives the firewall rules,
	/// package metadata and capabilities, and indexes each manifest collection by id.
	/// </summary>
	private static CompiledGameAdapterPackageV2 Build(
		GameAdapterPackageV2Manifest frozen,
		string signingKeyId,
		string unsignedEnvelopeSha256,
		string archiveSha256,
		bool isExactReplay,
		int? installCopy = null)
	{
		// Each firewall definition goes through CompileFirewall, which throws on an unsupported
		// protocol, direction or profile.
		ImmutableArray<CompiledGameAdapterFirewallV2> firewall =
			[.. frozen.Firewall.Select(CompileFirewall)];
		GamePackageMetadata package = CompilePackageMetadata(
			frozen,
			unsignedEnvelopeSha256,
			signingKeyId);
		// Capability flags are copied one to one into the core capabilities type.
		var capabilities = new GamePackageCapabilities
		{
			RequiresTransientPasswordOnStart = frozen.Capabilities.RequiresTransientPasswordOnStart,
			SupportsWorldImport = frozen.Capabilities.SupportsWorldImport,
			SupportsBackupRestore = frozen.Capabilities.SupportsBackupRestore,
			SupportsConnectionTest = frozen.Capabilities.SupportsConnectionTest,
			SupportsInviteCode = frozen.Capabilities.SupportsInviteCode,
			SupportsWindowsFirewall = frozen.Capabilities.SupportsWindowsFirewall,
			SupportsExternalAccessTest = frozen.Capabilities.SupportsExternalAccessTest
		};
		return new CompiledGameAdapterPackageV2(
			frozen,
			package,
			capabilities,
			signingKeyId,
			unsignedEnvelopeSha256,
			archiveSha256,
			isExactReplay,
			frozen.Settings.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			frozen.Ports.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			frozen.Probes.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			frozen.SettingsDocuments.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			frozen.SaveData.Roots.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			firewall.ToImmutableDictionary(
				value => value.Requirement.Id,
				StringComparer.Ordinal),
			frozen.Prerequisites.ToImmutableDictionary(value => value.Id, StringComparer.Ordinal),
			frozen.Files.ToImmutableDictionary(value => value.Path, StringComparer.Ordinal),
			[.. frozen.Launch.Arguments])
		{
			InstallCopy = installCopy
		};
	}

	/// <summary>
	/// Requires the wrapper to report compatibility, and its key id and both digests to be exactly
	/// 64 lowercase hex characters, which is the text form of a 32-byte value.
	/// </summary>
	private static void ValidateVerifiedScalarsAndThrow(VerifiedGameAdapterPackageV2 verified)
	{
		if (!verified.IsCompatible ||
			!IsLowerHex(verified.SigningKeyId, 64) ||
			!IsLowerHex(verified.UnsignedEnvelopeSha256, 64) ||
			!IsLowerHex(verified.ArchiveSha256, 64))
			throw new InvalidDataException(
				"The verified adapter wrapper is incompatible or has invalid key/hash identity.");
	}

	/// <summary>
	/// Rejects a wrapper that keeps no envelope bytes, then checks those bytes twice: their SHA-256
	/// must equal the stated digest, and the codec must confirm the manifest is bound to them under
	/// the verified key id.
	/// </summary>
	private static void ValidateVerifiedDigestAndThrow(
		VerifiedGameAdapterPackageV2 verified,
		GameAdapterPackageV2Manifest manifest)
	{
		if (verified.SignedUnsignedEnvelope.Length == 0)
			throw new InvalidDataException(
				"The verified adapter wrapper does not retain its signed unsigned envelope.");
		byte[] actual = SHA256.HashData(verified.SignedUnsignedEnvelope);
		// The hex string checked earlier decodes to 32 bytes, the same length as the SHA-256
		// output.
		byte[] expected = Convert.FromHexString(verified.UnsignedEnvelopeSha256);
		// FixedTimeEquals does not stop early at the first differing byte, and it returns false
		// when the lengths differ.
		if (!CryptographicOperations.FixedTimeEquals(actual, expected) ||
			!GameAdapterPackageV2Codec.IsManifestBoundToVerifiedUnsignedEnvelope(
				manifest,
				verified.SigningKeyId,
				verified.SignedUnsignedEnvelope))
			throw new InvalidDataException(
				"The verified adapter manifest changed after its unsigned-envelope digest was established.");
	}

	/// <summary>
	/// Executable paths are compared case-insensitively, so Server.exe and server.exe count as the
	/// same executable.
	/// </summary>
	private static void ValidateExecutableBindingsAndThrow(GameAdapterPackageV2Manifest manifest)
	{
		var executablePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Repeated managed paths collapse silently because the result of Add is ignored here.
		foreach (string path in manifest.Process.ManagedExecutableRelativePaths)
			executablePaths.Add(path);
		foreach (string path in manifest.Process.AuxiliaryExecutableRelativePaths)
		{
			// An auxiliary path that is already present, either as a managed path or as an earlier
			// auxiliary entry, throws.
			if (!executablePaths.Add(path))
				throw new InvalidDataException(
					"A process executable cannot hold both managed and auxiliary roles.");
		}
		// The launch executable, and every firewall executable after it, must appear in the
		// combined managed and auxiliary set.
		if (!executablePaths.Contains(manifest.Launch.ExecutableRelativePath))
			throw new InvalidDataException(
				"The launch executable is absent from the exact managed/auxiliary process identity set.");
		if (manifest.Firewall.Any(value => !executablePaths.Contains(value.ExecutableRelativePath)))
			throw new InvalidDataException(
				"A firewall executable is absent from the exact managed/auxiliary process identity set.");
	}

	/// <summary>
	/// Checks every enum-typed field of the manifest, including those in optional sections when
	/// they are present, and rejects any value that is not a named member of its enum.
	/// </summary>
	private static void ValidateDefinedEnumsAndThrow(GameAdapterPackageV2Manifest manifest)
	{
		RequireDefined(manifest.Distribution.Kind, "distribution kind");
		foreach (GameAdapterSettingDefinition setting in manifest.Settings)
		{
			RequireDefined(setting.Kind, "setting kind");
			RequireDefined(setting.DefaultKind, "setting default kind");
			RequireDefined(setting.CharacterPolicy, "setting character policy");
			foreach (GameAdapterSettingConstraint constraint in setting.Constraints)
				RequireDefined(constraint.Kind, "setting constraint kind");
		}
		RequireDefined(manifest.Launch.WindowState, "launch window state");
		foreach (GameAdapterLaunchValue argument in manifest.Launch.Arguments)
			RequireDefined(argument.Kind, "launch value kind");
		RequireDefined(manifest.Process.StopKind, "process stop kind");
		// Optional process sections are checked only when present; a null section passes.
		if (manifest.Process.OutputCapture is { } output)
			RequireDefined(output.Encoding, "output capture encoding");
		if (manifest.Process.ConsoleOwner is { } ownership)
			RequireDefined(ownership.Provider, "console provider kind");
		if (manifest.Process.FirstRun is { } firstRun)
			RequireDefined(firstRun.Provider, "first-run provider kind");
		foreach (GameAdapterProbeDefinition probe in manifest.Probes)
		{
			RequireDefined(probe.SourceKind, "probe source kind");
			RequireDefined(probe.MatchKind, "probe match kind");
			RequireDefined(probe.ValuePredicate, "probe value predicate");
			RequireDefined(probe.Result, "probe result kind");
			foreach (GameAdapterPatternPart part in probe.Pattern)
				RequireDefined(part.Kind, "probe pattern-part kind");
		}
		foreach (GameAdapterSettingsDocumentDefinition document in manifest.SettingsDocuments)
		{
			RequireDefined(document.Kind, "settings-document kind");
			RequireDefined(document.WriteMode, "settings-document write mode");
			if (document.RoleCredentials is { } credentials)
				RequireDefined(credentials.Provider, "role-credential provider kind");
			foreach (GameAdapterSettingsMapping mapping in document.Mappings)
			{
				RequireDefined(mapping.SourceKind, "settings mapping source kind");
				RequireDefined(mapping.ValueKind, "settings mapping value kind");
			}
		}
		RequireDefined(manifest.SaveData.RestoreKind, "save restore kind");
		foreach (GameAdapterSaveRootDefinition root in manifest.SaveData.Roots)
			RequireDefined(root.Provider, "save provider kind");
		foreach (GameAdapterFirewallDefinition firewall in manifest.Firewall)
		{
			RequireDefined(firewall.Protocol, "firewall network protocol");
			RequireDefined(firewall.Direction, "firewall direction");
			RequireDefined(firewall.ExternalProbe, "external probe kind");
			// Each network profile is checked on its own, so one undefined profile in the list
			// fails the whole manifest.
			foreach (GameAdapterFirewallProfile profile in firewall.NetworkProfiles)
				RequireDefined(profile, "firewall network profile");
		}
		foreach (GameAdapterPrerequisiteDefinition prerequisite in manifest.Prerequisites)
			RequireDefined(prerequisite.Kind, "prerequisite kind");
	}

	/// <summary>
	/// Enum.IsDefined accepts only values equal to a named member. A value cast from a number with
	/// no member, or an unnamed flag combination, throws with the description in the message.
	/// </summary>
	private static void RequireDefined<T>(T value, string description)
		where T : struct, Enum
	{
		if (!Enum.IsDefined(value))
			throw new InvalidDataException(
				$"The compiled adapter {description} is unsupported.");
	}

	/// <summary>
	/// Builds package metadata from the manifest and the verified identity: the distribution, the
	/// compatibility range, a fixed signed-update policy and the satellite transfer settings.
	/// </summary>
	private static GamePackageMetadata CompilePackageMetadata(
		GameAdapterPackageV2Manifest manifest,
		string unsignedEnvelopeSha256,
		string signingKeyId)
	{
		// Only SteamCmd and HttpsZip map to a provider. SteamAppId is kept for SteamCmd and set to
		// null for HttpsZip.
		DistributionMetadata distribution = new()
		{
			Provider = manifest.Distribution.Kind switch
			{
				GameAdapterDistributionKind.SteamCmd => DistributionProvider.SteamCmd,
				GameAdapterDistributionKind.HttpsZip => DistributionProvider.HttpsZip,
				_ => throw new InvalidDataException("The distribution provider is unsupported.")
			},
			SteamAppId = manifest.Distribution.Kind == GameAdapterDistributionKind.SteamCmd
				? manifest.Distribution.SteamAppId
				: null,
			InstallDirectoryRelativePath = manifest.Distribution.InstallDirectoryRelativePath,
			ValidateBeforeLaunch = manifest.Distribution.ValidateBeforeLaunch
		};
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
				ManifestUri = string.Concat(
					LocalIdentityScheme, "://", LocalIdentityHost, "/",
					manifest.PublisherId, "/",
					manifest.PackageId, "/",
					manifest.Sequence.ToString(CultureInfo.InvariantCulture), "/",
					unsignedEnvelopeSha256),
				RemoteUpdatesEnabled = false,
				RequiresPublisherSignature = true,
				RequiresSha256 = true,
				SignatureAlgorithm = "ECDSA-P256-SHA256-DER",
				PublisherKeyId = signingKeyId,
				HashAlgorithm = "SHA-256"
			},
			Distribution = distribution,
			ConnectionIdentifierKind = manifest.Players.ConnectionIdentifierKind,
			SatelliteTransferSafety = manifest.SatelliteTransferSafety is { } safety
				? new GamePackageSatelliteTransferSafetyMetadata
				{
					Provider = safety.Provider,
					LobbyLogRelativePath = safety.LobbyLogRelativePath,
					SaveDataRelativePath = safety.SaveDataRelativePath,
					EmptyServerDelaySeconds = safety.EmptyServerDelaySeconds
				}
				: new GamePackageSatelliteTransferSafetyMetadata(),
			FirewallRequirements = ImmutableArray<FirewallRequirement>.Empty
		};
	}

	/// <summary>
	/// Converts one firewall definition into a core requirement, together with its probe settings
	/// and a copied condition.
	/// </summary>
	private static CompiledGameAdapterFirewallV2 CompileFirewall(GameAdapterFirewallDefinition value)
	{
		FirewallRequirement requirement = new()
		{
			Id = value.Id,
			DisplayName = value.DisplayName,
			Protocol = value.Protocol switch
			{
				GameAdapterNetworkProtocol.Tcp => NetworkProtocol.Tcp,
				GameAdapterNetworkProtocol.Udp => NetworkProtocol.Udp,
				_ => throw new InvalidDataException("The firewall protocol is unsupported.")
			},
			Direction = value.Direction switch
			{
				GameAdapterFirewallDirection.Inbound => FirewallDirection.Inbound,
				_ => throw new InvalidDataException("The firewall direction is unsupported.")
			},
			PortName = value.PortId,
			StartOffset = value.StartOffset,
			EndOffset = value.EndOffset,
			ExecutableRelativePath = value.ExecutableRelativePath,
			NetworkProfiles = [.. value.NetworkProfiles.Select(profile => profile switch
			{
				GameAdapterFirewallProfile.Domain => FirewallNetworkProfile.Domain,
				GameAdapterFirewallProfile.Private => FirewallNetworkProfile.Private,
				_ => throw new InvalidDataException(
					"The firewall network profile is unsupported.")
			})]
		};
		return new CompiledGameAdapterFirewallV2
		{
			Requirement = requirement,
			ExternalProbe = value.ExternalProbe,
			LiveExternalCheck = value.LiveExternalCheck,
			When = FreezeCondition(value.When)
		};
	}

	/// <summary>
	/// Copies each nested record with a with expression and re-creates each listed collection
	/// through a collection expression. Null optional sections stay null instead of becoming empty.
	/// Fields not named here are carried over by the outer with expression as the same references,
	/// and Compile then checks that the canonical envelope did not change.
	/// </summary>
	private static GameAdapterPackageV2Manifest FreezeManifest(GameAdapterPackageV2Manifest value)
	{
		GameAdapterPackageV2Manifest result = value with
		{
			Presentation = value.Presentation with { },
			Distribution = value.Distribution with
			{
				HttpsZip = value.Distribution.HttpsZip is null
					? null
					: value.Distribution.HttpsZip with
					{
						Files = [.. value.Distribution.HttpsZip.Files.Select(file => file with { })],
						RawFiles = value.Distribution.HttpsZip.RawFiles is null
							? null
							: [.. value.Distribution.HttpsZip.RawFiles.Select(file => file with { })]
					},
				SharedFiles = value.Distribution.SharedFiles is null
					? null
					: value.Distribution.SharedFiles with
					{
						Folders = [.. value.Distribution.SharedFiles.Folders],
						PerServerPaths =
							[.. value.Distribution.SharedFiles.PerServerPaths]
					}
			},
			Capabilities = value.Capabilities with { },
			Settings = [.. value.Settings.Select(setting => setting with
			{
				Constraints =
					[
						.. setting.Constraints.Select(constraint => constraint with { })
					],
				Choices = setting.Choices is null
					? null
					: [.. setting.Choices.Select(choice => choice with { })]
			})],
			Ports = [.. value.Ports.Select(port => port with
			{
				DistinctFrom = [.. port.DistinctFrom],
				When = FreezeCondition(port.When)
			})],
			Launch = value.Launch with
			{
				Arguments = [.. value.Launch.Arguments.Select(argument => argument with
				{
					When = FreezeCondition(argument.When)
				})]
			},
			Process = value.Process with
			{
				ManagedExecutableRelativePaths = [.. value.Process.ManagedExecutableRelativePaths],
				AuxiliaryExecutableRelativePaths = [.. value.Process.AuxiliaryExecutableRelativePaths],
				OutputCapture = value.Process.OutputCapture is null
					? null : value.Process.OutputCapture with { },
				FirstRun = value.Process.FirstRun is null
					? null : value.Process.FirstRun with
					{
						CompletionProbeIds = [.. value.Process.FirstRun.CompletionProbeIds]
					},
				RegistrationWatchdog = value.Process.RegistrationWatchdog is null
					? null : value.Process.RegistrationWatchdog with { }
			},
			Probes = [.. value.Probes.Select(probe => probe with
			{
				Pattern = [.. probe.Pattern.Select(part => part with { })],
				AmbiguousLinePrefixes = probe.AmbiguousLinePrefixes is null
					? null : [.. probe.AmbiguousLinePrefixes],
				ClearLines = probe.ClearLines is null
					? null : [.. probe.ClearLines],
				BinaryString = probe.BinaryString is null
					? null : probe.BinaryString with
					{
						RequiredBytes = [.. probe.BinaryString.RequiredBytes.Select(item => item with { })]
					}
			})],
			Readiness = value.Readiness with
			{
				ReadyProbeIds = [.. value.Readiness.ReadyProbeIds],
				FailureProbeIds = [.. value.Readiness.FailureProbeIds]
			},
			Players = value.Players with
			{
				JoinProbeIds = [.. value.Players.JoinProbeIds],
				LeaveProbeIds = [.. value.Players.LeaveProbeIds],
				WorldPresentation = value.Players.WorldPresentation is null
					? null : value.Players.WorldPresentation with
					{
						ValueLabels =
						[
							.. value.Players.WorldPresentation.ValueLabels.Select(item => item with { })
						]
					}
			},
			SettingsDocuments = [.. value.SettingsDocuments.Select(document => document with
			{
				RoleCredentials = document.RoleCredentials is null
					? null : document.RoleCredentials with { },
				Mappings = [.. document.Mappings.Select(mapping => mapping with
				{
					ExistingObject = mapping.ExistingObject is null
						? null : mapping.ExistingObject with { }
				})]
			})],
			SaveData = value.SaveData with
			{
				Roots = [.. value.SaveData.Roots.Select(root => root with
				{
					IncludeGlobs = [.. root.IncludeGlobs],
					ExcludeGlobs = [.. root.ExcludeGlobs],
					RequiredFiles = root.RequiredFiles is null
						? null : [.. root.RequiredFiles.Select(file => file with { })]
				})]
			},
			SatelliteTransferSafety = value.SatelliteTransferSafety is null
				? null : value.SatelliteTransferSafety with { },
			Firewall = [.. value.Firewall.Select(firewall => firewall with
			{
				NetworkProfiles = [.. firewall.NetworkProfiles],
				When = FreezeCondition(firewall.When)
			})],
			Prerequisites = [.. value.Prerequisites.Select(prerequisite => prerequisite with { })],
			Files = [.. value.Files.Select(file => file with { })],
			StallRules = value.StallRules is null
				? null
				: [.. value.StallRules.Select(rule => rule with { })],
			Mods = value.Mods is null
				? null
				: value.Mods with
				{
					ConfigRelativePaths = [.. value.Mods.ConfigRelativePaths],
					Source = value.Mods.Source with { }
				}
		};
		return result;
	}

	/// <summary>
	/// Makes a shallow copy of a condition; null stays null.
	/// </summary>
	private static GameAdapterCondition? FreezeCondition(GameAdapterCondition? value) =>
		value is null ? null : value with { };

	/// <summary>
	/// Requires the exact length and allows only the digits and the letters a through f, so an
	/// uppercase hex string or a 63-character one fails.
	/// </summary>
	private static bool IsLowerHex(string? value, int length) =>
		value is not null && value.Length == length && value.All(character =>
			character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
