/*
 * Reports the service's version, pipe schema version, accepted range of client contract revisions,
 * portable root path and instance identifier.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Ipc;

public sealed record PipeCompatibilityResult
{
    public required string ServiceVersion { get; init; }

    public int PipeSchemaVersion { get; init; }

    public int MinimumClientContractRevision { get; init; }

    public int MaximumClientContractRevision { get; init; }

    public required string ServicePortableRootPath { get; init; }

    /// <summary>
    /// This member is not required, so it stays Guid.Empty when an initializer omits it.
    /// </summary>
    public Guid ServiceInstanceId { get; init; }
}
