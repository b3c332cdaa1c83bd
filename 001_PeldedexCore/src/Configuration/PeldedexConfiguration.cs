/*
 * Shared enums for how a game is distributed, firewall direction and network profile, launch
 * argument kinds and network protocol, plus SchemaVersions, a set of named integer version
 * constants. Each enum numbers its members from 0 in declaration order. So its first member is the
 * default value, and inserting a member mid-list renumbers every member after it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Configuration;

public enum DistributionProvider
{
    Manual,
    SteamCmd,
    HttpsZip,
}

public enum FirewallDirection
{
    Inbound,
    Outbound,
}

public enum FirewallNetworkProfile
{
    Domain,
    Private,
    Public,
}

public enum LaunchArgumentKind
{
    Literal,
    PeldedexRootRelativePath,
    ProfilePort,
    PeldedexRootRelativePathWithPrefix,
    ProfilePortWithPrefix,
    PeldedexRootRelativeJavaClassPathDirectory,
    ModIdList,
}

public enum NetworkProtocol
{
    Tcp,
    Udp,
}

/// <summary>
/// These are const fields, so each value is copied into any assembly that uses it when that
/// assembly is compiled. ServerProfile is 2, ManagedPortsConfiguration is 3 and
/// ExternalConnectivity is 2; every other constant is 1.
/// </summary>
public static class SchemaVersions
{
    public const int ServerProfile = 2;

    public const int RetiredServerProfile = 1;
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
    public const int ManagedPortsConfiguration = 3;
    public const int ManagedPortsSecrets = 1;
    public const int OffsiteBackupConfiguration = 1;
    public const int OffsiteBackupSecrets = 1;
    public const int ExternalConnectivity = 2;
    public const int PipeProtocol = 1;
}
