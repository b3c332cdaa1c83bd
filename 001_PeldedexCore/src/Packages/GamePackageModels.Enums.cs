/*
 * Enumerates game package catalog sources, installation phases and states, repository check
 * results and setup field kinds.
 */
namespace Peldedex.Core.Packages;

public enum GamePackageCatalogSourceKind
{
    Unavailable,
    Online,
    VerifiedCache
}

/// <summary>
/// Phase is finer-grained than GamePackageInstallationState, and Paused has no counterpart in that
/// state enum.
/// </summary>
public enum GamePackageInstallationPhase
{
    Queued,
    Bootstrap,
    Preparing,
    Initializing,
    Downloading,
    Installing,
    Validating,
    Finalizing,
    Completed,
    Failed,
    Paused
}

public enum GamePackageInstallationState
{
    NotInstalled,
    Installing,
    Installed,
    Failed
}

public enum GamePackageRepositoryCheckState
{
    NotChecked,
    Failed,
    UpToDate,
    UpdateAvailable
}

public enum GamePackageSetupFieldKind
{
    Text,
    Integer,
    Boolean
}
