/*
 * Byte size or null plus its source; Unavailable means unknown size.
 */
namespace Peldedex.Desktop;

readonly record struct GamePackageSizeResult(long? SizeBytes, GamePackageSizeSource Source)
{
    internal static GamePackageSizeResult Unavailable { get; } = new(null, GamePackageSizeSource.Unavailable);
}
