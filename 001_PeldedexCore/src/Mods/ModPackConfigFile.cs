/*
 * Immutable record that identifies one file by its relative path, root index, SHA-512 hash and
 * byte size.
 */
namespace Peldedex.Core.Mods;

public sealed record ModPackConfigFile
{
    public required string RelativePath { get; init; }
    public int ConfigRootIndex { get; init; }
    public required string Sha512 { get; init; }
    public long Size { get; init; }
}
