/*
 * Immutable records for moving world saves between a game client and a server: the client's Steam
 * app id and process names, the base and relative path of each save location, the on-disk shape of
 * a world, new-world naming, and the server folders for backups and optional imports. Null
 * optional members are left out of written JSON.
 */
namespace Peldedex.Core.Packages;

using System.Text.Json.Serialization;

public sealed record GameAdapterClientTransferDefinition {
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ClientSteamAppId { get; init; }
    required public IReadOnlyList<string> ClientProcessNames { get; init; }
    required public IReadOnlyList<GameAdapterClientSaveLocation> Locations { get; init; }
    required public GameAdapterClientWorldDefinition World { get; init; }
    /// <summary>
    /// Not required, so it takes the enum's default when absent.
    /// </summary>
    public GameAdapterClientNewWorldNaming NewWorld { get; init; }
    required public string ServerBackupFolder { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerImportFolder { get; init; }
}

public sealed record GameAdapterClientSaveLocation {
    public GameAdapterClientSaveBase Base { get; init; }
    required public string RelativePath { get; init; }
}

public sealed record GameAdapterClientWorldDefinition {
    public GameAdapterClientWorldShape Shape { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Extensions { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MarkerFile { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ExcludeGlobs { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WorldFolders { get; init; }
}
