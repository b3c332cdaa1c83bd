/*
 * Two immutable records hold the active V2 adapter catalog state: one entry for the catalog as a
 * whole, fixed by URI, signing key, sequence and envelope hash, and a list of entries for each
 * package, fixed by identity, version, sequence and hashes.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Signed-state record for a complete verified V2 adapter catalog tuple.
/// </summary>
internal sealed record GameAdapterRepositoryV2ActiveState
{
    internal const int CurrentSchemaVersion = 1;
    internal const string ExpectedRole = "game-adapter-repository-v2-active";

    /// <summary>
    /// There is no initializer, so a record built without setting this holds 0 rather than
    /// CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; init; }
    public required string Role { get; init; }
    public required string CatalogUri { get; init; }
    public required string CatalogSigningKeyId { get; init; }
    public long CatalogSequence { get; init; }
    public required string CatalogUnsignedEnvelopeSha256 { get; init; }
    public DateTimeOffset ActivatedAtUtc { get; init; }
    /// <summary>
    /// Required but may be empty; nothing here rejects duplicate package ids.
    /// </summary>
    public required IReadOnlyList<GameAdapterRepositoryV2ActivePackage> Packages { get; init; }
}

internal sealed record GameAdapterRepositoryV2ActivePackage
{
    public required string PackageId { get; init; }
    public required string PublisherId { get; init; }
    public required string SigningKeyId { get; init; }
    public required string PackageVersion { get; init; }
    public long Sequence { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; }
    public required string ArchiveSha256 { get; init; }
    /// <summary>
    /// A long, so archives over 2 GB fit; no range is enforced here.
    /// </summary>
    public long ArchiveLength { get; init; }
    public bool Current { get; init; }
    public bool Listed { get; init; }
    public bool Visible { get; init; }
    public int Order { get; init; }
}
