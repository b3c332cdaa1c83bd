/*
 * Package size in bytes, or null, with its source; Unavailable has neither.
 */
namespace Peldedex.Desktop;

internal readonly record struct GamePackageSizeResult(
    long? SizeBytes,
    GamePackageSizeSource Source)
{
    internal static GamePackageSizeResult Unavailable { get; } = new(
        null,
        GamePackageSizeSource.Unavailable);
}
