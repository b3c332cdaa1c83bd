/*
 * Defines the data a server mod search returns: one result record holds the profile, the query and
 * a list of item records.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Mods;

namespace Peldedex.Core.Ipc;

/// <summary>
/// UpdatedAtUtc and Notes are optional and default to null.
/// </summary>
public sealed record ServerModSearchItem(
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    ModSideRequirement ClientSide,
    ModSideRequirement ServerSide,
    long Downloads,
    bool Installed,
    bool Staged,
    string CannotAddReason,
    string ProjectUrl,
    DateTimeOffset? UpdatedAtUtc = null,
    IReadOnlyList<string>? Notes = null);

/// <summary>
/// Kind defaults to Mods and CollectionId to null.
/// </summary>
public sealed record ServerModSearchResult(
    Guid ProfileId,
    string Query,
    IReadOnlyList<ServerModSearchItem> Results,
    ServerModSearchKind Kind = ServerModSearchKind.Mods,
    string? CollectionId = null);
