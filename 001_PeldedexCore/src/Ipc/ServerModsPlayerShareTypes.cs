/*
 * Immutable records describing a server's mods for players: required and optional mods,
 * server-only names, share-link state, a request to change sharing, and a built client pack's file
 * bytes.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record ServerPlayerModsItem(
    GameAdapterModPlayerDownloads Delivery,
    string Summary,
    IReadOnlyList<ServerModItem> Required,
    IReadOnlyList<ServerModItem> Optional,
    IReadOnlyList<string> ServerOnly,
    string CollectionUrl,
    bool CanSaveClientPack,
    ServerPlayerShareItem Share);
public sealed record ServerPlayerShareItem(bool Enabled, string? Url, string? UnavailableReason);
/// <summary>
/// NewLink is false unless the caller sets it.
/// </summary>
public sealed record SaveServerModPlayerSharePayload(Guid ProfileId, bool Enabled, bool NewLink = false);
public sealed record ServerModClientPackResult(Guid ProfileId, string FileName, byte[] Content, int ModCount);
