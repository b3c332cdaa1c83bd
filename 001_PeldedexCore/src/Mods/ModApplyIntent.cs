using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Mods;

/// <summary>
/// The crash sentinel written before mutating a server and withdrawn as soon as the
/// mutation resolves either way.
/// </summary>
public sealed record ModApplyIntent
{
    /// <summary>The <c>ModChangeRecord.Id</c> of the in-flight change.</summary>
    public required string ChangeId { get; init; }

    /// <summary>The restore point captured just before the mutation.</summary>
    public required string RestorePointId { get; init; }

    /// <summary>
    /// The last stage reached, as a crude human breadcrumb - deliberately not a
    /// precise resume point.
    /// </summary>
    public ModApplyStage Stage { get; init; }

    /// <summary>
    /// When the sentinel was last written (UTC). It is not required, so an intent built without it
    /// holds default(DateTimeOffset) instead of failing.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; }
}
