/*
 * Keeps the schema version number for each persisted or transmitted document type in one place.
 * PeldedexActivityItem, for example, takes PeldedexActivity as the default for its SchemaVersion.
 */
namespace Peldedex.Core.Configuration;

public static class SchemaVersions
{
    public const int ServerProfile = 1;
    /// <summary>
    /// This is a separate constant, not a replacement: ServerProfile still holds 1 alongside this
    /// value of 2.
    /// </summary>
    public const int ServerProfileV2 = 2;
    public const int GamePackage = 1;
    public const int GamePackageInstallation = 1;
    public const int PeldedexActivity = 1;
    public const int ServerStatus = 1;
    public const int ServerCatalog = 1;
    public const int HostScheduleConfiguration = 1;
    public const int HostScheduleState = 1;
    public const int RemotePortalConfiguration = 1;
    public const int RemotePortalState = 1;
    public const int RemotePortalUpdateState = 1;
    public const int RemotePortalCommandLedger = 1;
    public const int RemotePortalSecrets = 1;
    public const int DiscordConfiguration = 1;
    public const int DiscordSecrets = 1;
    public const int DiscordMessageReceipts = 1;
    /// <summary>
    /// At 3 this is the highest version in the class; ExternalConnectivity is next at 2.
    /// </summary>
    public const int ManagedPortsConfiguration = 3;
    public const int ManagedPortsSecrets = 1;
    public const int ExternalConnectivity = 2;
    public const int PipeProtocol = 1;
}
