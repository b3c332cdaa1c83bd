/*
 * Result of checking a package repository for updates; NotChecked is the default.
 */
namespace Peldedex.Core.Packages;

public enum GamePackageRepositoryCheckState
{
    NotChecked,
    Failed,
    UpToDate,
    UpdateAvailable,
}
