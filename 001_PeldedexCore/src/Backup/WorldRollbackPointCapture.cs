/*
 * Records for world rollback points: a versioned manifest of captured files, a summary with file
 * count and byte total, and a capture result pairing an outcome with a point that may be null.
 */
namespace Peldedex.Core.Backup;

public sealed record WorldRollbackPointManifest
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Defaults to CurrentSchemaVersion, 1, unless an object initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string PointId { get; init; }
    public Guid ProfileId { get; init; }
    public DateTimeOffset CapturedAtUtc { get; init; }
    public required IReadOnlyList<WorldRollbackPointFile> Files { get; init; }
}

public sealed record WorldRollbackPoint(
    string PointId,
    DateTimeOffset CapturedAtUtc,
    int FileCount,
    long Bytes);

public sealed record WorldRollbackCaptureResult(
    WorldRollbackCaptureOutcome Outcome,
    WorldRollbackPoint? Point);
