/*
 * Defines immutable records passed over IPC: a snapshot of Steam console output, an update-all
 * request and its result, and a Workshop map search request with its results. The records only
 * carry data, and the size limits declared here are not checked by these types.
 */
namespace Peldedex.Core.Ipc;
using System;
using System.Collections.Generic;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;

public sealed record SteamConsoleResult
{
    public const int MaximumLines = 250;
    public const int MaximumOperationBytes = 64 * 1024;
    public const int MaximumKeptLines = 1_000;
    public const int MaximumLineLength = 512;

    public bool Available { get; init; }
    public Guid SessionId { get; init; }
    public bool Running { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? EndedAtUtc { get; init; }
    public long FirstSequence { get; init; }
    public long LastSequence { get; init; }
    /// <summary>
    /// Initialised to an empty array, so Lines is non-null unless a caller sets null explicitly.
    /// </summary>
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Every read returns one shared instance with Available and Running false, SessionId
    /// Guid.Empty, both sequences zero and no lines.
    /// </summary>
    public static SteamConsoleResult Unavailable { get; } = new();
}

public sealed record UpdateAllPayload(
    bool RemotePortal,
    IReadOnlyList<Guid> GamePackages,
    IReadOnlyList<Guid> GameServers)
{
    /// <summary>
    /// Only declared here; the constructor does not check the list lengths against it.
    /// </summary>
    public const int MaximumItems = 64;
}
public sealed record UpdateAllResult(bool Started, bool AlreadyRunning, int Count, string Message);

/// <summary>
/// With Sort defaulting to relevance and Tag and Reference to null, only a profile and a query are
/// needed.
/// </summary>
public sealed record FindWorkshopMapsPayload(
    Guid ProfileId,
    string Query,
    ModSearchSort Sort = ModSearchSort.Relevance,
    string? Tag = null,
    string? Reference = null);

public sealed record WorkshopMapItem(string Id, string Title, string Summary,
    DateTimeOffset? UpdatedAtUtc);

public sealed record WorkshopMapSearchResult(
    Guid ProfileId,
    IReadOnlyList<WorkshopMapItem> Items,
    IReadOnlyList<string> Tags);
