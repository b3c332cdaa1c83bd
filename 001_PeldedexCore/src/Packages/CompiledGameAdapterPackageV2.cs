using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

public sealed record CompiledGameAdapterFirewallV2
{
    public required FirewallRequirement Requirement { get; init; }
    public GameAdapterExternalProbeKind ExternalProbe { get; init; }
    public bool LiveExternalCheck { get; init; }
    public GameAdapterCondition When { get; init; }
}

/// <summary>
/// Holds the result of compiling a package. The constructor is internal, so only this assembly can
/// create instances, and every collection is immutable.
/// </summary>
public sealed class CompiledGameAdapterPackageV2
{
    internal CompiledGameAdapterPackageV2(
        GameAdapterPackageV2Manifest manifest,
        GamePackageMetadata packageMetadata,
        GamePackageCapabilities capabilities,
        string signingKeyId,
        string unsignedEnvelopeSha256,
        string archiveSha256,
        bool isExactReplay,
        ImmutableDictionary<string, GameAdapterSettingDefinition> settingsById,
        ImmutableDictionary<string, GameAdapterPortDefinition> portsById,
        ImmutableDictionary<string, GameAdapterProbeDefinition> probesById,
        ImmutableDictionary<string, GameAdapterSettingsDocumentDefinition> settingsDocumentsById,
        ImmutableDictionary<string, GameAdapterSaveRootDefinition> saveRootsById,
        ImmutableDictionary<string, CompiledGameAdapterFirewallV2> firewallById,
        ImmutableDictionary<string, GameAdapterPrerequisiteDefinition> prerequisitesById,
        ImmutableDictionary<string, GameAdapterPackageFile> filesByPath,
        ImmutableArray<GameAdapterLaunchValue> argumentList)
    {
        Manifest = manifest;
        PackageMetadata = packageMetadata;
        Capabilities = capabilities;
        SigningKeyId = signingKeyId;
        UnsignedEnvelopeSha256 = unsignedEnvelopeSha256;
        ArchiveSha256 = archiveSha256;
        IsExactReplay = isExactReplay;
        SettingsById = settingsById;
        PortsById = portsById;
        ProbesById = probesById;
        SettingsDocumentsById = settingsDocumentsById;
        SaveRootsById = saveRootsById;
        FirewallById = firewallById;
        PrerequisitesById = prerequisitesById;
        FilesByPath = filesByPath;
        ArgumentList = argumentList;
    }

    public GameAdapterPackageV2Manifest Manifest { get; }
    public GamePackageMetadata PackageMetadata { get; }
    public GamePackageCapabilities Capabilities { get; }
    public string SigningKeyId { get; }
    public string UnsignedEnvelopeSha256 { get; }
    public string ArchiveSha256 { get; }
    public bool IsExactReplay { get; }

    /// <summary>
    /// Null means the declared package plan. A value means the plan for one numbered server copy.
    /// </summary>
    public int? InstallCopy { get; internal init; }

    /// <summary>
    /// Both GetValueOrDefault and HasValue are compared so that null and 0 stay distinct. The same
    /// copy returns this instance, and a different copy is recompiled from this instance. Asking a
    /// copy plan for null throws.
    /// </summary>
    public CompiledGameAdapterPackageV2 ForInstallCopy(int? installCopy)
    {
        return installCopy.GetValueOrDefault() == InstallCopy.GetValueOrDefault() &&
               installCopy.HasValue == InstallCopy.HasValue
            ? this
            : installCopy is { } copy
                ? GameAdapterPackageV2Compiler.CompileInstallCopy(this, copy)
                : throw new InvalidOperationException(
                    "A server copy plan cannot stand in for the declared package plan.");
    }

    public ImmutableDictionary<string, GameAdapterSettingDefinition> SettingsById { get; }
    public ImmutableDictionary<string, GameAdapterPortDefinition> PortsById { get; }
    public ImmutableDictionary<string, GameAdapterProbeDefinition> ProbesById { get; }
    public ImmutableDictionary<string, GameAdapterSettingsDocumentDefinition> SettingsDocumentsById { get; }
    public ImmutableDictionary<string, GameAdapterSaveRootDefinition> SaveRootsById { get; }
    public ImmutableDictionary<string, CompiledGameAdapterFirewallV2> FirewallById { get; }
    public ImmutableDictionary<string, GameAdapterPrerequisiteDefinition> PrerequisitesById { get; }
    public ImmutableDictionary<string, GameAdapterPackageFile> FilesByPath { get; }
    public ImmutableArray<GameAdapterLaunchValue> ArgumentList { get; }
}

/// <summary>
/// A generated name is a 9-character prefix plus 4 digits, 13 characters in all. For example,
/// "Peldedex 0042" or "Peldedex-0042".
/// </summary>
public static class DefaultGameName
{
    public const int Length = 13;

    public static string Create()
    {
        return Create(GameAdapterCharacterPolicy.DisplayText);
    }

    public static string Create(GameAdapterCharacterPolicy policy)
    {
        // GetInt32(10_000) yields 0 to 9999 from the cryptographic generator. "D4" pads to four
        // digits, so 42 becomes "0042".
        return PrefixFor(policy) + RandomNumberGenerator.GetInt32(10_000).ToString(
            "D4",
            CultureInfo.InvariantCulture);
    }

    public static string Sample(GameAdapterCharacterPolicy policy)
    {
        // Gives fixed output that still passes HasGeneratedShape.
        return PrefixFor(policy) + "0000";
    }

    /// <summary>
    /// Null returns false. Prefix.Length is used for both prefixes because both are 9 characters. A
    /// name a user typed in the same shape also matches.
    /// </summary>
    public static bool HasGeneratedShape(string? value)
    {
        return value?.Length == Length &&
               (value.StartsWith(Prefix, StringComparison.Ordinal) ||
                value.StartsWith(WordPrefix, StringComparison.Ordinal)) &&
               value.AsSpan(Prefix.Length).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    private static string PrefixFor(GameAdapterCharacterPolicy policy)
    {
        // The command-line form uses a hyphen so the name contains no space.
        return policy == GameAdapterCharacterPolicy.CommandLineWord ? WordPrefix : Prefix;
    }

    private const string Prefix = "Peldedex ";
    private const string WordPrefix = "Peldedex-";
}

internal static class EnshroudedExistingRoleCredentialPatch
{
    internal const int MaximumBytes = 1024 * 1024;
    internal const int MaximumDepth = 8;
    internal const int MaximumNodes = 512;
    internal const int MaximumStringCharacters = 4096;

    private const string Refusal = "Existing-role credential patch refused.";

    /// <summary>
    /// Returns the byte offset and length of each "password" string inside the top-level
    /// "userGroups" array. A slot includes both quotes, so "abc" gives length 5.
    /// </summary>
    private static List<(int Start, int Length)> PasswordSlots(ReadOnlySpan<byte> source)
    {
        // MaxDepth makes the reader throw JsonException on nesting deeper than 8.
        var reader = new Utf8JsonReader(source, new JsonReaderOptions { MaxDepth = MaximumDepth });

        while (reader.Read())
        {
            // Depth 1 means a property of the root object. Nested properties with the same name
            // are ignored.
            if (reader.TokenType != JsonTokenType.PropertyName ||
                reader.CurrentDepth != 1 ||
                reader.GetString() != "userGroups")
            {
                continue;
            }

            // A userGroups value other than an array is refused.
            Require(reader.Read() && reader.TokenType == JsonTokenType.StartArray);
            var slots = new List<(int Start, int Length)>();

            while (reader.Read())
            {
                // Only the first top-level userGroups array is scanned.
                if (reader.TokenType == JsonTokenType.EndArray && reader.CurrentDepth == 1)
                {
                    return slots;
                }

                // Depth 3 means a property of an object that is a direct element of the array.
                if (reader.TokenType == JsonTokenType.PropertyName &&
                    reader.CurrentDepth == 3 &&
                    reader.GetString() == "password")
                {
                    // A null, number or object password is refused.
                    Require(reader.Read() && reader.TokenType == JsonTokenType.String);
                    // checked turns a long-to-int overflow into an OverflowException rather than a
                    // wrapped offset.
                    slots.Add(checked((
                        (int)reader.TokenStartIndex,
                        (int)(reader.BytesConsumed - reader.TokenStartIndex))));
                }
            }
        }

        // Reached when the root has no userGroups property.
        throw new InvalidDataException(Refusal);
    }

    /// <summary>
    /// Counts every node, the root included, and refuses duplicate names and bad strings. Numbers,
    /// booleans and nulls are only counted.
    /// </summary>
    private static void ValidateJson(JsonElement value, ref int nodes)
    {
        // The increment happens before recursing, so the 513th node is refused.
        Require(++nodes <= MaximumNodes);

        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    ValidateString(property.Name, nonempty: false);
                    // JsonElement enumeration yields repeated names instead of rejecting them.
                    // Refusing them means no reader can pick a different value.
                    Require(names.Add(property.Name));
                    ValidateJson(property.Value, ref nodes);
                }

                break;
            }
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                {
                    ValidateJson(item, ref nodes);
                }

                break;
            case JsonValueKind.String:
                ValidateString(value.GetString(), nonempty: false);
                break;
        }
    }

    /// <summary>
    /// Length is counted in UTF-16 chars. Control characters are refused. The strict encoder throws
    /// EncoderFallbackException on an unpaired surrogate, not InvalidDataException.
    /// </summary>
    private static void ValidateString(string? value, bool nonempty)
    {
        Require(value is not null &&
                value.Length <= MaximumStringCharacters &&
                (!nonempty || value.Length > 0) &&
                !value.Any(char.IsControl));
        StrictUtf8.GetByteCount(value!);
    }

    /// <summary>
    /// NFKC folds compatibility forms and Trim drops surrounding whitespace. Together with the
    /// ignore-case comparison below, "Admin " matches "ＡＤＭＩＮ".
    /// </summary>
    private static string Identity(string value)
    {
        return value.Normalize(NormalizationForm.FormKC).Trim();
    }

    private static bool SameIdentity(string left, string right)
    {
        return string.Equals(Identity(left), Identity(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every refusal carries the same message and never includes the offending value.
    /// </summary>
    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidDataException(Refusal);
        }
    }

    /// <summary>
    /// Emits no BOM, and throws on invalid surrogates instead of substituting a replacement
    /// character.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
}
