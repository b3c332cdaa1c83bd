/*
 * Holds catalog data for a game package and a rule deciding when a setup field applies. IsActive
 * checks a field's optional When condition against the current setting values. The records are
 * init-only, so an item is built in one object initializer; System.Text.Json attributes leave the
 * store link and artwork out of serialized output when they are null.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public static class GamePackageSetupFieldRules
{
    /// <summary>
    /// A field with no When condition is always active; otherwise the values must hold its
    /// SettingId key with a value equal to EqualsValue by ordinal, case-sensitive comparison. A
    /// missing key gives false. Since &amp;&amp; binds tighter than ||, this reads as "When is
    /// null, or key found and equal". Example: When on mode equal to pvp, with mode=PvP, gives
    /// false.
    /// </summary>
    public static bool IsActive(GamePackageSetupField field, IReadOnlyDictionary<string, string> values)
    {
        return field.When is null
            || values.TryGetValue(field.When.SettingId, out string? currentValue)
            && string.Equals(currentValue, field.When.EqualsValue, StringComparison.Ordinal);
    }
}

/// <summary>
/// Init-only flags that stay false unless the initializer sets them.
/// </summary>
public sealed record GamePackageCapabilities
{
    public bool RequiresTransientPasswordOnStart { get; init; }

    public bool SupportsWorldImport { get; init; }

    public bool SupportsBackupRestore { get; init; }

    public bool SupportsConnectionTest { get; init; }

    public bool SupportsInviteCode { get; init; }

    public bool SupportsWindowsFirewall { get; init; }

    public bool SupportsExternalAccessTest { get; init; }
}

public sealed partial record GamePackageCatalogItem
{
    /// <summary>
    /// True for a package the Gallery lists that this PC has not downloaded yet.
    /// </summary>
    public bool PackageDownloadRequired { get; init; }

    public required string PackageId { get; init; }

    public required string DisplayName { get; init; }

    public required string Description { get; init; }

    public required string PackageVersion { get; init; }

    public int PackageSchemaVersion { get; init; } = 1;

    public string? InstalledPackageVersion { get; init; }

    public string? AvailablePackageVersion { get; init; }

    public required string MinimumPeldedexVersion { get; init; }

    public string? MaximumPeldedexVersion { get; init; }

    public required string PackageUpdateProvider { get; init; }

    public required string PackageManifestUri { get; init; }

    public bool PackageRemoteUpdatesEnabled { get; init; }

    public required string ProviderDisplayName { get; init; }

    public uint? SteamAppId { get; init; }

    public required string InstallationRelativePath { get; init; }

    public bool IsInstalled { get; init; }

    public GamePackageInstallationState InstallationState { get; init; }

    public bool InstallationRequired { get; init; }

    public bool SteamCmdInstallAvailable { get; init; }

    public long? EstimatedRequiredDiskBytes { get; init; }

    public long? AvailableDiskBytes { get; init; }

    public int MaximumInstances { get; init; } = 1;

    public int CurrentInstances { get; init; }

    public bool CanAdd { get; init; }

    public string? CannotAddReason { get; init; }

    public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; init; } = [];

    /// <summary>
    /// When null, this is omitted from serialized JSON rather than written as null;
    /// ArtworkPngBase64 below behaves the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StoreUrl { get; init; }

    public required string ConnectionSummary { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkPngBase64 { get; init; }

    /// <summary>
    /// Used unless the initializer supplies another color.
    /// </summary>
    public string AccentColor { get; init; } = "#8292ad";

    public required GamePackageCapabilities Capabilities { get; init; }

    public IReadOnlyList<GamePackageSetupField> SetupFields { get; init; } = [];
}
