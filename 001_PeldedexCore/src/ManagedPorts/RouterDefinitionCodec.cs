using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// One piece of router support, as published (see RFC 0007): the same value the
/// built-in definitions are read into and the same value the signed catalogue carries.
/// This record is pure data.
/// </summary>
public sealed record RouterDefinition
{
    /// <summary>The schema version every definition this Peldedex reads must carry.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Which schema this document follows. Must be <see cref="CurrentSchemaVersion"/>.</summary>
    [JsonRequired]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// The driver the definition describes — the same identifier
    /// <c>ManagedPortProviderHealth</c> reports.
    /// </summary>
    [JsonRequired]
    public string RouterId { get; init; } = string.Empty;

    /// <summary>How many times this definition has been revised; starts at 1.</summary>
    [JsonRequired]
    public int Revision { get; init; }

    /// <summary>When this revision was published, in UTC.</summary>
    [JsonRequired]
    public DateTimeOffset PublishedAtUtc { get; init; }

    /// <summary>
    /// The oldest Peldedex the driver works with: <c>major.minor.build</c>.
    /// </summary>
    [JsonRequired]
    public string MinimumPeldedexVersion { get; init; } = string.Empty;

    /// <summary>Every router version this driver has been confirmed against.</summary>
    [JsonRequired]
    public IReadOnlyList<RouterTestedVersion> TestedVersions { get; init; } = Array.Empty<RouterTestedVersion>();

    /// <summary>
    /// The router models the definition names. Present — and non-empty — only for a
    /// router that publishes its own definition (the Arcadyan NH20A pair, §7.2);
    /// absent for the fixed drivers.
    /// </summary>
    public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Reads and writes router definitions, and knows which routers this Peldedex runs.
/// </summary>
public static partial class RouterDefinitionCodec
{
    /// <summary>Documents larger than this are not read.</summary>
    public const int MaximumBytes = 16 * 1024;

    /// <summary>How many tested versions one definition may name.</summary>
    public const int MaximumTestedVersions = 64;

    /// <summary>How many models one definition may name.</summary>
    public const int MaximumModels = 8;

    /// <summary>
    /// A Peldedex version: <c>major.minor.build</c>.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex HostVersion();

    /// <summary>A human version as a maker writes it: letters, digits, spaces, <c>.</c>, <c>_</c>, <c>-</c>.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionText();

    /// <summary>
    /// A model name is 1 to 16 characters. It starts with a letter or digit, then allows only
    /// letters, digits and hyphens, with no spaces or dots.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9-]{0,15}$", RegexOptions.CultureInvariant)]
    private static partial Regex ModelText();

    /// <summary>Reads a definition, validating the shape — never execution.</summary>
    /// <exception cref="InvalidDataException">Thrown for anything this Peldedex will not read.</exception>
    public static RouterDefinition Parse(ReadOnlySpan<byte> utf8)
    {
        // The size check runs before the JSON reader sees the bytes, so an oversized document is
        // never parsed; 16 * 1024 is 16,384 bytes. Empty input is turned away here rather than
        // left to surface as a JSON error.
        if (utf8.Length > MaximumBytes || utf8.Length == 0)
        {
            throw new InvalidDataException("A router definition must be between 1 byte and 16 KiB.");
        }

        RouterDefinition? document;
        try
        {
            // Through Options, unknown members, missing required members and nesting deeper than 8
            // all fail here as JsonException. The literal null deserializes to null instead of
            // throwing.
            document = JsonSerializer.Deserialize<RouterDefinition>(utf8, Options);
        }
        catch (JsonException failure)
        {
            throw new InvalidDataException("A router definition is not in the supported format: " + failure.Message, failure);
        }

        // A null result comes only from a document that is the JSON literal null, and it is
        // reported as empty.
        Validate(document ?? throw new InvalidDataException("A router definition is empty."));
        return document;
    }

    /// <summary>Checks one already-built definition — what <see cref="Parse"/> does, for a definition not yet on disk.</summary>
    /// <exception cref="InvalidDataException">Thrown for anything this Peldedex will not read.</exception>
    public static void Validate(RouterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        if (definition.SchemaVersion != RouterDefinition.CurrentSchemaVersion)
        {
            throw new InvalidDataException($"This Peldedex reads router definition schema {RouterDefinition.CurrentSchemaVersion} only.");
        }

        // The second lookup runs only when the first fails, and it overwrites publishesItsOwn, so
        // the flag comes from whichever map holds the identifier. Every retired router maps to
        // false, so its definition must list no models.
        if (!KnownRouters.TryGetValue(definition.RouterId, out var publishesItsOwn)
            && !RetiredRouters.TryGetValue(definition.RouterId, out publishesItsOwn))
        {
            throw new InvalidDataException("A router definition names a router this Peldedex has no driver for.");
        }

        if (definition.Revision < 1)
        {
            throw new InvalidDataException("A router definition revision starts at 1.");
        }

        // The pattern allows components of any length. One too large for an int passes here, but
        // Version.TryParse then fails, so IsUsableBy returns false for that definition.
        if (!HostVersion().IsMatch(definition.MinimumPeldedexVersion))
        {
            throw new InvalidDataException("A router definition's minimum Peldedex version must look like 0.9.322.");
        }

        // JSON can set a list to null explicitly despite the initializers, so this check has to
        // run before any Count is read.
        if (definition.TestedVersions is null || definition.Models is null)
        {
            throw new InvalidDataException("A router definition's lists may not be null.");
        }

        if (definition.TestedVersions.Count is 0 or > MaximumTestedVersions)
        {
            throw new InvalidDataException($"A router definition lists between 1 and {MaximumTestedVersions} tested versions.");
        }

        // Versions are compared ordinally, so "V1.0" and "v1.0" count as different and both may
        // appear.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var entry in definition.TestedVersions)
        {
            // The repeat test comes after the pattern test, so only well-formed versions reach the
            // set. A null entry and a null Version both fail the property pattern.
            if (entry?.Version is not { } reported || !VersionText().IsMatch(reported) || !seen.Add(reported))
            {
                throw new InvalidDataException("A router definition has an empty, malformed or repeated tested version.");
            }

            // Years 2000 through 2100 inclusive are accepted, checked for each entry once its
            // version has passed.
            if (entry.Date.Year is < 2000 or > 2100)
            {
                throw new InvalidDataException("A tested version's date is out of range.");
            }
        }

        bool modelsRequired = publishesItsOwn;
        // The first comparison works both ways: a router that publishes its own definition must
        // list at least one model, and every other router must list none. Models must also number
        // at most 8, match ModelText and be distinct under ordinal comparison, so "A1" and "a1"
        // may both appear.
        if (modelsRequired != definition.Models.Count > 0 || definition.Models.Count > MaximumModels
            || definition.Models.Any(model => model is null || !ModelText().IsMatch(model))
            || definition.Models.Distinct(StringComparer.Ordinal).Count() != definition.Models.Count)
        {
            throw new InvalidDataException("A router definition's model list is missing, malformed or not allowed for this router.");
        }
    }

    /// <summary>
    /// Writes a definition: indented, UTF-8 without a byte order mark, LF line endings
    /// and one trailing LF. Round-trips through <see cref="Parse"/>.
    /// </summary>
    public static byte[] Serialize(RouterDefinition definition)
    {
        // Validating first means Serialize never writes a document whose content Parse would
        // reject.
        Validate(definition);
        // With WriteIndented the serializer writes the platform's newline, so replacing line
        // endings gives the same bytes on every OS. The serializer escapes newlines inside string
        // values, so only the layout changes.
        string text = JsonSerializer.Serialize(definition, Options).ReplaceLineEndings("\n") + "\n";
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
    }

    /// <summary>Whether this Peldedex works with the driver the definition describes.</summary>
    public static bool IsUsableBy(RouterDefinition definition, Version peldedex)
    {
        ArgumentNullException.ThrowIfNull(peldedex);
        // TryParse of a three-part minimum leaves Revision undefined, so the host version is cut
        // to three parts. A two-part host Version has Build -1, which the constructor rejects,
        // hence the clamp: 1.2 becomes 1.2.0 and passes a minimum of 0.9.322.
        return Version.TryParse(definition.MinimumPeldedexVersion, out var minimum)
            && new Version(peldedex.Major, peldedex.Minor, Math.Max(0, peldedex.Build)) >= minimum;
    }

    /// <summary>
    /// Every driver this Peldedex knows, and whether the driver publishes its own
    /// definition (the Arcadyan pair, §7.2). A definition may name only identifiers
    /// this map or <see cref="RetiredRouters"/> contains.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> KnownRouters { get; } = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["arcadyan-nh20a"] = true,
        ["nat-pmp-pcp"] = false,
        ["upnp-igd"] = false,
    };

    /// <summary>
    /// Routers whose drivers have been retired and therefore have no entry in
    /// <see cref="KnownRouters"/>. Definitions for them are still accepted, but no built-in
    /// definition is loaded for these identifiers.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> RetiredRouters { get; } = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["mikrotik-routeros"] = false,
        ["opnsense"] = false,
        ["pfsense"] = false,
        ["openwrt-luci"] = false,
        ["dd-wrt"] = false,
    };

    /// <summary>
    /// Disallow turns any member the record does not declare into a JsonException instead of
    /// ignoring it. A null naming policy keeps the C# names as written, such as SchemaVersion, and
    /// matching is case-sensitive; changing either changes the published format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNamingPolicy = null,
        WriteIndented = true,
        MaxDepth = 8,
    };
}

/// <summary>
/// How a router definition reads in the console's notes.
/// </summary>
public static class RouterDefinitionText
{
    /// <summary>
    /// The tested-versions sentence: each tested version's description, joined by commas.
    /// </summary>
    public static string Describe(IReadOnlyList<RouterTestedVersion> versions)
    {
        ArgumentNullException.ThrowIfNull(versions);
        // An empty list yields an empty string, and the list is not validated here.
        return string.Join(", ", versions.Select(version => version.Describe()));
    }

    /// <summary>The tooltip on the notes' router lines.</summary>
    public static string HoverText(RouterDefinition definition, string label)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The label is followed by one space, the list and a full stop, so an empty list ends the
        // text with the label, a space and ".".
        return "Peldedex is tested on " + label + " " + Describe(definition.TestedVersions) + ".";
    }
}
