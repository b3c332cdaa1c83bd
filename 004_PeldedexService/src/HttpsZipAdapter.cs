/*
 * Immutable records describe an HTTPS zip package install: its gallery state, a receipt of the
 * installed files, and a journal that pairs the old and new receipts for one transaction.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Orchestration;
using Peldedex.Core.Packages;
using Peldedex.Service;

namespace Peldedex.Service;

internal sealed record HttpsZipGalleryInventory(
    GamePackageInstallationState State,
    string? InstalledPackageVersion);

/// <summary>
/// The distribution version and SHA-256 value are stored beside the identity and the file list.
/// </summary>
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
/// Holds both the Previous and Next receipts together with the transaction id, stage id and phase.
/// </summary>
internal sealed record HttpsZipPublicationJournal(
    int SchemaVersion,
    Guid ProfileId,
    string PackageId,
    Guid TransactionId,
    string ProfileHash,
    string? StageId,
    bool HadRoot,
    HttpsZipPublicationPhase Phase,
    HttpsZipInstalledReceipt Previous,
    HttpsZipInstalledReceipt Next);
