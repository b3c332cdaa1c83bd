/*
 * Builds a complete, validated server profile for the Icarus dedicated server installed through
 * SteamCMD. Create first fills in a missing name and passwords, then checks the name, passwords,
 * player cap and ports. It then assembles the package metadata, firewall rules, launch arguments,
 * port map and game settings, all of which share the relative-path and port-name constants below.
 * ServerProfileValidator checks the finished profile before it is returned.
 */
using System.Collections.Immutable;
using System.Linq;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

public static class IcarusProfileFactory
{
    public const uint SteamAppId = 2089300;
    public const string PackageId = "icarus";
    public const string PackageVersion = "1.8.4";
    /// <summary>
    /// Game-settings key that is written only when stayOnLoadedMap is true; otherwise the key is
    /// absent rather than set to "false".
    /// </summary>
    public const string StayOnLoadedMapSettingId = "stay-on-loaded-map";
    /// <summary>
    /// These names tie each Network.Ports entry to the FirewallRequirement.PortName that refers to
    /// it, so renaming one without the other breaks that link.
    /// </summary>
    public const string GamePortName = "game";
    public const string QueryPortName = "query";
    public const int DefaultGamePort = 17777;
    public const int DefaultQueryPort = 27015;
    /// <summary>
    /// Every path constant below is interpolated from this one, so changing the install location
    /// moves all of them together.
    /// </summary>
    public const string InstallDirectoryRelativePath = "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server";
    public const string ExecutableRelativePath = $"{InstallDirectoryRelativePath}/IcarusServer.exe";
    /// <summary>
    /// Firewall rules target this shipping binary, while the process is launched through
    /// ExecutableRelativePath.
    /// </summary>
    public const string ShippingExecutableRelativePath = $"{InstallDirectoryRelativePath}/Icarus/Binaries/Win64/IcarusServer-Win64-Shipping.exe";
    public const string UserDirectoryRelativePath = $"{InstallDirectoryRelativePath}/Icarus";
    public const string SettingsRelativePath = $"{UserDirectoryRelativePath}/Saved/Config/WindowsServer/ServerSettings.ini";
    public const string GameLogRelativePath = $"{UserDirectoryRelativePath}/Saved/Logs/Icarus.log";

    public static ServerProfile Create(
        string? serverName = null,
        int gamePort = DefaultGamePort,
        int queryPort = DefaultQueryPort,
        string? joinPassword = null,
        string? adminPassword = null,
        int maximumPlayers = 8,
        Guid? profileId = null,
        bool allowPublicFirewallProfile = false,
        bool stayOnLoadedMap = false)
    {
        // Defaults are applied before validation, so generated names and passwords go through the
        // same checks as caller-supplied ones.
        serverName ??= DefaultGameName.Create();
        joinPassword ??= TemporaryGamePassword.Create();
        adminPassword ??= TemporaryGamePassword.Create();
        // A whitespace-only name is rejected, and so is a 65-character name.
        if (string.IsNullOrWhiteSpace(serverName) || serverName.Length > 64 || serverName.Any(char.IsControl))
        {
            throw new ArgumentException("Icarus server name must contain 1-64 non-control characters.", nameof(serverName));
        }
        // An empty password passes, because only length above 64 and control characters are
        // rejected; the player cap must be 1 to 8, so the default of 8 sits at the upper bound.
        if (joinPassword.Length > 64 || joinPassword.Any(char.IsControl)
            || adminPassword.Length > 64 || adminPassword.Any(char.IsControl)
            || maximumPlayers is < 1 or > 8)
        {
            throw new ArgumentException("Icarus password or maximum-player settings are invalid.");
        }
        // The defaults 17777 and 27015 pass, but passing 27015 for both ports throws; the
        // exception names gamePort even when only queryPort is out of range.
        if (gamePort is < 1 or > 65535 || queryPort is < 1 or > 65535 || gamePort == queryPort)
        {
            throw new ArgumentOutOfRangeException(nameof(gamePort), "Icarus game/query ports must be distinct values from 1-65535.");
        }

        // Passing profileId keeps a stable identity across rebuilds; otherwise each call gets a
        // fresh Guid.
        var id = profileId ?? Guid.NewGuid();
        // Numbers are formatted with the invariant culture so a value like 17777 never picks up
        // culture-specific digits or separators; keys match case-insensitively.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["server-name"] = serverName,
            ["password"] = joinPassword,
            ["admin-password"] = adminPassword,
            ["max-players"] = maximumPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["game-port"] = gamePort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["query-port"] = queryPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        if (stayOnLoadedMap)
        {
            settings[StayOnLoadedMapSettingId] = "true";
        }

        // The launch arguments repeat the port values as literals, while -UserDir= and -ABSLOG=
        // are resolved against the server root; these must stay consistent with Network.Ports and
        // the log path used for the lobby log.
        var profile = new ServerProfile
        {
            Id = id,
            DisplayName = "Icarus",
            Package = new GamePackageMetadata
            {
                PackageId = PackageId,
                DisplayName = "Icarus Dedicated Server",
                PackageVersion = PackageVersion,
                SatelliteTransferSafety = new GamePackageSatelliteTransferSafetyMetadata
                {
                    Provider = GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyAndSaveSet,
                    LobbyLogRelativePath = GameLogRelativePath,
                    SaveDataRelativePath = $"{InstallDirectoryRelativePath}/Icarus/Saved",
                    EmptyServerDelaySeconds = 10
                },
                Compatibility = BuiltInPackageVersioning.Compatibility(),
                Update = BuiltInPackageVersioning.Update(PackageId),
                Distribution = new DistributionMetadata
                {
                    Provider = DistributionProvider.SteamCmd,
                    SteamAppId = SteamAppId,
                    InstallDirectoryRelativePath = InstallDirectoryRelativePath,
                    ValidateBeforeLaunch = true
                },
                FirewallRequirements =
                [
                    new FirewallRequirement
                    {
                        // The firewall entries carry no port numbers, only port names, which are
                        // resolved through Network.Ports.
                        Id = "game-udp",
                        DisplayName = "Icarus game UDP",
                        Protocol = NetworkProtocol.Udp,
                        PortName = GamePortName,
                        ExecutableRelativePath = ShippingExecutableRelativePath
                    },
                    new FirewallRequirement
                    {
                        Id = "steam-query-udp",
                        DisplayName = "Icarus Steam query UDP",
                        Protocol = NetworkProtocol.Udp,
                        PortName = QueryPortName,
                        ExecutableRelativePath = ShippingExecutableRelativePath
                    }
                ]
            },
            Launch = new ProcessLaunchConfiguration
            {
                ExecutableRelativePath = ExecutableRelativePath,
                WorkingDirectoryRelativePath = InstallDirectoryRelativePath,
                Arguments =
                [
                    LaunchArgument.Literal($"-SteamServerName={serverName}"),
                    LaunchArgument.Literal($"-Port={gamePort.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),
                    LaunchArgument.Literal($"-QueryPort={queryPort.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),
                    LaunchArgument.RootRelativePathWithPrefix("-UserDir=", UserDirectoryRelativePath),
                    LaunchArgument.Literal("-Log"),
                    LaunchArgument.RootRelativePathWithPrefix("-ABSLOG=", GameLogRelativePath)
                ]
            },
            Network = new ServerNetworkConfiguration
            {
                Ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    [GamePortName] = gamePort,
                    [QueryPortName] = queryPort
                }
            },
            GameSettings = settings,
            ManageWindowsFirewall = true,
            AllowPublicFirewallProfile = allowPublicFirewallProfile
        };

        // The finished profile is validated as a whole, and any failure propagates as an exception
        // instead of returning a partial profile.
        ServerProfileValidator.ValidateAndThrow(profile);
        return profile;
    }
}
