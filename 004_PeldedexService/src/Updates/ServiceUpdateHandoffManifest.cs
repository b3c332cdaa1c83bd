using Peldedex.Core.Runtime;

namespace Peldedex.Service.Updates;

// Service-scoped update handoff. It intentionally preserves no command lines,
// only Running identities from the same portable root.
internal sealed record ServiceUpdateHandoffManifest
{
    /// <summary>
    /// ReadAsync rejects any value other than 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string PortableRootPath { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Defaults to empty, so a manifest without servers still holds a list.
    /// </summary>
    public IReadOnlyList<ServerStatus> RunningServers { get; init; } = Array.Empty<ServerStatus>();
}
