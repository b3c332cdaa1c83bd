/*
 * Holds a game adapter's first-run settings as an immutable record with value equality.
 */
using System.Collections.Generic;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterFirstRunDefinition
{
    public GameAdapterFirstRunProviderKind Provider { get; init; }
    /// <summary>
    /// Must be set in every object initializer; the other properties default to zero or false.
    /// </summary>
    public required IReadOnlyList<string> CompletionProbeIds { get; init; }
    public int TimeoutSeconds { get; init; }
    public bool StopAfterCompletion { get; init; }
}
