/*
 * Derives every on-disk location the application uses from one root directory, which Discover
 * chooses. A fully qualified PELDEDEX_HOME override wins; otherwise the nearest directory at or
 * above the application directory that holds a .peldedex-root marker file is used; otherwise the
 * application directory itself. The private constructor computes all paths once with Path.Combine
 * and never touches the disk, so an instance never changes after creation. Per-profile helpers
 * name a GUID-based JSON file in one of those directories, and EnsureDirectories creates the
 * directory tree; nothing here creates files.
 */
namespace Peldedex.Core.Paths;

public sealed class PeldedexPaths
{
    public const string HomeEnvironmentVariable = "PELDEDEX_HOME";
    /// <summary>
    /// Discover looks for a file with this name. File.Exists returns false for a directory, so a
    /// directory with the same name does not mark a root.
    /// </summary>
    public const string RootMarkerFileName = ".peldedex-root";

    /// <summary>
    /// Private, so instances come only from Discover, which validates its input first. Construction
    /// succeeds even if none of these directories exist yet.
    /// </summary>
    private PeldedexPaths(string rootDirectory)
    {
        // Normalizing to a full path and trimming a trailing separator makes every derived path
        // spell the root the same way. On Windows, both C:\Peldedex and C:\Peldedex\ yield
        // C:\Peldedex\Config. A bare drive root keeps its separator, since
        // TrimEndingDirectorySeparator leaves roots alone.
        RootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        ConfigDirectory = Path.Combine(RootDirectory, "Config");
        DataDirectory = Path.Combine(RootDirectory, "Data");
        LogsDirectory = Path.Combine(RootDirectory, "Logs");
        RuntimeDirectory = Path.Combine(RootDirectory, "Runtime");
        ProfilesDirectory = Path.Combine(ConfigDirectory, "Servers");
        ServerRuntimeStateDirectory = Path.Combine(DataDirectory, "State", "Servers");
        GamePackageInstallationStateDirectory = Path.Combine(DataDirectory, "State", "Installations");
        PeldedexActivityStateDirectory = Path.Combine(DataDirectory, "State", "Activity");
        PeldedexActivityLedgerPath = Path.Combine(PeldedexActivityStateDirectory, "peldedex-activity.json");
        PeldedexActivityInvalidLedgerPath = Path.Combine(PeldedexActivityStateDirectory, "peldedex-activity.invalid.json");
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
        RemotePortalSecretsPath = Path.Combine(RemotePortalSecretsDirectory, "current-user-secrets.json");
        ManagedPortsConfigurationPath = Path.Combine(ConfigDirectory, "managed-ports.json");
        ManagedPortsSecretsDirectory = Path.Combine(DataDirectory, "Secrets", "ManagedPorts");
        ManagedPortsSecretsPath = Path.Combine(ManagedPortsSecretsDirectory, "current-user-secrets.json");
        DiscordConfigurationPath = Path.Combine(ConfigDirectory, "discord.json");
        DiscordSecretsDirectory = Path.Combine(DataDirectory, "Secrets", "Discord");
        DiscordSecretsPath = Path.Combine(DiscordSecretsDirectory, "current-user-secrets.json");
        DiscordMessageReceiptDirectory = Path.Combine(DataDirectory, "State", "Discord");
        DiscordMessageReceiptPath = Path.Combine(DiscordMessageReceiptDirectory, "message-receipts.json");
        FullDebugLogsSettingsPath = Path.Combine(ConfigDirectory, "full-debug-logs.json");
        FirstRunSetupSettingsPath = Path.Combine(ConfigDirectory, "first-run-setup.json");
        WebAccessPasswordPath = Path.Combine(ConfigDirectory, "web-access-password.json");
        PermanentRemovalJournalDirectory = Path.Combine(DataDirectory, "State", ".RemovalTransactions");
        PermanentRemovalStagingDirectory = Path.Combine(DataDirectory, "State", ".RemovalStaging");
        // RemovedGames sits directly under the root, beside Config and Data, not inside Data.
        RemovedGamesDirectory = Path.Combine(RootDirectory, "RemovedGames");
    }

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
    public string DiscordConfigurationPath { get; }
    public string DiscordSecretsDirectory { get; }
    public string DiscordSecretsPath { get; }
    public string DiscordMessageReceiptDirectory { get; }
    public string DiscordMessageReceiptPath { get; }
    public string FullDebugLogsSettingsPath { get; }
    public string FirstRunSetupSettingsPath { get; }
    public string WebAccessPasswordPath { get; }
    public string PermanentRemovalJournalDirectory { get; }
    public string PermanentRemovalStagingDirectory { get; }
    public string RemovedGamesDirectory { get; }

    /// <summary>
    /// Reads PELDEDEX_HOME from the environment; an empty or whitespace value is treated as unset.
    /// </summary>
    public static PeldedexPaths Discover(string applicationDirectory)
    {
        return Discover(applicationDirectory, Environment.GetEnvironmentVariable(HomeEnvironmentVariable));
    }

    /// <summary>
    /// Precedence is override, then marker search, then the application directory. The override is
    /// not checked for a marker file and need not exist yet.
    /// </summary>
    public static PeldedexPaths Discover(string applicationDirectory, string? homeOverride)
    {
        // A relative application directory would be resolved against the process's current
        // directory, so it is rejected before any search starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        if (!Path.IsPathFullyQualified(applicationDirectory))
        {
            throw new ArgumentException("The application directory must be fully qualified.", nameof(applicationDirectory));
        }

        string fullApplicationDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));

        if (!string.IsNullOrWhiteSpace(homeOverride))
        {
            // Relative values such as Peldedex\Home throw instead of being resolved against the
            // current directory.
            if (!Path.IsPathFullyQualified(homeOverride))
            {
                throw new ArgumentException("PELDEDEX_HOME must be a fully qualified path.", nameof(homeOverride));
            }

            return new PeldedexPaths(homeOverride);
        }

        // The walk starts with the application directory itself, moves upward, and stops at the
        // first match, so the nearest marked ancestor wins. For example, with the application in
        // C:\Apps\Peldedex\bin and markers in both C:\Apps and C:\Apps\Peldedex, the root becomes
        // C:\Apps\Peldedex. Parent is null at the filesystem root, which ends the loop.
        DirectoryInfo? current = new(fullApplicationDirectory);
        while (current is not null)
        {
            string marker = Path.Combine(current.FullName, RootMarkerFileName);
            if (File.Exists(marker))
            {
                return new PeldedexPaths(current.FullName);
            }

            current = current.Parent;
        }

        // No marker was found anywhere up to the filesystem root, so the normalized application
        // directory becomes the root.
        return new PeldedexPaths(fullApplicationDirectory);
    }

    /// <summary>
    /// Resolution under RootDirectory is delegated entirely to SafeRelativePath.ResolveUnder; this
    /// method adds no checks of its own.
    /// </summary>
    public string ResolveRootRelative(string relativePath)
    {
        return SafeRelativePath.ResolveUnder(RootDirectory, relativePath);
    }

    /// <summary>
    /// The D format gives the 36-character lowercase hyphenated GUID form, so each profile ID maps
    /// to exactly one file name here. The three helpers below build names the same way in their own
    /// directories.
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
        return Path.Combine(GamePackageInstallationStateDirectory, $"{profileId:D}.json");
    }

    public string GetPlayerActivityPath(Guid profileId)
    {
        EnsureNonEmptyId(profileId);
        return Path.Combine(PlayerActivityDirectory, $"{profileId:D}.json");
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for a directory that
    /// already exists. The call is therefore repeatable, and the order of these lines does not
    /// matter. No file is created here.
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
    /// Guid.Empty is rejected so that a default, unset ID cannot be turned into a file path that
    /// every unset profile would share.
    /// </summary>
    private static void EnsureNonEmptyId(Guid profileId)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("Profile ID must not be empty.", nameof(profileId));
        }
    }
}
