/*
 * Reads four required endpoint strings from the "OfficialEndpoints" section of appsettings.json in
 * the service directory. When Config/official-endpoints.json exists under the portable root, its
 * top-level object replaces that section whole rather than being merged into it.
 * TryLoadForServiceApplication first derives that root from an <root>\App\Service layout plus a
 * marker file. Both Try methods turn configuration-type exceptions into an unavailable options
 * object and false. Each settings file is canonicalized, kept under its root, checked for reparse
 * points, size-capped and parsed strictly before OfficialEndpointOptionsValidator runs.
 */
using System.Text.Json;
using Peldedex.Core.IO;

namespace Peldedex.Core.Configuration;

/// <summary>
/// Loads the service's independent official HTTPS update and download boundary.
/// </summary>
public static class OfficialEndpointOptionsLoader
{
	/// <summary>
	/// Settings files of zero bytes or more than 65,536 bytes are refused before any JSON is
	/// parsed.
	/// </summary>
	public const int MaximumSettingsBytes = 64 * 1024;
	/// <summary>
	/// Upper bound in UTF-16 characters for each endpoint string, checked in ReadRequiredString.
	/// </summary>
	public const int MaximumEndpointLength = 2048;
	/// <summary>
	/// The marker file's text is trimmed and then compared ordinally to this, so surrounding
	/// whitespace or a trailing newline passes but different casing does not.
	/// </summary>
	public const string PortableRootMarkerContents = "Peldedex portable root marker.";

	public static bool TryLoadForServiceApplication(
		string serviceApplicationDirectory,
		out OfficialEndpointOptions options)
	{
		// Failures from root resolution and from loading share this one filter; exceptions outside
		// IsConfigurationFailure's list are not caught and reach the caller.
		try
		{
			var portableRoot = ResolveServiceApplicationPortableRoot(serviceApplicationDirectory);
			options = Load(serviceApplicationDirectory, portableRoot);
			return true;
		}
		catch (Exception exception) when (IsConfigurationFailure(exception))
		{
			options = OfficialEndpointOptions.CreateUnavailable();
			return false;
		}
	}

	/// <summary>
	/// Unlike TryLoadForServiceApplication, the caller supplies the portable root, so the
	/// App/Service layout and marker checks are skipped.
	/// </summary>
	public static bool TryLoad(
		string serviceApplicationDirectory,
		string portableRoot,
		out OfficialEndpointOptions options)
	{
		try
		{
			options = Load(serviceApplicationDirectory, portableRoot);
			return true;
		}
		catch (Exception exception) when (IsConfigurationFailure(exception))
		{
			options = OfficialEndpointOptions.CreateUnavailable();
			return false;
		}
	}

	/// <summary>
	/// Throws on any failure. The override replaces every field, so each file must name all four
	/// endpoints.
	/// </summary>
	public static OfficialEndpointOptions Load(
		string serviceApplicationDirectory,
		string portableRoot)
	{
		string fullServiceDirectory = CanonicalizeTrustedDirectory(serviceApplicationDirectory);
		string fullPortableRoot = CanonicalizeTrustedDirectory(portableRoot);
		string embeddedPath = Path.Combine(fullServiceDirectory, "appsettings.json");
		string override_ = Path.Combine(fullPortableRoot, "Config", "official-endpoints.json");
		OfficialEndpointOptions options = ReadOptionsFile(
			embeddedPath,
			fullServiceDirectory,
			nestedSection: true);
		// The embedded file is read and validated before this check, so a broken appsettings.json
		// fails the load even when an override exists.
		if (!File.Exists(override_))
		{
			return options;
		}

		// The override is a bare top-level object, and its path must lie under the portable root
		// rather than the service directory.
		return ReadOptionsFile(override_, fullPortableRoot, nestedSection: false);
	}

	/// <summary>
	/// Resolves the only supported portable runtime relationship from the
	/// service's installed executable directory. Installations without a
	/// portable root marker fail closed: the caller gets unavailable endpoints.
	/// </summary>
	public static string ResolveServiceApplicationPortableRoot(
		string serviceApplicationDirectory)
	{
		string fullServiceDirectory = CanonicalizeTrustedDirectory(
			serviceApplicationDirectory);

		// The only supported portable runtime layout is
		// <root>\App\Service. Walking arbitrary ancestors can accidentally
		// adopt unrelated development/transient checkouts (for example a
		// TestResults tree). Endpoint selection must therefore require both
		// the exact reviewed Service/App leaf names and the root's ownership
		// marker. Every other shape remains an unavailable endpoint
		// configuration rather than guessing a trusted root.
		var serviceDirectory = new DirectoryInfo(fullServiceDirectory);
		// Example: C:\Games\X\App\Service gives the root C:\Games\X. Leaf names are matched
		// case-insensitively, so app\service also passes.
		if (!string.Equals(serviceDirectory.Name, "Service", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException(
				"The Service application is outside the reviewed portable App/Service layout.");
		}

		var appDirectory = serviceDirectory.Parent;
		if (appDirectory is null ||
			!string.Equals(appDirectory.Name, "App", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException(
				"The Service application is outside the reviewed portable App/Service layout.");
		}

		var rootDirectory = appDirectory.Parent;
		if (rootDirectory is null)
		{
			throw new InvalidDataException(
				"The Service application is outside the reviewed portable App/Service layout.");
		}

		var marker = Path.Combine(rootDirectory.FullName, ".peldedex-root");
		// A missing file, or one of zero bytes or over 128 bytes, is rejected before its text is
		// read. When it is missing, short-circuiting skips GetAttributes.
		bool invalidMarker = !File.Exists(marker);
		if (!invalidMarker)
		{
			long markerLength = new FileInfo(marker).Length;
			invalidMarker = markerLength is <= 0 or > 128;
		}

		if (invalidMarker ||
			(File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 ||
			!string.Equals(
				File.ReadAllText(marker).Trim(),
				PortableRootMarkerContents,
				StringComparison.Ordinal))
		{
			throw new InvalidDataException("The Service portable root marker is missing or invalid.");
		}

		// Checks the directories leading to appsettings.json and to the marker against the root
		// with ReparseWalk.MissingRefused.
		EnsureNoReparseTraversal(
			Path.Combine(fullServiceDirectory, "appsettings.json"),
			rootDirectory.FullName);
		EnsureNoReparseTraversal(marker, rootDirectory.FullName);
		return rootDirectory.FullName;
	}

	private static OfficialEndpointOptions ReadOptionsFile(
		string settingsPath,
		string trustedRoot,
		bool nestedSection)
	{
		string root = CanonicalizeTrustedDirectory(trustedRoot);
		string full = Path.GetFullPath(settingsPath);
		// The trailing separator stops a sibling from passing the prefix test. With root
		// "C:\Peldedex", the path "C:\PeldedexX\a.json" fails, but "C:\Peldedex\a.json" passes.
		string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
			? root
			: root + Path.DirectorySeparatorChar;
		// Besides staying under the root, the file must have a .json extension in any casing.
		if (!Path.IsPathFullyQualified(root) ||
			!Path.IsPathFullyQualified(full) ||
			!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
			!string.Equals(Path.GetExtension(full), ".json", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("The official endpoint settings path is outside its trusted application root.");
		}

		// EnsureNoReparseTraversal covers only the containing directories, so the file's own
		// reparse attribute is checked separately here.
		EnsureNoReparseTraversal(full, root);
		if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
		{
			throw new InvalidDataException("The official endpoint settings file must not be a reparse point.");
		}

		// FileShare.Read lets other readers open the file while blocking writers until the stream
		// is disposed.
		using var stream = new FileStream(
			full,
			FileMode.Open,
			FileAccess.Read,
			FileShare.Read,
			bufferSize: 4096,
			options: FileOptions.SequentialScan);
		if (stream.Length is <= 0 or > MaximumSettingsBytes)
		{
			throw new InvalidDataException("The official endpoint settings file has an invalid size.");
		}
		// Comments are skipped and trailing commas allowed, but nesting beyond 16 levels makes
		// Parse throw a JsonException.
		using var document = JsonDocument.Parse(
			stream,
			new JsonDocumentOptions
			{
				AllowTrailingCommas = true,
				CommentHandling = JsonCommentHandling.Skip,
				MaxDepth = 16
			});

		JsonElement endpoints = document.RootElement;
		if (nestedSection)
		{
			endpoints = ReadExactNestedSection(document.RootElement);
		}
		else if (endpoints.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidDataException("The official endpoint override must be a JSON object.");
		}

		// Unknown or repeated names are rejected before any value is read, so each required
		// property has exactly one occurrence.
		ValidateEndpointProperties(endpoints);

		var options = new OfficialEndpointOptions
		{
			GamePackageCatalogUri = ReadRequiredString(endpoints, nameof(OfficialEndpointOptions.GamePackageCatalogUri)),
			GameAdapterCatalogV2Uri = ReadRequiredString(endpoints, nameof(OfficialEndpointOptions.GameAdapterCatalogV2Uri)),
			PeldedexUpdateManifestUri = ReadRequiredString(endpoints, nameof(OfficialEndpointOptions.PeldedexUpdateManifestUri)),
			PeldedexUpdatePackageBaseUri = ReadRequiredString(endpoints, nameof(OfficialEndpointOptions.PeldedexUpdatePackageBaseUri))
		};
		OfficialEndpointOptionsValidator.ValidateAndThrow(options);
		return options;
	}

	private static void ValidateEndpointProperties(JsonElement endpoints)
	{
		// Ordinal comparison means a name that differs only in case, such as
		// gamePackageCatalogUri, counts as unknown.
		var allowed = new HashSet<string>(StringComparer.Ordinal)
		{
			nameof(OfficialEndpointOptions.GamePackageCatalogUri),
			nameof(OfficialEndpointOptions.GameAdapterCatalogV2Uri),
			nameof(OfficialEndpointOptions.PeldedexUpdateManifestUri),
			nameof(OfficialEndpointOptions.PeldedexUpdatePackageBaseUri)
		};
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var property in endpoints.EnumerateObject())
		{
			if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
			{
				throw new InvalidDataException(
					"The official endpoint settings contain an unknown or duplicate property.");
			}
		}

		// All endpoint fields are required. A production configuration must be
		// complete and explicit even when its URI-shaped value is replaced.
		if (seen.Count != allowed.Count)
		{
			throw new InvalidDataException("The official endpoint settings are incomplete.");
		}
	}

	private static string ReadRequiredString(JsonElement parent, string propertyName)
	{
		// A value must be a JSON string that is not blank, at most 2048 characters, and free of
		// control characters. For example, a value holding a tab is rejected.
		if (!parent.TryGetProperty(propertyName, out JsonElement property) ||
			property.ValueKind != JsonValueKind.String ||
			string.IsNullOrWhiteSpace(property.GetString()) ||
			(property.GetString()?.Length ?? 0) > MaximumEndpointLength ||
			(property.GetString() is { } endpoint && endpoint.Any(char.IsControl)))
		{
			throw new InvalidDataException($"The official endpoint setting '{propertyName}' is missing or invalid.");
		}

		return property.GetString()!;
	}

	/// <summary>
	/// Reads the exact nested section key rather than accepting a
	/// case-insensitive human-editing surprise.
	/// </summary>
	private static JsonElement ReadExactNestedSection(JsonElement root)
	{
		if (root.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidDataException("The official endpoint application settings must be a JSON object.");
		}

		JsonElement section = default;
		bool found = false;
		// Every property is visited so a second match is caught. A case-insensitive hit spelled
		// differently, such as "officialEndpoints", throws rather than being skipped.
		foreach (var property in root.EnumerateObject())
		{
			if (!string.Equals(property.Name, "OfficialEndpoints", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			if (found || !string.Equals(property.Name, "OfficialEndpoints", StringComparison.Ordinal))
			{
				throw new InvalidDataException("The official endpoint application settings contain a duplicate or incorrectly cased section.");
			}
			found = true;
			section = property.Value;
		}

		// A section that is present but not an object, for example null or an array, is treated
		// the same as a missing one.
		if (!found || section.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidDataException("The official endpoint settings section is missing.");
		}

		return section;
	}
	/// <summary>
	/// The path must be fully qualified and free of control characters. Trailing separators are
	/// removed except on a volume root: "C:\Peldedex\" becomes "C:\Peldedex", but "C:\" stays "C:\".
	/// </summary>
	private static string CanonicalizeTrustedDirectory(string path)
	{
		if (string.IsNullOrWhiteSpace(path) ||
			!Path.IsPathFullyQualified(path) ||
			path.Any(char.IsControl))
		{
			throw new InvalidDataException("The official endpoint trusted directory is invalid.");
		}

		// GetFullPath collapses "." and ".." segments before trailing separators are trimmed.
		string full = Path.GetFullPath(path);
		string root = Path.GetPathRoot(full)!;
		if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
		{
			return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		return full;
	}

	/// <summary>
	/// ArgumentException also covers ArgumentNullException. Exception types outside this list are
	/// not turned into an unavailable result.
	/// </summary>
	private static bool IsConfigurationFailure(Exception exception) =>
		exception is ArgumentException or IOException or InvalidDataException or JsonException or
		NotSupportedException or UnauthorizedAccessException or System.Security.SecurityException;

	private static void EnsureNoReparseTraversal(string path, string trustedRoot)
	{
		var containingDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
		// The switch exists only for its throwing arms. Plain and any other result fall through
		// and are discarded.
		_ = (containingDirectory is null
			? PathCheck.OutsideRoot
			: PathSafety.CheckUnderRoot(trustedRoot, containingDirectory, ReparseWalk.MissingRefused)) switch
			{
				PathCheck.OutsideRoot => throw new InvalidDataException("The official endpoint settings path is outside its trusted application root."),
				PathCheck.ReparsePoint => throw new InvalidDataException("The official endpoint settings path crosses a reparse point."),
				_ => PathCheck.Plain
			};
	}
}
