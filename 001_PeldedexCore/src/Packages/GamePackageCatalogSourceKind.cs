/*
 * States where the package catalog came from: nowhere, online, or a verified cache.
 */
namespace Peldedex.Core.Packages;

public enum GamePackageCatalogSourceKind
{
    Unavailable,
    Online,
    VerifiedCache
}
