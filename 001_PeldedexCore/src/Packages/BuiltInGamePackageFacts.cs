namespace Peldedex.Core.Packages;

/// <summary>
/// The game packages that ship with Peldedex itself, by package id.
/// </summary>
public static partial class BuiltInGamePackageFacts
{
    private static readonly IReadOnlyDictionary<string, string> DisplayNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["core-keeper"] = "Core Keeper",
        ["windrose"] = "WindRose",
        ["valheim"] = "Valheim",
        ["icarus"] = "Icarus"
    };

    public static bool IsKnown(string? packageId) => packageId is not null && DisplayNames.ContainsKey(packageId);

    public static string GetDisplayName(string packageId) => DisplayNames[packageId];
}
