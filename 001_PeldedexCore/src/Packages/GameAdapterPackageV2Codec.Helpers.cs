/*
 * Small rules and readers shared by the package codec. Predicates return bool; the Require helpers
 * throw InvalidDataException with the package's messages. The helpers cover identifiers, canonical
 * versions, bounded text, setting values, safe paths and globs, bounded ZIP entry reads, Base64
 * signature parsing and strict JSON shape checks. VerifyManifest chains them in a fixed order:
 * byte and UTF-8 checks, JSON structure, envelope type and key, payload decoding, manifest rules,
 * signature over the canonical unsigned envelope, replay check, then host compatibility. It
 * produces a VerifiedGameAdapterPackageV2.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// The codec's small shared rules: identifiers, bounded text, versions, hashes and archive entries.
/// They mirror GameAdapterCatalogV2Codec's, with the package's own messages.
/// </summary>
public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Lowercase letters, digits and single hyphens, starting and ending with a letter or digit.
    /// </summary>
    private static bool IsIdentifier(string? value, int maximum) => !string.IsNullOrEmpty(value) && value.Length <= maximum
        && value[0] is (>= 'a' and <= 'z') or (>= '0' and <= '9') && value[^1] is (>= 'a' and <= 'z') or (>= '0' and <= '9')
        && !value.Contains("--", StringComparison.Ordinal) && value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    private static bool IsPackageId(string? value) => IsIdentifier(value, 64);

    /// <summary>
    /// Only lowercase hex of the exact length passes, so an uppercase key ID is rejected.
    /// </summary>
    private static bool IsLowerHex(string? value, int length) =>
        value is not null && value.Length == length && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// This produces lowercase hex, matching what IsLowerHex accepts.
    /// </summary>
    private static string LowerHex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    private static Version ParseVersion(string? value, string description)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException($"The adapter {description} is absent.");
        var parts = value.Split('.');
        // Exactly three parts, each 1 to 9 digits with no leading zero.
        if (parts.Length != 3 || parts.Any(component => component is not { Length: >= 1 and <= 9 } || (component.Length > 1 && component[0] == '0') || component.Any(character => character is < '0' or > '9')))
            throw new InvalidDataException($"The adapter {description} is not a canonical three-part numeric version.");
        return new Version(
            int.Parse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture),
            int.Parse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture),
            int.Parse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Text of 1 to maximum characters (0 allowed when not required) with no control characters
    /// and no surrounding whitespace.
    /// </summary>
    private static bool IsBoundedScalar(string? value, int maximum, bool required = true) =>
        value is null ? !required
            : value.Length <= maximum && (value.Length > 0 || !required) && !value.Any(char.IsControl)
              && string.Equals(value, value.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// allowEmpty relaxes required, so with either required false or allowEmpty true, null and
    /// empty both pass. Length, control-character and trimming rules still apply to non-empty
    /// values.
    /// </summary>
    private static void RequireBoundedScalar(string? value, int maximum, string description, bool required = true, bool allowEmpty = false)
    {
        if (!IsBoundedScalar(value, maximum, required && !allowEmpty))
            throw new InvalidDataException($"The {description} is absent, too long, or not plain single-line text.");
    }

    /// <summary>
    /// Display text is always required: null or empty fails.
    /// </summary>
    private static void RequireDisplayText(string? value, int maximum, string description) =>
        RequireBoundedScalar(value, maximum, description, required: true);

    /// <summary>
    /// A null list counts as empty and passes.
    /// </summary>
    private static void RequireEmpty(IReadOnlyList<GameAdapterPatternPart>? value, string description)
    {
        if (value is { Count: > 0 })
            throw new InvalidDataException($"The {description} must be empty.");
    }

    /// <summary>
    /// Null and "" both pass; anything else, even whitespace, throws.
    /// </summary>
    private static void RequireEmpty(string? value, string description)
    {
        if (!string.IsNullOrEmpty(value))
            throw new InvalidDataException($"The {description} must be empty.");
    }

    /// <summary>
    /// Only the part before the first dot is compared, ignoring case. So "nul.txt" and "com1.log"
    /// are reserved, while "COM0" and ".hidden" are not.
    /// </summary>
    private static bool IsReservedWindowsName(string segment)
    {
        var name = segment.Split('.')[0].ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" or "CLOCK$" or "CONIN$" or "CONOUT$"
            || (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// A relative glob of '/'-separated segments; '*' and '**' are the only wildcards, and no
    /// segment climbs out with "..".
    /// </summary>
    private static bool IsSafeGlob(string? pattern) =>
        pattern is { Length: >= 1 and <= 240 } && !pattern.Contains('\\') && !pattern.StartsWith('/') && !pattern.Any(char.IsControl)
        && pattern.IndexOfAny([':', '?', '[', ']', '{', '}', '<', '>', '|', '"']) < 0
        && pattern.Split('/').All(segment => segment.Length is >= 1 and <= 100 && segment is not ("." or "..")
            && (segment == "**" || !segment.Contains("**", StringComparison.Ordinal)) && !IsReservedWindowsName(segment));

    /// <summary>
    /// Setting text within its length and its character policy.
    /// </summary>
    /// <summary>
    /// Whether a value fits its setting's kind, bounds, character policy and declared choices.
    /// </summary>
    internal static bool IsAcceptedSettingValue(GameAdapterSettingDefinition definition, string? value) =>
        value is not null && definition.Kind switch
        {
            GameAdapterSettingKind.Integer => int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number)
                && value == number.ToString(CultureInfo.InvariantCulture)
                && (definition.Minimum is null || number >= definition.Minimum) && (definition.Maximum is null || number <= definition.Maximum),
            GameAdapterSettingKind.Boolean => value is "true" or "false",
            GameAdapterSettingKind.Text or GameAdapterSettingKind.Password =>
                (value.Length > 0 || !definition.Required) && IsValidSettingText(value, definition.MaximumLength, definition.CharacterPolicy)
                && (definition.Kind != GameAdapterSettingKind.Text || definition.CharacterPolicy == GameAdapterCharacterPolicy.MapList
                    || definition.Choices is not { Count: > 0 } choices || choices.Any(choice => string.Equals(choice.Value, value, StringComparison.Ordinal))),
            _ => false,
        };

    /// <summary>
    /// Null, over-length values and control characters fail before the policy is consulted. An
    /// empty string then passes most policies; SingleDirectoryAscii requires at least one
    /// character, and an undefined policy always fails. CommandLineText allows printable ASCII
    /// except '"', and SourceConsoleText also excludes ';'.
    /// </summary>
    private static bool IsValidSettingText(string? value, int maximumLength, GameAdapterCharacterPolicy policy)
    {
        if (value is null || value.Length > maximumLength || value.Any(char.IsControl)) return false;
        return policy switch
        {
            GameAdapterCharacterPolicy.DisplayText => true,
            GameAdapterCharacterPolicy.AsciiToken => value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.'),
            GameAdapterCharacterPolicy.SingleDirectoryAscii => value.Length > 0 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or ' ')
                && value == value.Trim() && !IsReservedWindowsName(value),
            GameAdapterCharacterPolicy.CommandLineText => value.All(character => character is >= ' ' and <= '~' && character != '"'),
            GameAdapterCharacterPolicy.SourceConsoleText => value.All(character => character is >= ' ' and <= '~' && character is not ('"' or ';')),
            GameAdapterCharacterPolicy.YamlPlainText => GameAdapterYamlPlainText.IsPlain(value),
            GameAdapterCharacterPolicy.CommandLineWord => GameAdapterCommandLineWord.IsValid(value),
            GameAdapterCharacterPolicy.MapList => value.Length == 0 || GameAdapterMapList.IsValid(value),
            _ => false,
        };
    }

    /// <summary>
    /// Declared files are the icon and notices beside the manifest: PNG or plain UTF-8 text.
    /// </summary>
    private static bool IsAllowedDeclaredFile(string? path, string? mediaType, long length) =>
        length is >= 1 and <= MaximumDeclaredFileBytes && IsAllowedArchivePath(path) && path != ManifestEntryName
        && (mediaType, Path.GetExtension(path)?.ToLowerInvariant()) is ("image/png", ".png") or ("text/plain; charset=utf-8", ".txt");

    /// <summary>
    /// At most 128 characters, split into '/'-separated segments of 1 to 64 ASCII letters, digits,
    /// '-', '_' or '.'. No segment may be "." or "..", end with a dot or be a reserved device name.
    /// For example, "docs/notice.txt" passes, while "a./b" and "docs/../x" fail.
    /// </summary>
    private static bool IsAllowedArchivePath(string? path) =>
        path is { Length: >= 1 and <= 128 } && !path.Contains('\\') && !path.StartsWith('/') && !path.Any(char.IsControl)
        && path.Split('/').All(segment => segment.Length is >= 1 and <= 64 && segment is not ("." or "..")
            && segment == segment.Trim() && !segment.EndsWith('.') && !IsReservedWindowsName(segment)
            && segment.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.'));

    /// <summary>
    /// Only plain files: no Unix symlink, directory or special-file bits, and no DOS directory,
    /// device or reparse-point attribute.
    /// </summary>
    private static bool HasUnsafeExternalAttributes(int externalAttributes)
    {
        // The Unix mode sits in the high 16 bits, and 0xF000 masks its file-type field. 0 (no Unix
        // mode recorded) and 0x8000 (regular file) pass; a symlink's 0xA000 or a directory's
        // 0x4000 is unsafe.
        var unixMode = (externalAttributes >> 16) & 0xF000;
        const int dosDirectory = 0x10, dosDevice = 0x40, dosReparsePoint = 0x400;
        return (unixMode != 0 && unixMode != 0x8000) || (externalAttributes & (dosDirectory | dosDevice | dosReparsePoint)) != 0;
    }

    /// <summary>
    /// leaveOpen keeps the source stream owned by the caller. ZIP read errors are rethrown with the
    /// package's message and the original error as the inner exception.
    /// </summary>
    private static ZipArchive OpenArchive(Stream source)
    {
        try { return new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException error) { throw new InvalidDataException("The .peldedex-game archive is not a readable ZIP.", error); }
    }

    /// <summary>
    /// Reads at most maximumBytes; an entry that yields more than its bound or its declared length
    /// is refused.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry, int maximumBytes)
    {
        // The declared length is checked before allocation, so the buffer never exceeds
        // maximumBytes.
        if (entry.Length > maximumBytes) throw new InvalidDataException("A .peldedex-game archive entry exceeds its read bound.");
        using var stream = entry.Open();
        var buffer = new byte[entry.Length];
        // Read may return fewer bytes than asked for, so it loops until the buffer is full or the
        // stream ends.
        var read = 0;
        while (read < buffer.Length)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) break;
            read += count;
        }
        // Data shorter than declared fails the first test; data longer than declared leaves a byte
        // for ReadByte and fails the second.
        if (read != buffer.Length || stream.ReadByte() != -1)
            throw new InvalidDataException("A .peldedex-game archive entry does not match its declared length.");
        return buffer;
    }

    private static byte[] ParseSignature(string value)
    {
        // The text must be 80 to 120 ASCII characters and decode to 64 to 80 bytes. Re-encoding
        // must reproduce the text exactly, which rejects embedded whitespace and other
        // non-canonical Base64.
        if (string.IsNullOrEmpty(value) || value.Length is < 80 or > 120 || value.Any(character => character > 127)) throw new InvalidDataException("The adapter package signature text is invalid.");
        byte[] signature;
        try { signature = Convert.FromBase64String(value); }
        catch (FormatException error) { throw new InvalidDataException("The adapter package signature is not Base64.", error); }
        if (signature.Length is < 64 or > 80 || Convert.ToBase64String(signature) != value) throw new InvalidDataException("The adapter package signature is not canonical DER/Base64.");
        return signature;
    }

    private static void RequireExactProperties(JsonElement element, IReadOnlyList<string> expected, string description)
    {
        // Property names must equal the expected list in order. Missing, extra, reordered or
        // repeated fields all fail.
        if (element.ValueKind != JsonValueKind.Object || !element.EnumerateObject().Select(property => property.Name).SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException($"The {description} fields, order, or duplicates are invalid.");
    }

    /// <summary>
    /// Walks objects and arrays recursively, so a repeated name anywhere in the document is
    /// refused, not only at the root.
    /// </summary>
    private static void EnsureNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("The adapter manifest contains a duplicate JSON property."); EnsureNoDuplicateProperties(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) EnsureNoDuplicateProperties(item);
    }

    /// <summary>
    /// Property names stay exactly as in the model, unknown JSON members fail, and nesting deeper
    /// than 16 fails. Enums must be written as names, since integers are refused, and timestamps go
    /// through CanonicalUtcSecondsConverter.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 16,
        };
        options.Converters.Add(new JsonStringEnumConverter(allowIntegerValues: false));
        options.Converters.Add(new CanonicalUtcSecondsConverter());
        return options;
    }

    /// <summary>
    /// Parses and checks a signed manifest envelope: exact root fields, known algorithm, a key the
    /// trust accepts, a valid signature over the domain and unsigned envelope, the manifest rules,
    /// and replay against the prior acceptance. Compatibility with the running host is reported,
    /// and enforced only when asked.
    /// </summary>
    private static VerifiedGameAdapterPackageV2 VerifyManifest(byte[] envelopeBytes, IGameAdapterPackageV2Trust trust,
        Version currentPeldedexVersion, GameAdapterPackageV2Acceptance? priorAcceptance, bool enforceCompatibility)
    {
        // Two bytes is the smallest possible object, "{}".
        if (envelopeBytes.Length is < 2 or > MaximumManifestBytes) throw new InvalidDataException("The adapter manifest byte length is invalid.");
        // The decoded text is discarded; the call serves only as a UTF-8 check before JSON
        // parsing.
        _ = StrictUtf8.GetString(envelopeBytes);
        using var document = JsonDocument.Parse(envelopeBytes, new JsonDocumentOptions { MaxDepth = 64 });
        var root = document.RootElement;
        // The recursive duplicate check covers the payload's nested objects, which the root field
        // check below does not inspect.
        EnsureNoDuplicateProperties(root);
        RequireExactProperties(root, RootProperties, "adapter manifest envelope");
        if (root.GetProperty("SchemaVersion").GetInt32() != SchemaVersion
            || root.GetProperty("PackageType").GetString() != PackageType
            || root.GetProperty("SigningAlgorithm").GetString() != SigningAlgorithm)
            throw new InvalidDataException("The adapter manifest envelope type or algorithm is invalid.");
        var signingKeyId = root.GetProperty("SigningKeyId").GetString();
        // The key ID must be 64 lowercase hex characters and accepted by this trust before the
        // signature is even decoded.
        if (!IsLowerHex(signingKeyId, 64) || !GameAdapterTrustKeys.Accepts(trust, signingKeyId))
            throw new InvalidDataException("The adapter manifest is signed by a key this trust root does not accept.");
        // GetString returns null for a JSON null, and ParseSignature rejects that as invalid text.
        var signature = ParseSignature(root.GetProperty("Signature").GetString()!);
        var manifest = root.GetProperty("Payload").Deserialize<GameAdapterPackageV2Manifest>(JsonOptions)
            ?? throw new InvalidDataException("The adapter manifest payload is absent.");
        if (manifest.PublisherId != trust.PublisherId)
            throw new InvalidDataException("The adapter manifest publisher does not match its trust root.");
        // The manifest rules run before the signature check, so a malformed payload fails with a
        // rule error even when its signature would verify.
        ValidateManifestAndThrow(manifest);
        RequireRoleCredentialSigningKey(manifest, signingKeyId);
        // The signed bytes are rebuilt canonically from the parsed manifest and key ID, not taken
        // from the received bytes.
        var unsigned = WriteCanonicalUnsignedEnvelope(manifest, signingKeyId!);
        // A trust list verifies against the named key; a single trust verifies without one.
        var verifies = trust is IGameAdapterPackageV2TrustList list
            ? list.Verify(signingKeyId!, CreateSignatureInput(unsigned), signature)
            : trust.Verify(CreateSignatureInput(unsigned), signature);
        if (!verifies) throw new InvalidDataException("The adapter manifest signature does not verify.");
        // This hash identifies the exact unsigned envelope. It feeds the replay check and is
        // returned to the caller.
        var unsignedSha256 = LowerHex(SHA256.HashData(unsigned));
        // ValidateAcceptance compares the package version and hash with any prior acceptance and
        // reports whether this is the exact envelope accepted before.
        var exactReplay = ValidateAcceptance(manifest, trust, ParseVersion(manifest.PackageVersion, "package version"), unsignedSha256, priorAcceptance);
        var minimum = ParseVersion(manifest.MinimumPeldedexVersion, "minimum Peldedex version");
        Version? maximum = manifest.MaximumPeldedexVersion is null ? null : ParseVersion(manifest.MaximumPeldedexVersion, "maximum Peldedex version");
        // Compatibility is inclusive at both ends. With current 0.9.110 and minimum 0.9.106 it is
        // compatible when there is no maximum, and not compatible when the maximum is 0.9.108.
        var compatible = currentPeldedexVersion >= minimum && (maximum is null || currentPeldedexVersion <= maximum);
        // Without enforcement, an incompatible package is still returned, with IsCompatible false.
        if (enforceCompatibility && !compatible)
            throw new GameAdapterHostVersionCompatibilityException(currentPeldedexVersion, minimum, maximum, manifest.PackageId);
        // ArchiveSha256 is left empty because this method receives only the envelope bytes, never
        // an archive.
        return new VerifiedGameAdapterPackageV2
        {
            Manifest = manifest,
            SigningKeyId = signingKeyId!,
            SignedUnsignedEnvelope = unsigned,
            UnsignedEnvelopeSha256 = unsignedSha256,
            IsExactReplay = exactReplay,
            IsCompatible = compatible,
            ArchiveSha256 = string.Empty,
        };
    }
}
