using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// What this Peldedex runs on at startup for its router notes (RFC 0007 §8.1): the
/// definitions built into the drivers (the last revision each driver shipped with), and
/// — checked with <see cref="Replaces"/> against that built-in revision, nothing replaced
/// under it — verified definitions from a signed catalogue.
/// </summary>
public sealed class RouterDefinitionSet
{
    /// <summary>
    /// Resource names are this prefix, the router identifier and ".json", for example
    /// Peldedex.RouterDefinitions.upnp-igd.json. Renaming a resource or a key in KnownRouters makes
    /// loading throw.
    /// </summary>
    private const string ResourcePrefix = "Peldedex.RouterDefinitions.";

    private readonly IReadOnlyDictionary<string, RouterDefinition> definitions;

    private RouterDefinitionSet(IReadOnlyDictionary<string, RouterDefinition> definitions) => this.definitions = definitions;

    /// <summary>
    /// The definitions the drivers shipped: parsed from the embedded resources and
    /// checked against <c>RouterDefinitionCodec.KnownRouters</c> on first use. Parsed once.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, RouterDefinition>> BuiltInDefinitions = new(LoadBuiltIn);

    /// <summary>The shipped definitions, by router — what this Peldedex answers with while no newer definition is verified.</summary>
    public static RouterDefinitionSet BuiltIn { get; } = new(BuiltInDefinitions.Value);

    /// <summary>The shipped definitions, by router.</summary>
    public static IReadOnlyDictionary<string, RouterDefinition> BuiltInById => BuiltInDefinitions.Value;

    /// <summary>
    /// The bytes of one shipped definition document, unchanged.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No built-in definition exists with that identifier.</exception>
    public static byte[] BuiltInBytes(string routerId)
    {
        using Stream stream = typeof(RouterDefinitionSet).Assembly.GetManifestResourceStream(ResourcePrefix + routerId + ".json")
            ?? throw new KeyNotFoundException("No built-in router definition exists for " + routerId + ".");
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        // ToArray returns a new array on every call, so a caller may change the bytes without
        // affecting later calls.
        return copy.ToArray();
    }

    /// <summary>
    /// The safe startup combination: verified definitions may raise a router's revision
    /// over the built-in one; built-in behaviour is never unset (RFC 0007 §8.1).
    /// </summary>
    public static RouterDefinitionSet Combine(IEnumerable<RouterDefinition> verifiedCatalog, Version peldedex)
    {
        ArgumentNullException.ThrowIfNull(verifiedCatalog);
        // Starting from a copy of the built-in map keeps every known router present and leaves
        // BuiltIn unchanged. The catalogue can only replace entries, never remove them.
        var chosen = new Dictionary<string, RouterDefinition>(BuiltInDefinitions.Value, StringComparer.Ordinal);
        // Each candidate is compared against what earlier candidates already put in place, so the
        // highest usable revision wins whatever the order: revisions 3 then 2 keep 3, and 2 then 3
        // end on 3. Between two candidates with the same revision, the first one stays.
        foreach (var candidate in verifiedCatalog)
        {
            if (Replaces(candidate, chosen, peldedex))
            {
                chosen[candidate.RouterId] = candidate;
            }
        }
        return new RouterDefinitionSet(chosen);
    }

    /// <summary>Whether a verified, already-signature-checked candidate may replace what Peldedex currently holds for its router.</summary>
    public static bool Replaces(
        RouterDefinition candidate,
        IReadOnlyDictionary<string, RouterDefinition> inForce,
        Version peldedex)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        try
        {
            // A candidate that fails validation is skipped rather than thrown, so one bad entry
            // does not stop Combine.
            RouterDefinitionCodec.Validate(candidate);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        // Retired routers have no built-in entry, so the first condition keeps them out even
        // though Validate accepts them. The revision must be strictly higher, and an equal
        // revision never replaces.
        return inForce.TryGetValue(candidate.RouterId, out var current)
            && candidate.Revision > current.Revision
            && RouterDefinitionCodec.IsUsableBy(candidate, peldedex);
    }

    /// <summary>The definition this Peldedex would answer with for one router.</summary>
    /// <exception cref="KeyNotFoundException">No definition exists with that identifier.</exception>
    public RouterDefinition For(string routerId)
        => definitions.TryGetValue(routerId, out var definition)
            ? definition
            : throw new KeyNotFoundException("No router definition exists for " + routerId + ".");

    /// <summary>Every router this Peldedex has a definition for.</summary>
    public IReadOnlyCollection<RouterDefinition> All => definitions.Values.ToArray();

    private static IReadOnlyDictionary<string, RouterDefinition> LoadBuiltIn()
    {
        var definitions = new Dictionary<string, RouterDefinition>(StringComparer.Ordinal);
        // Only known routers are loaded, and each needs an embedded resource that Parse accepts;
        // otherwise loading throws and no partial set is kept. BuiltIn reads this during type
        // initialization, so such a failure surfaces as a TypeInitializationException on first use
        // of the type.
        foreach (var identifier in RouterDefinitionCodec.KnownRouters.Keys)
        {
            var definition = RouterDefinitionCodec.Parse(BuiltInBytes(identifier));
            // Without this check, a resource stored under one identifier but naming another would
            // put two entries in the set for the same router.
            if (definition.RouterId != identifier)
            {
                throw new InvalidDataException("The built-in router definition for " + identifier + " names another router.");
            }

            definitions[identifier] = definition;
        }

        return definitions;
    }
}

/// <summary>
/// The Router Definitions document a signed catalogue carries (RFC 0007 §5.3) — pure data,
/// signed and verified as the rest of the catalogue is (<c>CatalogSignature</c>).
/// </summary>
public sealed record RouterDefinitionsV1
{
    /// <summary>The catalogue counter the publisher gave this catalogue.</summary>
    public long CatalogSequence { get; init; }

    /// <summary>
    /// The SHA-256 of the unsigned catalogue this catalogue's signature signed.
    /// </summary>
    public required string CatalogUnsignedEnvelopeSha256 { get; init; }

    /// <summary>The router definitions — at most one per router; empty while nothing is published.</summary>
    public required IReadOnlyList<RouterDefinition> Definitions { get; init; }
}

/// <summary>
/// A Router Definitions document the catalogue's signature vouched for.
/// </summary>
public sealed record VerifiedRouterDefinitionsV1
{
    /// <summary>What the signed document says.</summary>
    public required RouterDefinitionsV1 Document { get; init; }

    /// <summary>The signing key's identifier the catalogue's signature verified under.</summary>
    public required string SigningKeyId { get; init; }
}
