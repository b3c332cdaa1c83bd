/*
 * Immutable journal record for one HTTPS zip publication transaction, holding its phase and its
 * previous and next installed receipts.
 */
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

/// <summary>
/// Previous is nullable, while InstallCopy and BuiltFromDownload default to null and false when
/// they are omitted.
/// </summary>
internal sealed record HttpsZipPublicationJournal(
    int SchemaVersion,
    Guid ProfileId,
    string PackageId,
    Guid TransactionId,
    string ProfileHash,
    string StageId,
    bool HadRoot,
    HttpsZipPublicationPhase Phase,
    HttpsZipInstalledReceipt? Previous,
    HttpsZipInstalledReceipt Next,
    int? InstallCopy = null,
    bool BuiltFromDownload = false);
