using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>A reverified owned launch value without its exact manifest declaration.</summary>
internal readonly record struct GameAdapterFlatOwnedValue(
    string Key,
    string Literal,
    GameAdapterDocumentValueKind Kind);
