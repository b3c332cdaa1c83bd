/*
 * Validates parts of a version-2 game adapter package and verifies a whole package archive. The
 * Validate methods check HTTP JSON query probes (credentials, path, roster pointers and interval),
 * keep query ports out of firewall rules, gate stall rules over query probes by host version, and
 * gate one save-and-exit stop. Each Validate method throws InvalidDataException at the first rule
 * broken, while the Is helpers only return false. VerifyArchive copies and hashes the archive and
 * bounds its entries. It then verifies the manifest entry and the declared files, optionally
 * enforces host compatibility, and returns the result stamped with the archive hash.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
	// A query probe names exactly what a query uses and nothing from the process file model.
	private static void ValidateHttpQueryProbe(GameAdapterProbeDefinition value,
		IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
		IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
	{
		var query = value.HttpQuery;
		// A null request fails the same test as a probe carrying extra fields. The port must also
		// be declared in ports and have no When condition.
		if (query is null || !HasOnlyQueryPort(value, ports))
		{
			throw new InvalidDataException(
				"An HTTP query probe names one unconditional declared port and its request, and nothing else.");
		}
		// Comparing the two null tests with != makes credentials all-or-nothing: a user name
		// without a password setting fails, and so does the reverse.
		if ((query.PasswordSettingId is null) != (query.UserName is null))
		{
			throw new InvalidDataException(
				"An HTTP query names both its user name and password setting, or neither for an API without a password.");
		}
		if (query.PasswordSettingId is not null)
		{
			// Passing true also admits a password setting whose character policy is None, besides
			// the two ASCII policies.
			ValidateQueryPassword(query.PasswordSettingId, settings, true);
			// The user name is checked only here, because without a password setting the check
			// above has already forced it to be null.
			if (!IsHttpQueryUserName(query.UserName))
			{
				throw new InvalidDataException(
					"An HTTP query user name is 1 to 32 ASCII letters, digits or underscores.");
			}
		}
		if (!IsHttpQueryPath(query.Path))
		{
			throw new InvalidDataException(
				"An HTTP query path is 1 to 8 segments of ASCII letters, digits, underscores or hyphens, each after a slash, with no query.");
		}
		// A count roster only reports how many players there are. Because of that, the name and
		// presence pointers must both be null and RosterIsObject must be false.
		if (query.RosterIsCount)
		{
			if (query.NamePointer is not null || query.PresentPointer is not null || query.RosterIsObject)
			{
				throw new InvalidDataException(
					"An HTTP query whose roster is a count names no player name or presence, and is not an object roster.");
			}
		}
		// ValidateRosterQuery waives the player name pointer only for an HTTP query whose
		// RosterIsCount is true, so the check above must hold first.
		ValidateRosterQuery(value, query);
	}

	// An HTTP query port serves this PC alone, so no firewall rule names it.
	private static void ValidateHttpQueryPortsHaveNoFirewallRule(GameAdapterPackageV2Manifest manifest)
	{
		foreach (var probe in manifest.Probes)
		{
			// A null probe has a null SourceKind, so it is skipped here rather than dereferenced.
			if (probe?.SourceKind != GameAdapterProbeSourceKind.HttpJsonQuery)
			{
				continue;
			}
			var query = probe.HttpQuery;
			// Only queries without a request or without a count roster are checked, so a
			// count-roster query's port is not examined by this loop.
			if (query is null || !query.RosterIsCount)
			{
				if (manifest.Firewall.Any(rule => rule is not null
					&& string.Equals(rule.PortId, probe.PortId, StringComparison.Ordinal)))
				{
					throw new InvalidDataException(
						"An HTTP query port is for Peldedex on this PC only and gets no firewall rule.");
				}
			}
		}
	}

	/// <summary>
	/// For example, "admin_1" passes, while an empty name, a 33-character name or one containing a
	/// non-ASCII letter fails.
	/// </summary>
	internal static bool IsHttpQueryUserName(string? name) =>
		name is { Length: >= 1 and <= 32 } && name.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

	public static bool IsHttpQueryPath(string? path)
	{
		// The minimum of 2 is a leading slash plus one character. The upper length bound is the
		// constant MaximumHttpsZipMappedFiles.
		if (path is not { Length: >= 2 and <= MaximumHttpsZipMappedFiles } || path[0] != '/')
		{
			return false;
		}
		// A doubled or trailing slash produces an empty segment, which fails the length test, and
		// '?' is outside the allowed characters. For example, "/v1/players" passes, but
		// "/v1//players" fails.
		var segments = path[1..].Split('/');
		return segments.Length is >= 1 and <= 8 &&
			segments.All(segment => segment is { Length: >= 1 and <= 64 } && segment.All(character =>
				char.IsAsciiLetterOrDigit(character) || character is '-' or '_'));
	}

	/// <summary>
	/// Every probe field used by file, INI, pattern or log evidence must be at its default, so the
	/// probe carries only its port and request.
	/// </summary>
	private static bool HasOnlyQueryPort(GameAdapterProbeDefinition value,
		IReadOnlyDictionary<string, GameAdapterPortDefinition> ports) =>
		value.SourceRelativePath is null && value.PortId is not null
			&& ports.TryGetValue(value.PortId, out var port) && port.When is null
			&& value.JsonPointer is null && value.IniSection is null && value.IniKey is null
			&& value.ExpectedValue is null && !value.CurrentRunOnly
			&& value.Pattern.Count == 0 && value.ValuePredicate == GameAdapterValuePredicate.None
			&& value.MinimumLength == 0 && value.MaximumLength == 0 && value.CaptureName is null
			&& value.AmbiguousLinePrefixes is null && value.ClearLines is null;

	private static void ValidateQueryPassword(string? passwordId,
		IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings, bool allowDisplayText = false)
	{
		// A null id passes silently. Otherwise the setting must exist, be a required Password with
		// MaximumLength 1 to 64, and use AsciiToken or CommandLineWord, or None when
		// allowDisplayText is set.
		if (passwordId is not null && (!settings.TryGetValue(passwordId, out var setting)
			|| setting is not { Kind: GameAdapterSettingKind.Password, Required: true, MaximumLength: >= 1 and <= 64 }
			|| (setting.CharacterPolicy is not (GameAdapterCharacterPolicy.AsciiToken or GameAdapterCharacterPolicy.CommandLineWord)
				&& (!allowDisplayText || setting.CharacterPolicy != GameAdapterCharacterPolicy.None))))
		{
			throw new InvalidDataException(
				"A query password must be one required Password setting of up to 64 printable ASCII characters (display text for an HTTP query).");
		}
	}

	private static void ValidateRosterQuery(GameAdapterProbeDefinition value, IGameAdapterRosterQuery query)
	{
		// A roster is response evidence, never a logged event.
		if (value.Result != GameAdapterLogResult.None)
		{
			throw new InvalidDataException("A query roster is response and roster evidence, not a logged event.");
		}
		// The roster pointer is always checked, even for a count roster.
		ValidateJsonPointer(query.RosterPointer, "query roster pointer");
		// The only query allowed to omit a name pointer is an HTTP query with RosterIsCount set.
		if (query.NamePointer is null && query is not GameAdapterHttpQueryDefinition { RosterIsCount: true })
		{
			throw new InvalidDataException("A query roster names its player name pointer.");
		}
		if (query.NamePointer is not null)
		{
			ValidateJsonPointer(query.NamePointer, "query player name pointer");
		}
		if (query.PresentPointer is not null)
		{
			ValidateJsonPointer(query.PresentPointer, "query player presence pointer");
		}
		// Both bounds are inclusive: MinimumConsoleQueryIntervalSeconds and 300 are accepted, and
		// anything outside them is refused.
		if (query.MinimumIntervalSeconds is < MinimumConsoleQueryIntervalSeconds or > 300)
		{
			throw new InvalidDataException(
				$"A query asks at most every {MinimumConsoleQueryIntervalSeconds} to {300} seconds.");
		}
	}

	// A console query command is 2 to 64 ASCII letters, digits or underscores, starting with a letter.
	internal static bool IsConsoleQueryCommand(string? command) =>
		command is { Length: >= 2 and <= 64 } && char.IsAsciiLetter(command[0]) &&
			command.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

	// A stall rule naming a query is evaluated only by a host that supports that query kind
	// (ConsoleQueryMinimumHost, HttpQueryMinimumHost for an HTTP query), so an older minimum host
	// is refused rather than silently never detecting the hang.
	private static void ValidateConsoleStallRule(GameAdapterPackageV2Manifest manifest,
		GameAdapterStallRuleDefinition rule, Version minimum)
	{
		// The lookup only considers console and HTTP query probes, so a rule naming a log probe
		// finds null and fails further down.
		var probe = manifest.Probes.FirstOrDefault(probe => probe is not null
			&& probe.SourceKind is GameAdapterProbeSourceKind.ConsoleQueryResponse or GameAdapterProbeSourceKind.HttpJsonQuery
			&& string.Equals(probe.Id, rule.ProbeId, StringComparison.Ordinal));
		// The version test runs before the null-probe test. When no probe matched, only
		// ConsoleQueryMinimumHost applies here.
		if (minimum < ConsoleQueryMinimumHost || (probe?.SourceKind == GameAdapterProbeSourceKind.HttpJsonQuery
			&& minimum < HttpQueryMinimumHost))
		{
			throw new InvalidDataException("A stall rule on a console query requires Peldedex 0.9.301 or newer (0.9.303 for an HTTP query).");
		}
		if (rule.SourceRelativePath is not null || rule.Literal is not null || probe is null)
		{
			throw new InvalidDataException(
				"Stall rule '" + rule.Id + "' names a console query probe and no log or literal.");
		}
	}

	// The Core Keeper save-and-exit stop is allowed only for the official package that launches the
	// exact official dedicated server itself, with no auxiliary executables, launcher handoff,
	// console owner, output capture, native file output or first run.
	private static void ValidateCoreKeeperCloseSaveExit(GameAdapterPackageV2Manifest manifest,
		Version minimum)
	{
		var process = manifest.Process;
		if (process.StopKind != GameAdapterStopKind.CoreKeeperCloseSaveExit)
		{
			return;
		}
		// The method already returned for any other stop kind. Here every listed condition must
		// hold, and a single mismatch refuses the package.
		if (minimum < new Version(0, 9, 126)
			|| manifest.PackageId != "core-keeper"
			|| manifest.PublisherId != "peldedex-official"
			|| manifest.Distribution.Kind != GameAdapterPackageDistributionKind.OfficialCoreKeeperDownload
			|| manifest.Distribution.SteamAppId != 1963720u
			|| manifest.Launch.ExecutableRelativePath != CoreKeeperServerExecutableRelativePath
			|| process.ManagedExecutableRelativePaths.Count != 1
			|| process.ManagedExecutableRelativePaths[0] != CoreKeeperServerExecutableRelativePath
			|| process.AuxiliaryExecutableRelativePaths.Count != 0
			|| process.LauncherHandoffTimeoutSeconds != 0
			|| process.ConsoleOwner is not null || process.OutputCapture is not null
			|| process.NativeFileOutput is not null || process.FirstRun is not null)
		{
			throw new InvalidDataException(
				"The Core Keeper save-and-exit stop requires host 0.9.126 and the exact official Core Keeper server launch.");
		}
	}

	/// <summary>
	/// When enforceCompatibility is false, an incompatible package is still returned, and the
	/// caller must read IsCompatible itself.
	/// </summary>
	public static VerifiedGameAdapterPackageV2 VerifyArchive(
		ReadOnlySpan<byte> archiveBytes,
		IGameAdapterPackageV2Trust trust,
		Version currentPeldedexVersion,
		GameAdapterPackageV2Acceptance? priorAcceptance = null,
		bool enforceCompatibility = true)
	{
		ArgumentNullException.ThrowIfNull(trust);
		ArgumentNullException.ThrowIfNull(currentPeldedexVersion);
		// Archives shorter than 64 bytes or above MaximumArchiveBytes are refused before any
		// parsing.
		if (archiveBytes.Length < 64 || archiveBytes.Length > MaximumArchiveBytes)
		{
			throw new InvalidDataException("The .peldedex-game archive byte length is invalid.");
		}
		// The span is copied to an array so it can be hashed and wrapped by a read-only
		// MemoryStream. The hash covers exactly the bytes received.
		var bytes = archiveBytes.ToArray();
		var archiveSha256 = LowerHex(SHA256.HashData(bytes));
		using var stream = new MemoryStream(bytes, false);
		using var archive = OpenArchive(stream);
		var entries = archive.Entries;
		// An archive may hold from 1 to 4 entries.
		if (entries.Count is < 1 or > 4)
		{
			throw new InvalidDataException("The .peldedex-game archive entry count is invalid.");
		}
		var byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
		// byName catches exact duplicates, while the case-insensitive set also catches names
		// differing only in case.
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var totalUncompressed = 0L;
		foreach (var entry in entries)
		{
			// A directory entry has an empty Name. A FullName containing a backslash differs from
			// its slash-replaced form and is refused.
			if (HasUnsafeExternalAttributes(entry.ExternalAttributes) || string.IsNullOrEmpty(entry.Name)
				|| !string.Equals(entry.FullName, entry.FullName.Replace('\\', '/'), StringComparison.Ordinal)
				|| !IsAllowedArchivePath(entry.FullName) || !byName.TryAdd(entry.FullName, entry)
				|| !names.Add(entry.FullName))
			{
				throw new InvalidDataException(
					"The .peldedex-game archive contains a directory, duplicate, noncanonical, or forbidden entry path.");
			}
			// These are declared header sizes. For example, an entry compressed to 100 bytes may
			// declare at most 4000 uncompressed bytes.
			if (entry.Length is <= 0 or > MaximumDeclaredFileBytes || entry.CompressedLength <= 0
				|| entry.Length > entry.CompressedLength * 40L)
			{
				throw new InvalidDataException(
					"A .peldedex-game archive entry exceeds its size or compression-ratio bound.");
			}
			// checked makes an overflowing sum throw instead of wrapping past the total bound.
			totalUncompressed = checked(totalUncompressed + entry.Length);
			if (totalUncompressed > MaximumTotalUncompressedBytes)
			{
				throw new InvalidDataException(
					"The .peldedex-game archive exceeds its total uncompressed-size bound.");
			}
		}
		// The manifest is looked up by exact ordinal name among the already-vetted entries.
		if (!byName.TryGetValue(ManifestEntryName, out var manifestEntry)
			|| manifestEntry.Length > MaximumDeclaredFileBytes)
		{
			throw new InvalidDataException("The archive has no bounded manifest-v2.json entry.");
		}
		// MaximumManifestBytes is passed as the read limit, separately from the declared-size
		// check above.
		var manifestBytes = ReadEntry(manifestEntry, MaximumManifestBytes);
		var verified = VerifyManifest(manifestBytes, trust, currentPeldedexVersion, priorAcceptance, false);
		// The declared files are checked against the manifest that VerifyManifest has just
		// verified, so this must come after it.
		VerifyDeclaredFiles(verified.Manifest, byName);
		if (enforceCompatibility && !verified.IsCompatible)
		{
			// A missing maximum version is passed as null rather than parsed.
			throw new GameAdapterHostVersionCompatibilityException(
				currentPeldedexVersion, Version.Parse(verified.Manifest.MinimumPeldedexVersion),
				verified.Manifest.MaximumPeldedexVersion is null ? null : Version.Parse(verified.Manifest.MaximumPeldedexVersion),
				verified.Manifest.PackageId);
		}
		// The with expression returns a copy of the verified result carrying the hash taken before
		// the archive was opened.
		return verified with { ArchiveSha256 = archiveSha256 };
	}
}
