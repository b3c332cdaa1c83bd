/*
 * Loads four official endpoint URI strings from JSON settings and fails closed. The service
 * directory's appsettings.json must hold an exact "OfficialEndpoints" section, and it is always
 * read and validated. If the portable root holds Config/official-endpoints.json, that flat object
 * fully replaces the service values. Every path is canonicalized, must stay under its root, and
 * must not pass through a reparse point. The Try methods turn the exception types listed in
 * IsConfigurationFailure into unavailable defaults and a false result; any other exception
 * propagates to the caller.
 */
using System.Text.Json;

namespace Peldedex.Core.Configuration;

/// <summary>Strict fail-closed loader for the service-owned official endpoint settings.</summary>
public static class OfficialEndpointOptionsLoader
{
    /// <summary>Maximum accepted settings file size in bytes.</summary>
    public const int MaximumSettingsBytes = 64 * 1024;

    /// <summary>Maximum accepted endpoint length.</summary>
    public const int MaximumEndpointLength = 2048;

    /// <summary>Fixed reviewed marker contents at the supported Peldedex package root.</summary>
    public const string PortableRootMarkerContents = "Peldedex portable root marker.";

    /// <summary>Attempts to load the service-owned configuration, returning unavailable defaults on failure.</summary>
    public static bool TryLoadForServiceApplication(
        string serviceApplicationDirectory,
        out OfficialEndpointOptions options)
    {
        // The portable root is derived from the service directory here rather than supplied by the
        // caller, so a wrong folder layout or marker fails the same way as bad settings.
        try
        {
            string portableRoot = ResolveServiceApplicationPortableRoot(serviceApplicationDirectory);
            options = Load(serviceApplicationDirectory, portableRoot);
            return true;
        }
        catch (Exception exception) when (IsConfigurationFailure(exception))
        {
            options = OfficialEndpointOptions.CreateUnavailable();
            return false;
        }
    }

    /// <summary>Attempts to load configuration for explicitly trusted roots.</summary>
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

    /// <summary>Loads and validates official endpoints with nested precedence.</summary>
    public static OfficialEndpointOptions Load(
        string serviceApplicationDirectory,
        string portableRoot)
    {
        string canonicalServiceDirectory = CanonicalizeTrustedDirectory(serviceApplicationDirectory);
        string canonicalPortableRoot = CanonicalizeTrustedDirectory(portableRoot);
        // The service file is parsed and validated even when an override exists, so a broken
        // appsettings.json fails the whole load even if the override file is valid.
        OfficialEndpointOptions protectedOptions = ReadOptionsFile(
            Path.Combine(canonicalServiceDirectory, "appsettings.json"),
            canonicalServiceDirectory,
            nestedSection: true);

        string portableOverridePath = Path.Combine(
            Path.Combine(canonicalPortableRoot, "Config"),
            "official-endpoints.json");
        // The override replaces all four values, never just some of them, because ReadOptionsFile
        // demands every property in whichever file it reads.
        return File.Exists(portableOverridePath)
            ? ReadOptionsFile(portableOverridePath, canonicalPortableRoot, nestedSection: false)
            : protectedOptions;
    }

    /// <summary>Resolves the supported package root from a canonical service application directory.</summary>
    public static string ResolveServiceApplicationPortableRoot(
        string serviceApplicationDirectory)
    {
        string canonicalServiceDirectory = CanonicalizeTrustedDirectory(serviceApplicationDirectory);
        var serviceDirectory = new DirectoryInfo(canonicalServiceDirectory);
        // Requires the layout <root>/App/Service, matched without regard to case. For example,
        // C:\Pkg\App\Service resolves to C:\Pkg, while C:\Pkg\Service or C:\App\Service (no parent
        // above App) throws.
        if (!string.Equals(
                serviceDirectory.Name,
                "Service",
                StringComparison.OrdinalIgnoreCase)
            || serviceDirectory.Parent is not { } appDirectory
            || !string.Equals(
                appDirectory.Name,
                "App",
                StringComparison.OrdinalIgnoreCase)
            || appDirectory.Parent is not { } rootDirectory)
        {
            throw new InvalidDataException(
                "The Service application is outside the reviewed portable App/Service layout.");
        }

        string marker = Path.Combine(rootDirectory.FullName, ".peldedex-root");
        // The marker must exist, be 1 to 128 bytes, not be a reparse point, and match the constant
        // exactly after trimming. The size check runs before the read, so an oversized file is
        // never loaded into memory.
        if (!File.Exists(marker)
            || new FileInfo(marker).Length is <= 0
            || new FileInfo(marker).Length
                > 128
            || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0
            || !string.Equals(
                File.ReadAllText(marker).Trim(),
                PortableRootMarkerContents,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Service portable root marker is missing or invalid.");
        }

        // This walks the Service, App and root directories, including the root itself, and rejects
        // any of them that is a reparse point.
        EnsureNoReparseTraversal(
            Path.Combine(
                canonicalServiceDirectory,
                "appsettings.json"),
            rootDirectory.FullName);
        EnsureNoReparseTraversal(marker, rootDirectory.FullName);

        return rootDirectory.FullName;
    }

    private static OfficialEndpointOptions ReadOptionsFile(
        string settingsPath,
        string trustedRoot,
        bool nestedSection)
    {
        string canonicalRoot = CanonicalizeTrustedDirectory(trustedRoot);
        string canonicalFile = Path.GetFullPath(settingsPath);
        // Appending the separator stops a sibling folder from passing as a child by prefix. With
        // root C:\Pkg, the file C:\Pkg2\x.json fails because it does not start with "C:\Pkg\".
        string rootWithSeparator = canonicalRoot.EndsWith(Path.DirectorySeparatorChar)
            ? canonicalRoot
            : canonicalRoot + Path.DirectorySeparatorChar;
        if (!Path.IsPathFullyQualified(canonicalRoot)
            || !Path.IsPathFullyQualified(canonicalFile)
            || !canonicalFile.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetExtension(canonicalFile),
                ".json",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The official endpoint settings path is outside its trusted application root.");
        }

        EnsureNoReparseTraversal(canonicalFile, canonicalRoot);

        // EnsureNoReparseTraversal only checks the directories above the file, so the file itself
        // is checked separately here.
        if ((File.GetAttributes(canonicalFile) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(
                "The official endpoint settings file must not be a reparse point.");
        }

        using var stream = new FileStream(
            canonicalFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.SequentialScan);
        // Length is taken from the open stream and limited to 1 to 65,536 bytes before parsing. An
        // empty file is rejected here instead of reaching the JSON parser.
        if (stream.Length is <= 0
            or > MaximumSettingsBytes)
        {
            throw new InvalidDataException(
                "The official endpoint settings file has an invalid size.");
        }

        // Comments and trailing commas are tolerated, but nesting deeper than 16 levels makes
        // Parse throw a JsonException, which counts as a configuration failure.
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
            throw new InvalidDataException(
                "The official endpoint override must be a JSON object.");
        }

        // The exact property set is enforced before reading values, so ReadRequiredString can look
        // properties up by name without meeting duplicates or extra keys.
        ValidateEndpointProperties(endpoints);

        var options = new OfficialEndpointOptions
        {
            GamePackageCatalogUri = ReadRequiredString(endpoints, "GamePackageCatalogUri"),
            GameAdapterCatalogV2Uri = ReadRequiredString(endpoints, "GameAdapterCatalogV2Uri"),
            PeldedexUpdateManifestUri = ReadRequiredString(endpoints, "PeldedexUpdateManifestUri"),
            PeldedexUpdatePackageBaseUri = ReadRequiredString(endpoints, "PeldedexUpdatePackageBaseUri")
        };
        // Structural checks end here; OfficialEndpointOptionsValidator then judges the endpoint
        // values themselves and throws if they fail.
        OfficialEndpointOptionsValidator.ValidateAndThrow(options);
        return options;
    }

    private static void ValidateEndpointProperties(JsonElement endpoints)
    {
        string[] required =
        {
            "GamePackageCatalogUri",
            "GameAdapterCatalogV2Uri",
            "PeldedexUpdateManifestUri",
            "PeldedexUpdatePackageBaseUri"
        };

        // Names are matched case-sensitively. JsonDocument keeps duplicate keys, so the seen set
        // is what detects a second "GamePackageCatalogUri".
        var allowedNames = new HashSet<string>(required, StringComparer.Ordinal);
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in endpoints.EnumerateObject())
        {
            if (!allowedNames.Contains(property.Name) || !seenNames.Add(property.Name))
            {
                throw new InvalidDataException(
                    "The official endpoint settings contain an unknown or duplicate property.");
            }
        }

        // Only allowed names are ever added to seenNames, so equal counts mean all four required
        // names appeared. For example, three properties give 3 != 4 and the settings are
        // incomplete.
        if (seenNames.Count != allowedNames.Count)
        {
            throw new InvalidDataException(
                "The official endpoint settings are incomplete.");
        }
    }

    private static string ReadRequiredString(JsonElement parent, string propertyName)
    {
        // A value passes only if it is a JSON string that is not blank, has at most 2048
        // characters, and contains no control characters. A number or null value fails the kind
        // check.
        if (!parent.TryGetProperty(propertyName, out JsonElement value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString())
            || value.GetString()!.Length > MaximumEndpointLength
            || value.GetString()!.Any(char.IsControl))
        {
            throw new InvalidDataException(
                $"The official endpoint setting '{propertyName}' is missing or invalid.");
        }

        return value.GetString()!;
    }

    private static JsonElement ReadExactNestedSection(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "The official endpoint application settings must be a JSON object.");
        }

        JsonElement value = default;
        bool found = false;
        foreach (JsonProperty property in root.EnumerateObject())
        {
            // The section name is matched without regard to case and then required to match
            // exactly. This makes "officialEndpoints" an error instead of letting it be silently
            // ignored, which would later surface as "missing".
            if (string.Equals(
                property.Name,
                "OfficialEndpoints",
                StringComparison.OrdinalIgnoreCase))
            {
                if (found
                    || !string.Equals(
                        property.Name,
                        "OfficialEndpoints",
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The official endpoint application settings contain a duplicate or incorrectly cased section.");
                }

                found = true;
                value = property.Value;
            }
        }

        // A section whose value is null, an array or a string is reported as missing, the same as
        // a section that is absent.
        if (!found || value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "The official endpoint settings section is missing.");
        }

        return value;
    }

    private static string CanonicalizeTrustedDirectory(string path)
    {
        // Relative, blank, or control-character paths are rejected before GetFullPath, which
        // resolves segments such as "..".
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || path.Any(char.IsControl))
        {
            throw new InvalidDataException(
                "The official endpoint trusted directory is invalid.");
        }

        string full = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(full);
        // Trailing separators are trimmed, so "C:\Pkg\" becomes "C:\Pkg" and matches the FullName
        // values that EnsureNoReparseTraversal compares. A bare root such as "C:\" is kept as it
        // is, because trimming it would change its meaning.
        return !string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : full;
    }

    private static bool IsConfigurationFailure(Exception exception)
    {
        // Exceptions outside this list, such as NullReferenceException or OutOfMemoryException,
        // are not caught by the Try methods and escape to the caller.
        return exception is ArgumentException
            or IOException
            or InvalidDataException
            or JsonException
            or NotSupportedException
            or UnauthorizedAccessException
            or System.Security.SecurityException;
    }

    private static void EnsureNoReparseTraversal(
        string path,
        string trustedRoot)
    {
        // The walk starts at the file's own directory and climbs through each parent. Each level
        // is checked for a reparse point before it is compared with the root, so the root itself
        // must not be a reparse point either.
        DirectoryInfo? directory = new FileInfo(path).Directory;
        while (directory is not null)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The official endpoint settings path crosses a reparse point.");
            }

            if (string.Equals(
                directory.FullName,
                trustedRoot,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            directory = directory.Parent;
        }

        // The walk reaches this line only after passing the volume root without meeting
        // trustedRoot, which means the path was not under it.
        throw new InvalidDataException(
            "The official endpoint settings path is outside its trusted application root.");
    }
}
