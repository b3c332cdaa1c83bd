/*
 * Immutable record pairing a string id with a title and a description.
 */
namespace Peldedex.Core.Edition;

public sealed record HeldBackFeature(string Id, string Title, string Description);
