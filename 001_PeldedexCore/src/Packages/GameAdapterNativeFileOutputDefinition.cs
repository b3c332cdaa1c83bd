/*
 * Immutable record naming the relative paths for output and error files.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterNativeFileOutputDefinition
{
    public required string OutputRelativePath { get; init; }
    public required string ErrorRelativePath { get; init; }
    /// <summary>
    /// Defaults to 3 when it is not set.
    /// </summary>
    public int RetainedFileCount { get; init; } = 3;
}
