using Peldedex.Core.Mods;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Parameters for one server mod search.
/// </summary>
public sealed record SearchServerModsPayload(
    Guid ProfileId,
    string Query,
    ServerModSearchKind Kind = ServerModSearchKind.Mods,
    ModSearchSort Sort = ModSearchSort.Relevance);
