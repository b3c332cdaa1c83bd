namespace Peldedex.Core.Packages;

/// <summary>
/// One adapter string key, shared by every value that interpolates one.
/// </summary>
public static class GameAdapterFlatKeyValueSyntax
{
    public const int MaximumKeyLength = 128;

    /// <summary>
    /// True only for 1 to 128 ASCII letters, digits, underscores, dots or hyphens. Null and empty
    /// strings are never keys.
    /// </summary>
    public static bool IsKey(string? value) =>
        value is { Length: > 0 and <= MaximumKeyLength } &&
        value.All(character =>
            (character is >= 'A' and <= 'Z') ||
            (character is >= 'a' and <= 'z') ||
            (character is >= '0' and <= '9') ||
            character is '_' or '.' or '-');
}
