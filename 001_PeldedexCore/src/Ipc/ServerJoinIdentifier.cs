using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Live server join target as a typed identifier: its kind, a presentation label and the value.
/// </summary>
public sealed record ServerJoinIdentifier(
    GameAdapterConnectionIdentifierKind Kind,
    string Label,
    string Value);
