/*
 * Names the steps of a package installation, plus the Completed, Failed and Paused outcomes.
 */
namespace Peldedex.Core.Packages;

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
