/*
 * Data records for a versioned catalog of game adapter packages. A catalog carries its revision
 * fields, the Peldedex version range allowed to use it, and its entries. Each entry names a
 * package by id, publisher, version and sequence, and gives its archive location, byte length and
 * SHA-256 hash, plus Visible and Order values.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Core.Packages;

/// <summary>
/// Sequence and PublishedAt identify a catalog revision; the version bounds say which Peldedex
/// builds may use it.
/// </summary>
public sealed record GameAdapterCatalogV2
{
    public long Sequence { get; init; }
    public DateTimeOffset PublishedAt { get; init; }
    public required string MinimumPeldedexVersion { get; init; }
    public string? MaximumPeldedexVersion { get; init; }
    public required IReadOnlyList<GameAdapterCatalogV2Entry> Entries { get; init; }
}

public sealed record GameAdapterCatalogV2Entry
{
    public required string PackageId { get; init; }
    public required string PublisherId { get; init; }
    public required string PackageVersion { get; init; }
    public long PackageSequence { get; init; }
    public required string PackageUri { get; init; }
    public long ArchiveLength { get; init; }
    public required string ArchiveSha256 { get; init; }
    public bool Visible { get; init; }
    public int Order { get; init; }
}
