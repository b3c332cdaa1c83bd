/*
 * Checks that features a V2 game adapter manifest uses are allowed by its declared minimum host
 * version, and that each feature has the exact shape required. Each check throws
 * InvalidDataException on failure. Each Validate method first returns early when its feature is
 * absent, so callers can run all of them without checking first. The class also holds the
 * minimum-version constants these checks compare against, along with shared codec settings: strict
 * UTF-8, JSON options and the allowed root property names. A nested converter makes publish
 * timestamps whole UTC seconds.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Runs only when a runtime is pinned. The runtime must then meet the tree host version, cannot
    /// be combined with raw files, and must use exactly the URL that DotNetRuntimeUrl builds from
    /// its version.
    /// </summary>
    static void ValidateDotNetRuntime(GameAdapterHttpsZipDistributionDefinition zip, Version minimum)
    {
        var runtime = zip.DotNetRuntime; if (runtime is null) return;
        if (minimum < HttpsZipTreeMinimumHost) throw new InvalidDataException("A pinned .NET runtime requires a newer Peldedex.");
        if (zip.RawFiles is not null) throw new InvalidDataException("A pinned .NET runtime cannot be combined with raw files.");
        // The comparison is ordinal, so a URL that differs only in letter case from the generated
        // one is still rejected.
        if (!IsDotNetRuntimeVersion(runtime.Version) || !string.Equals(runtime.Url, DotNetRuntimeUrl(runtime.Version), StringComparison.Ordinal)) throw new InvalidDataException("A pinned .NET runtime must be Microsoft's exact Windows x64 runtime ZIP from builds.dotnet.microsoft.com.");
        ValidateHttpsZipUrl(runtime.Url);
        // Both hashes must be 64 lowercase hex characters, the length of a SHA-256 digest. The
        // runtime counts against the same limits as the main archive. Its archive length is added
        // to the main archive's length and checked against MaximumHttpsZipArchiveBytes. Its total
        // bytes are added to the tree total, or to the sum of file lengths when there is no tree,
        // and checked against MaximumExpandedBytes. The checked additions throw OverflowException
        // instead of wrapping around.
        if (runtime.ArchiveLength < 1 || runtime.ArchiveLength > MaximumHttpsZipArchiveBytes || !IsLowerHex(runtime.ArchiveSha256, 64) || runtime.FileCount is < 1 or > MaximumHttpsZipMappedFiles || runtime.TotalBytes < 1 || !IsLowerHex(runtime.TreeSha256, 64) || string.Equals(runtime.Url, zip.Url, StringComparison.Ordinal) || checked(zip.ArchiveLength + runtime.ArchiveLength) > MaximumHttpsZipArchiveBytes || checked((zip.Tree?.TotalBytes ?? zip.Files.Sum(file => file.Length)) + runtime.TotalBytes) > zip.MaximumExpandedBytes) throw new InvalidDataException("The pinned .NET runtime identity, count or size is invalid.");
        // The dotnet/ prefix is matched case-insensitively, so a path such as "DotNet/x" is
        // rejected as well.
        if (zip.Files.Any(file => file.DestinationRelativePath.StartsWith("dotnet/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Game files cannot be installed into the pinned .NET runtime folder.");
    }
    /// <summary>
    /// Turns the throwing path check into a bool. Only InvalidDataException is caught, so any other
    /// exception still propagates.
    /// </summary>
    static bool IsCanonicalTreeFolder(string folder) { try { RequireCanonicalPath(folder, "HTTPS ZIP tree folder"); return true; } catch (InvalidDataException) { return false; } }
    /// <summary>
    /// Applies only to this stop kind. It requires host 0.9.126, the fixed package and publisher
    /// ids, and a SteamCmd distribution with app id 896660. There must be exactly one managed
    /// executable, and it must equal the launch executable. Auxiliary executables, launcher
    /// handoff, console owner, output capture, native file output and first-run settings must all
    /// be absent.
    /// </summary>
    static void ValidateValheimBreakSaveExit(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        if (process.StopKind != GameAdapterStopKind.ValheimBreakSaveExit) return;
        if (minimum < new Version(0, 9, 126) || manifest.PackageId != "valheim" || manifest.PublisherId != "peldedex-official" || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd || manifest.Distribution.SteamAppId != 896660 || manifest.Launch.ExecutableRelativePath != ValheimServerExecutableRelativePath || process.ManagedExecutableRelativePaths.Count != 1 || process.ManagedExecutableRelativePaths[0] != ValheimServerExecutableRelativePath || process.AuxiliaryExecutableRelativePaths.Count != 0 || process.LauncherHandoffTimeoutSeconds != 0 || process.ConsoleOwner is not null || process.OutputCapture is not null || process.NativeFileOutput is not null || process.FirstRun is not null) throw new InvalidDataException("The Valheim save-and-exit stop requires host 0.9.126 and the exact official Valheim server launch.");
    }
    static void ValidateWorldClear(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        // Null probes are skipped through the null-conditional access instead of throwing here.
        var players = manifest.Players; var label = players.WorldPresentation?.EmptyLabel; var clears = manifest.Probes.Where(probe => probe?.ClearLines is not null).ToArray();
        if (clears.Length == 0 && label is null) return;
        if (clears.Length == 0 && players.WorldNameSettingId is not null) { if (!IsBoundedScalar(label, 64, false) || label.Trim() != label) throw new InvalidDataException("The empty-world label is invalid."); return; }
        // Every other combination involving clear lines or a label requires the world-clear host
        // version.
        if (minimum < WorldClearMinimumHost) throw new InvalidDataException("World clear lines and an empty-world label require Peldedex 0.9.274 or newer.");
        // A label without clear lines and without a world-name setting also fails here, because
        // clears.Length is 0.
        if (clears.Length != 1 || label is null) throw new InvalidDataException("World clear lines and an empty-world label must be declared together, on one world-name probe.");
        // Duplicates are checked by ordinal comparison. For example, ["Reset", "Reset"] gives a
        // Distinct count of 1 against a list count of 2, so it is rejected. Each line must also
        // have no leading or trailing whitespace.
        var probe = clears[0]; var lines = probe.ClearLines!; if (probe.Id != players.WorldNameProbeId || probe.MatchKind != GameAdapterProbeMatchKind.UnrealWorldLogPattern || probe.Result != GameAdapterProbeResultKind.WorldName || lines.Count is < 1 or > 4 || lines.Any(line => !IsBoundedScalar(line, 256, false) || line.Trim() != line) || lines.Distinct(StringComparer.Ordinal).Count() != lines.Count) throw new InvalidDataException("World clear lines need the selected Unreal world-name probe and one to four distinct exact log lines.");
        // The label is checked after the probe, so a bad probe is reported before a bad label.
        if (!IsBoundedScalar(label, 64, false) || label.Trim() != label) throw new InvalidDataException("The empty-world label is invalid.");
    }
    static void ValidateXmlDocument(GameAdapterSettingsDocumentDefinition document, Version minimum)
    {
        // XML documents accept only CreateOrKeepAll writes, unlike YAML documents below.
        if (minimum < XmlDocumentMinimumHost || document.Container is not null || document.WriteMode != GameAdapterSettingsWriteMode.CreateOrKeepAll) throw new InvalidDataException("XML settings documents require Peldedex 0.9.221 or newer, no container and create-or-keep writes.");
        string? root = null;
        foreach (var mapping in document.Mappings)
        {
            if (mapping is null || !GameAdapterXmlPathSyntax.TryParse(mapping.Destination, out var path) || mapping.Section is not null || mapping.StructField is not null || mapping.ExistingObject is not null) throw new InvalidDataException("An XML settings mapping has an invalid destination.");
            // The first mapping fixes the root element name, and every later mapping is compared
            // against it. For example, "a/b" followed by "c/d" fails because "c" differs from "a".
            root ??= path.Steps[0].Name;
            // A key attribute on the root step is rejected even when all roots match.
            if (!string.Equals(root, path.Steps[0].Name, StringComparison.Ordinal) || path.Steps[0].KeyAttribute is not null) throw new InvalidDataException("Every XML settings mapping must start at the same unkeyed root element.");
        }
    }
    static void ValidateYamlDocument(GameAdapterSettingsDocumentDefinition document, Version minimum)
    {
        // YAML also accepts CreateMissing, so two write modes pass here.
        if (minimum < YamlDocumentMinimumHost || document.Container is not null || document.WriteMode is not (GameAdapterSettingsWriteMode.CreateMissing or GameAdapterSettingsWriteMode.CreateOrKeepAll)) throw new InvalidDataException("YAML settings documents require Peldedex 0.9.270 or newer, no container and create-or-keep writes.");
        // Literal package-version entries must also be valid YAML scalar values, on top of having
        // a parsable path.
        foreach (var mapping in document.Mappings)
            if (mapping is null || !GameAdapterYamlPathSyntax.TryParse(mapping.Destination, out _, out _) || mapping.Section is not null || mapping.StructField is not null || mapping.ExistingObject is not null || (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Literal && mapping.ValueKind == GameAdapterValueKind.PackageVersionEntry && !GameAdapterYamlPathSyntax.IsValue(mapping.SourceValue))) throw new InvalidDataException("A YAML settings mapping has an invalid destination.");
    }

    /// <summary>
    /// Each Version below is the lowest host release that understands a feature. The validators
    /// compare a manifest's minimum against them using Version ordering, so 0.9.321 is less than
    /// 0.9.322 and fails a 0.9.322 gate.
    /// </summary>
    internal static readonly Version BraceBlocksMinimumHost = new(0, 9, 312);
    public static readonly Version ClientTransferMinimumHost = new(0, 9, 301);
    static readonly string[] ClientSaveTokens = ["{steam-id64}", "{steam-account-id}", "{player-id}", "{any}"];
    internal static readonly Version CommandLinesMinimumHost = new(0, 9, 204), ConsoleBreakFirstRunMinimumHost = new(0, 9, 323);
    public static readonly Version ConsoleQueryMinimumHost = new(0, 9, 301), HttpQueryMinimumHost = new(0, 9, 303), HttpQueryWithoutPasswordMinimumHost = new(0, 9, 304), HttpQueryCountMinimumHost = new(0, 9, 323), SteamCmdClientLibraries64MinimumHost = new(0, 9, 282), VisualCppX86MinimumHost = new(0, 9, 322), SampQueryMinimumHost = new(0, 9, 322);
    static readonly Version EarliestV2PeldedexVersion = new(0, 9, 0);
    /// <summary>
    /// The encoding emits no byte-order mark, and it throws on invalid byte sequences instead of
    /// substituting replacement characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// The signed envelope has six root properties. The unsigned list drops only Signature.
    /// </summary>
    static readonly string[] RootProperties = ["SchemaVersion", "PackageType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"], UnsignedRootProperties = ["SchemaVersion", "PackageType", "SigningAlgorithm", "SigningKeyId", "Payload"];
    public static readonly Version DigitsPatternPartMinimumHost = new(0, 9, 322), IpEndPointPatternPartMinimumHost = new(0, 9, 323);
    internal static readonly Version ProbeFailureMessagesMinimumPeldedexVersion = new(0, 9, 312);
    public static readonly Version FixedLineListMinimumHost = new(0, 9, 322), HttpStopMinimumHost = new(0, 9, 304), HttpStopWithSaveMinimumHost = new(0, 9, 323);
    internal static readonly Version IniMappingSectionMinimumHost = new(0, 9, 202);
    public static readonly Version InitialCopyMinimumHost = new(0, 9, 323), InitialJsonMinimumHost = new(0, 9, 322), JavaClassPathDirectoryMinimumHost = new(0, 9, 171), LinkedFoldersMinimumHost = new(0, 9, 305), NamedLinkedFoldersMinimumHost = new(0, 9, 308), LiveRollbackMinimumHost = new(0, 9, 247), MapListMinimumHost = new(0, 9, 313);
    internal static readonly Version ModsMinimumPeldedexVersion = new(0, 9, 166), ModSelectorMinimumPeldedexVersion = new(0, 9, 220);
    public static readonly Version PlayerDownloadsMinimumPeldedexVersion = new(0, 9, 248);
    static readonly string[] ReviewedModFileExtensions = [".jar"];
    public static readonly Version MultipleServersMinimumPeldedexVersion = new(0, 9, 235), UnrealEventLogMinimumHost = new(0, 9, 304), DatedLogPatternMinimumHost = new(0, 9, 322), PlayerMessageMinimumHost = new(0, 9, 221);
    internal static readonly Version PresentationLabelsMinimumHost = new(0, 9, 280), SeedFileMinimumHost = new(0, 9, 214); public static readonly Version SharedFilesMinimumHost = new(0, 9, 317), BuiltFolderMultipleServersMinimumHost = new(0, 9, 323); internal static readonly Version StallRulesMinimumPeldedexVersion = new(0, 9, 154);
    public static readonly Version LinesAfterPromptMinimumHost = new(0, 9, 323), StripTerminalColorCodesMinimumHost = new(0, 9, 282), TextChoicesMinimumHost = new(0, 9, 306), HttpsZipTreeMinimumHost = new(0, 9, 322);
    internal static readonly Version XmlDocumentMinimumHost = new(0, 9, 221), WorldClearMinimumHost = new(0, 9, 274), YamlDocumentMinimumHost = new(0, 9, 270);

    /// <summary>
    /// Keeps PublishedAtUtc in the single form yyyy-MM-ddTHH:mm:ssZ in both directions, so a read
    /// followed by a write reproduces the same text.
    /// </summary>
    sealed class CanonicalUtcSecondsConverter : JsonConverter<DateTimeOffset>
    {
        const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Exact parsing rejects fractional seconds, numeric offsets and any other layout. If
            // GetString returns null, TryParseExact fails and the same JsonException is thrown.
            if (!DateTimeOffset.TryParseExact(reader.GetString(), Format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)) throw new JsonException("PublishedAtUtc must use canonical UTC seconds.");
            return value;
        }
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Values with a non-zero offset or leftover ticks are rejected rather than rounded.
            // For example, a time carrying 500 ms fails here instead of being written truncated.
            if (value.Offset != TimeSpan.Zero || value.Ticks % TimeSpan.TicksPerSecond != 0) throw new JsonException("PublishedAtUtc must use canonical UTC seconds.");
            writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
        }
    }
}
