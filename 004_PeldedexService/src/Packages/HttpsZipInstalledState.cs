/*
 * Immutable records for an installed HTTPS zip package's receipt and for its gallery inventory
 * entry.
 */
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal sealed record HttpsZipInstalledReceipt(
    int SchemaVersion,
    Guid ProfileId,
    string PackageId,
    string PackageVersion,
    GameAdapterProfileV2Identity Identity,
    string DistributionVersion,
    string DistributionSha256,
    IReadOnlyList<GameAdapterHttpsZipFileDefinition> Files);

/// <summary>
/// The installed version is nullable, so a state can be reported without any version.
/// </summary>
internal sealed record HttpsZipGalleryInventory(
    GamePackageInstallationState State,
    string? InstalledPackageVersion);
