/*
 * Fixed game package ids; as constants they are compiled into callers, so changing one means
 * rebuilding those callers.
 */
namespace Peldedex.Core.Packages;

public static class ReviewedGamePackageIds
{
    public const string CoreKeeper = "core-keeper";
    public const string WindRose = "windrose";
    public const string Valheim = "valheim";
    public const string Icarus = "icarus";
}
