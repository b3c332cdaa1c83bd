namespace Peldedex.Core.Packages;

/// <summary>
/// The codec's rules that the Service applies when it writes settings files, stops a game by its
/// console, reads struct text and builds a client pack, moved here from
/// GameAdapterPackageV2Codec.SharedFilesAndConsole.cs
/// (IsSeedFileText, IsStdinStopCommand, IsStructFieldName), GameAdapterPackageV2Codec_Manifest.cs
/// (IsFixedLineList, IniSectionOf), GameAdapterPackageV2Codec.ModsAndMapLists.cs
/// (ModrinthClientPackDependencyKey)
/// and GameAdapterPackageV2.Codec.cs (LineListDestination) while those pieces are out of the build.
/// </summary>
public static partial class GameAdapterPackageV2Codec
{
    public const string LineListDestination = "Lines";

    /// <summary>
    /// The value must be 1 to 1,024 characters, each printable ASCII from space to '~'. Null and
    /// empty are rejected.
    /// </summary>
    public static bool IsSeedFileText(string? value) =>
        value is { Length: > 0 and <= 1_024 }
        && value.All(static character => character is >= ' ' and <= '~');

    /// <summary>
    /// The value must be 1 to 64 printable ASCII characters without a leading or trailing space. A
    /// single space is therefore rejected.
    /// </summary>
    public static bool IsStdinStopCommand(string? command) =>
        command is { Length: >= 1 and <= 64 } && command[0] != ' ' && command[^1] != ' '
        && command.All(static character => character is >= ' ' and <= '~');

    /// <summary>
    /// The name must start with an ASCII letter or '_' and contain only letters, digits or '_'.
    /// "_max2" passes; "2max" and "max-2" fail.
    /// </summary>
    public static bool IsStructFieldName(string? name) =>
        name is { Length: >= 1 and <= 64 }
        && (char.IsAsciiLetter(name[0]) || name[0] == '_')
        && name.All(static character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// Whether a settings file is the fixed line list: a line-list file whose mappings each write one fixed line
    /// rather than the list as a whole.
    /// </summary>
    public static bool IsFixedLineList(GameAdapterSettingsDocumentDefinition document)
        => document.Kind == GameAdapterSettingsDocumentKind.LineList
            && document.Mappings is { Count: > 0 } mappings
            && mappings.All(mapping => mapping is not null && mapping.Destination != LineListDestination);

    /// <summary>The INI table a mapping writes its value into: its own table, else the document's default.</summary>
    public static string? IniSectionOf(GameAdapterSettingsDocumentDefinition document, GameAdapterSettingsMapping mapping)
        => mapping.Section ?? document.Container;

    // The dependency key a Modrinth client pack declares for its loader, null for a loader it cannot carry.
    public static string ModrinthClientPackDependencyKey(string loader)
        => loader switch
        {
            "fabric" => "fabric-loader",
            "quilt" => "quilt-loader",
            "forge" => "forge",
            "neoforge" => "neoforge",
            _ => null
        };
}
