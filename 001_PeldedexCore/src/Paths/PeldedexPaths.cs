/*
 * Fixes one absolute root for the program's on-disk layout and derives every configuration, data,
 * log, runtime, secrets and state path from it at construction. Discover chooses the root in
 * order. A fully qualified home override wins first. Failing that, the nearest ancestor of the
 * application directory that holds the root marker file is used, and otherwise the application
 * directory itself. Per-profile file paths are built from a non-empty GUID, and EnsureDirectories
 * creates a subset of the derived directories.
 */
using Peldedex.Core.IO;

namespace Peldedex.Core.Paths;

/// <summary>
/// Instances come only from Discover, because the constructor is private.
/// </summary>
public sealed class PeldedexPaths
{
    /// <summary>
    /// Name of the environment variable that the one-argument Discover reads.
    /// </summary>
    public const string HomeEnvironmentVariable = "PELDEDEX_HOME";
    /// <summary>
    /// A file with this name in the application directory or one of its ancestors makes that
    /// directory the root.
    /// </summary>
    public const string RootMarkerFileName = ".peldedex-root";

    private PeldedexPaths(string rootDirectory)
    {
        // The root is made absolute and its trailing separator dropped so every derived path
        // starts from one spelling. For example, "C:\Peldedex\" becomes "C:\Peldedex". A bare volume
        // root such as "C:\" keeps its separator.
        RootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        // Four top-level areas sit directly under the root. For a root of C:\Peldedex,
        // ConfigDirectory is C:\Peldedex\Config.
        ConfigDirectory = Path.Combine(RootDirectory, "Config");
        DataDirectory = Path.Combine(RootDirectory, "Data");
        LogsDirectory = Path.Combine(RootDirectory, "Logs");
        RuntimeDirectory = Path.Combine(RootDirectory, "Runtime");

        // Most remaining paths hang off Config or Data. For that same root,
        // ServerRuntimeStateDirectory becomes C:\Peldedex\Data\State\Servers.
        ProfilesDirectory = Path.Combine(ConfigDirectory, "Servers");
        ServerRuntimeStateDirectory = Path.Combine(DataDirectory, "State", "Servers");
        GamePackageInstallationStateDirectory = Path.Combine(DataDirectory, "State", "Installations");
        PeldedexActivityStateDirectory = Path.Combine(DataDirectory, "State", "Activity");
        // The ledger and its invalid counterpart share one directory and differ only in file name.
        PeldedexActivityLedgerPath = Path.Combine(PeldedexActivityStateDirectory, "peldedex-activity.json");
        PeldedexActivityInvalidLedgerPath = Path.Combine(
            PeldedexActivityStateDirectory,
            "peldedex-activity.invalid.json");
        ServerCatalogPath = Path.Combine(ConfigDirectory, "ServerCatalog.json");
        HostDataDirectory = Path.Combine(DataDirectory, "Host");
        PlayerActivityDirectory = Path.Combine(DataDirectory, "Statistics", "PlayerActivity");
        HostScheduleConfigurationPath = Path.Combine(ConfigDirectory, "host-schedule.json");
        HostScheduleStatePath = Path.Combine(HostDataDirectory, "host-schedule-state.json");
        RemotePortalConfigurationPath = Path.Combine(ConfigDirectory, "remote-portal.json");
        RemotePortalStateDirectory = Path.Combine(DataDirectory, "State", "RemotePortal");
        RemotePortalStatePath = Path.Combine(RemotePortalStateDirectory, "remote-portal-state.json");
        RemotePortalUpdateStatePath = Path.Combine(RemotePortalStateDirectory, "portal-update-state.json");
        RemotePortalCommandLedgerPath = Path.Combine(RemotePortalStateDirectory, "command-ledger.json");
        RemotePortalSecretsDirectory = Path.Combine(DataDirectory, "Secrets", "RemotePortal");
        // Several secrets areas use the same file name, current-user-secrets.json, so only the
        // parent directory tells them apart.
        RemotePortalSecretsPath = Path.Combine(
            RemotePortalSecretsDirectory,
            "current-user-secrets.json");
        ManagedPortsConfigurationPath = Path.Combine(ConfigDirectory, "managed-ports.json");
        ManagedPortsSecretsDirectory = Path.Combine(DataDirectory, "Secrets", "ManagedPorts");
        ManagedPortsSecretsPath = Path.Combine(
            ManagedPortsSecretsDirectory,
            "current-user-secrets.json");
        OffsiteBackupConfigurationPath = Path.Combine(ConfigDirectory, "offsite-backups.json");
        OffsiteBackupSecretsPath = Path.Combine(DataDirectory, "Secrets", "OffsiteBackups", "current-user-secrets.json");
        OffsiteBackupStagingDirectory = Path.Combine(DataDirectory, "Backups", "OffsiteStaging");
        DiscordConfigurationPath = Path.Combine(ConfigDirectory, "discord.json");
        DiscordSecretsDirectory = Path.Combine(DataDirectory, "Secrets", "Discord");
        DiscordSecretsPath = Path.Combine(DiscordSecretsDirectory, "current-user-secrets.json");
        DiscordMessageReceiptDirectory = Path.Combine(DataDirectory, "State", "Discord");
        DiscordMessageReceiptPath = Path.Combine(DiscordMessageReceiptDirectory, "message-receipts.json");
        FullDebugLogsSettingsPath = Path.Combine(ConfigDirectory, "full-debug-logs.json");
        DesktopGadgetsSettingsPath = Path.Combine(ConfigDirectory, "desktop-gadgets.json");
        UsageStatisticsSettingsPath = Path.Combine(ConfigDirectory, "usage-statistics.json");
        FirstRunSetupSettingsPath = Path.Combine(ConfigDirectory, "first-run-setup.json");
        WebAccessPasswordPath = Path.Combine(ConfigDirectory, "web-access-password.json");
        // The removal journal and staging directories sit under Data\State, and their names begin
        // with a dot.
        PermanentRemovalJournalDirectory = Path.Combine(DataDirectory, "State", ".RemovalTransactions");
        PermanentRemovalStagingDirectory = Path.Combine(DataDirectory, "State", ".RemovalStaging");
        // Unlike most state, RemovedGamesDirectory sits directly under the root instead of under
        // Data.
        RemovedGamesDirectory = Path.Combine(RootDirectory, "RemovedGames");
        WeeklyDigestConfigurationPath = Path.Combine(ConfigDirectory, "weekly-digest.json");
        WeeklyDigestStatePath = Path.Combine(DataDirectory, "State", "Digest", "weekly-digest-state.json");
        ServerHistoryDirectory = Path.Combine(DataDirectory, "Statistics", "WeeklyHistory");
        EmailSecretsDirectory = Path.Combine(
            DataDirectory,
            "Secrets",
            "Email");
        EmailSecretsPath = Path.Combine(
            EmailSecretsDirectory,
            "current-user-secrets.json");
        PeldedexSettingsSecretsPath = Path.Combine(
            DataDirectory,
            "Secrets",
            "PeldedexSettings",
            "current-user-secrets.json");
        PeldedexSettingsBackupsDirectory = Path.Combine(DataDirectory, "Backups", "Peldedex");
        PeldedexSettingsBackupStatePath = Path.Combine(
            DataDirectory,
            "State",
            "peldedex-settings-backup.json");
        PlayerWarningsConfigurationPath = Path.Combine(ConfigDirectory, "player-warnings.json");
        DemoTestSettingsPath = Path.Combine(ConfigDirectory, "demo-test-settings.json");
        EditionStatePath = Path.Combine(
            DataDirectory,
            "State",
            "Edition",
            "edition-state.json");
    }

    public string PlayerWarningsConfigurationPath { get; }
    public string DemoTestSettingsPath { get; }
    public string EditionStatePath { get; }
    public string WeeklyDigestConfigurationPath { get; }
    public string WeeklyDigestStatePath { get; }
    public string ServerHistoryDirectory { get; }
    public string EmailSecretsDirectory { get; }
    public string EmailSecretsPath { get; }
    public string PeldedexSettingsSecretsPath { get; }
    public string PeldedexSettingsBackupsDirectory { get; }
    public string PeldedexSettingsBackupStatePath { get; }

    /// <summary>
    /// Absolute, with no trailing separator except at a volume root; every other path property
    /// starts with this value.
    /// </summary>
    public string RootDirectory { get; }
    public string ConfigDirectory { get; }
    public string DataDirectory { get; }
    public string LogsDirectory { get; }
    public string RuntimeDirectory { get; }

    public string ProfilesDirectory { get; }
    public string ServerRuntimeStateDirectory { get; }
    public string GamePackageInstallationStateDirectory { get; }
    public string PeldedexActivityStateDirectory { get; }
    public string PeldedexActivityLedgerPath { get; }
    public string PeldedexActivityInvalidLedgerPath { get; }
    public string ServerCatalogPath { get; }
    public string HostDataDirectory { get; }
    public string PlayerActivityDirectory { get; }
    public string HostScheduleConfigurationPath { get; }
    public string HostScheduleStatePath { get; }
    public string RemotePortalConfigurationPath { get; }
    public string RemotePortalStateDirectory { get; }
    public string RemotePortalStatePath { get; }
    public string RemotePortalUpdateStatePath { get; }
    public string RemotePortalCommandLedgerPath { get; }
    public string RemotePortalSecretsDirectory { get; }
    public string RemotePortalSecretsPath { get; }
    public string ManagedPortsConfigurationPath { get; }
    public string ManagedPortsSecretsDirectory { get; }
    public string ManagedPortsSecretsPath { get; }
    public string OffsiteBackupConfigurationPath { get; }
    public string OffsiteBackupSecretsPath { get; }
    public string OffsiteBackupStagingDirectory { get; }
    public string DiscordConfigurationPath { get; }
    public string DiscordSecretsDirectory { get; }
    public string DiscordSecretsPath { get; }
    public string DiscordMessageReceiptDirectory { get; }
    public string DiscordMessageReceiptPath { get; }
    public string FullDebugLogsSettingsPath { get; }
    public string DesktopGadgetsSettingsPath { get; }
    public string UsageStatisticsSettingsPath { get; }
    public string FirstRunSetupSettingsPath { get; }
    public string WebAccessPasswordPath { get; }
    public string PermanentRemovalJournalDirectory { get; }
    public string PermanentRemovalStagingDirectory { get; }
    public string RemovedGamesDirectory { get; }

    /// <summary>
    /// Uses the PELDEDEX_HOME environment variable as the home override.
    /// </summary>
    public static PeldedexPaths Discover(string applicationDirectory)
    {
        // An unset variable gives null, which falls through to the marker search.
        return Discover(applicationDirectory, Environment.GetEnvironmentVariable(HomeEnvironmentVariable));
    }

    public static PeldedexPaths Discover(string applicationDirectory, string? homeOverride)
    {
        // A null, empty or whitespace application directory throws before any path work.
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);

        // A relative or drive-relative path, such as bin\app or C:app, is refused instead of being
        // resolved against the current directory.
        if (!Path.IsPathFullyQualified(applicationDirectory))
        {
            throw new ArgumentException(
                "The application directory must be fully qualified.",
                nameof(applicationDirectory));
        }

        var applicationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));

        // A whitespace-only override counts as unset. A set override wins outright: no marker is
        // looked for, and the constructor normalises it.
        if (!string.IsNullOrWhiteSpace(homeOverride))
        {
            // The override must also be fully qualified, and the exception message names the
            // environment variable.
            if (!Path.IsPathFullyQualified(homeOverride))
            {
                throw new ArgumentException(
                    "PELDEDEX_HOME must be a fully qualified path.",
                    nameof(homeOverride));
            }

            return new PeldedexPaths(homeOverride);
        }

        // Walks from the application directory up through each parent to the volume root and takes
        // the nearest directory that holds the marker. With the application in C:\Peldedex\bin and
        // the marker in C:\Peldedex, the root is C:\Peldedex.
        for (var candidate = new DirectoryInfo(applicationRoot);
             candidate is not null;
             candidate = candidate.Parent)
        {
            // File.Exists returns false for a directory with the marker's name, so only a marker
            // file counts.
            if (File.Exists(Path.Combine(candidate.FullName, RootMarkerFileName)))
            {
                return new PeldedexPaths(candidate.FullName);
            }
        }

        // When no ancestor holds a marker, the normalised application directory itself becomes the
        // root.
        return new PeldedexPaths(applicationRoot);
    }

    /// <summary>
    /// PathSafety.ResolveUnder performs the resolution, and any checks on the relative path,
    /// against the root.
    /// </summary>
    public string ResolveRootRelative(string relativePath)
    {
        return PathSafety.ResolveUnder(RootDirectory, relativePath);
    }

    /// <summary>
    /// The profile's file is named by the GUID in D format, lowercase with hyphens and no braces,
    /// plus .json. The three methods after it use the same naming in their own directories.
    /// </summary>
    public string GetProfilePath(Guid profileId)
    {
        EnsureNonEmptyId(profileId);

        return Path.Combine(ProfilesDirectory, $"{profileId:D}.json");
    }

    public string GetServerRuntimeStatePath(Guid profileId)
    {
        EnsureNonEmptyId(profileId);

        return Path.Combine(ServerRuntimeStateDirectory, $"{profileId:D}.json");
    }

    public string GetGamePackageInstallationStatePath(Guid profileId)
    {
        EnsureNonEmptyId(profileId);

        return Path.Combine(
            GamePackageInstallationStateDirectory,
            $"{profileId:D}.json");
    }

    public string GetPlayerActivityPath(Guid profileId)
    {
        EnsureNonEmptyId(profileId);

        return Path.Combine(PlayerActivityDirectory, $"{profileId:D}.json");
    }

    /// <summary>
    /// Directory.CreateDirectory creates missing parents and does nothing when the directory
    /// already exists, so repeated calls are harmless. It creates these sixteen directories; others
    /// derived above, such as EmailSecretsDirectory or OffsiteBackupStagingDirectory, are not
    /// created here.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(RuntimeDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        Directory.CreateDirectory(ServerRuntimeStateDirectory);
        Directory.CreateDirectory(GamePackageInstallationStateDirectory);
        Directory.CreateDirectory(PeldedexActivityStateDirectory);
        Directory.CreateDirectory(HostDataDirectory);
        Directory.CreateDirectory(PlayerActivityDirectory);
        Directory.CreateDirectory(RemotePortalStateDirectory);
        Directory.CreateDirectory(RemotePortalSecretsDirectory);
        Directory.CreateDirectory(ManagedPortsSecretsDirectory);
        Directory.CreateDirectory(DiscordSecretsDirectory);
        Directory.CreateDirectory(DiscordMessageReceiptDirectory);
        Directory.CreateDirectory(RemovedGamesDirectory);
    }

    /// <summary>
    /// Guid.Empty is rejected, so no profile path is ever built from the empty identifier.
    /// </summary>
    private static void EnsureNonEmptyId(Guid profileId)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException(
                "Profile ID must not be empty.",
                nameof(profileId));
        }
    }
}
