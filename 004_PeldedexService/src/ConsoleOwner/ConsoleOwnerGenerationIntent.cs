/*
 * Records one generation transaction with its hashes, version and archive length.
 */
namespace Peldedex.Service.ConsoleOwner;

internal sealed record ConsoleOwnerGenerationIntent(int SchemaVersion, Guid TransactionId, string NativeSha256, string ManifestSha256, string Version, long ArchiveLength);
