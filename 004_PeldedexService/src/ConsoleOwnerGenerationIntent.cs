/*
 * Holds the identifiers, hash strings, version and archive length for one generation transaction.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace Peldedex.Service;

internal sealed record ConsoleOwnerGenerationIntent(
    int SchemaVersion,
    Guid TransactionId,
    string NativeSha256,
    string ManifestSha256,
    string Version,
    long ArchiveLength);
