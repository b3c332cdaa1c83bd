/*
 * Overall install status of a package; the last two members are aliases that share earlier values.
 */
namespace Peldedex.Core.Packages;

public enum GamePackageInstallationState
{
    NotInstalled,
    Installing,
    Installed,
    Failed,
    NeedsAttention,
    PackageUnavailable = NotInstalled,
    InstallOrUpdate = Installing,
}
