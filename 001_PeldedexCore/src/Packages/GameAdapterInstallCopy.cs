/*
 * Maps a package manifest to and from a numbered server copy by rewriting strings in its JSON
 * form. ForCopy serializes the manifest and moves every string equal to the declared install
 * directory, or starting with it and a slash, onto the copy's directory. It then deserializes the
 * result. ToDeclared reverses this when TryParse finds a copy suffix. PathsInsideInstallDirectory
 * uses the same serialization to list relative paths under the install directory.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldedex.Core.Packages;

/// <summary>
/// Several servers of one game run in separate copies of the adapter's
/// distribution. A copy's folder is its declared install directory plus
/// <c>.server2</c> through <c>.server16</c> — fixed, so two copies can never
/// collide by name, fifteen of them, and a copy's own declared install
/// directory says which copy it is.
/// </summary>
public static class GameAdapterInstallCopy
{
    const string Marker = ".server";
    public const int FirstCopy = 2;
    public const int LastCopy = 16;

    public static bool IsCopyNumber(int copy) => copy >= FirstCopy && copy <= LastCopy;

    public static string DirectoryFor(string declaredInstallDirectory, int copy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(declaredInstallDirectory);
        if (!IsCopyNumber(copy))
        {
            throw new ArgumentOutOfRangeException(nameof(copy));
        }
        // For example, "games/cs" and copy 3 give "games/cs.server3".
        return declaredInstallDirectory + Marker + copy.ToString(CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string? installDirectory, out string declaredInstallDirectory, out int copy)
    {
        declaredInstallDirectory = string.Empty;
        copy = 0;
        // The last ".server" occurrence is used, and it must not be at the very start. A name with
        // no ".server" also fails, because LastIndexOf returns -1.
        if (installDirectory is null ||
            (int?)installDirectory.LastIndexOf(Marker, StringComparison.Ordinal) is not { } index || index <= 0)
        {
            return false;
        }

        var digits = installDirectory.AsSpan(index + Marker.Length);
        // The suffix must be one or two digits with no leading zero and within 2 to 16. ".server7"
        // and ".server16" parse, while ".server1", ".server02", ".server17" and ".server3x" do
        // not. A suffix followed by more path, such as ".server3/bin", is too long and fails.
        if (digits.Length is < 1 or > 2 || digits[0] == '0' ||
            !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ||
            !IsCopyNumber(number))
        {
            return false;
        }

        // The declared directory is everything before the marker, so "games/cs.server3" yields
        // "games/cs" and 3.
        declaredInstallDirectory = installDirectory[..index];
        copy = number;
        return true;
    }

    /// <summary>
    /// The adapter's installed form as one copy sees it: its own folder, with
    /// every archive path under the declared folder moved there with it.
    /// </summary>
    public static GameAdapterPackageV2Manifest ForCopy(GameAdapterPackageV2Manifest manifest, int copy)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var declared = manifest.Distribution.InstallDirectoryRelativePath;
        // A manifest that already carries a copy suffix is refused, so "games/cs.server2" can
        // never become "games/cs.server2.server3".
        if (TryParse(declared, out _, out _))
        {
            throw new InvalidDataException("A server copy is made from the package's declared install directory only.");
        }
        return Redirect(manifest, declared, DirectoryFor(declared, copy));
    }

    /// <summary>
    /// A copy's manifest as the package declared it.
    /// </summary>
    public static GameAdapterPackageV2Manifest ToDeclared(GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A manifest with no copy suffix, or with a null Distribution or install directory, is
        // returned unchanged.
        var installDirectory = manifest.Distribution?.InstallDirectoryRelativePath;
        return TryParse(installDirectory, out var declared, out _)
            ? Redirect(manifest, installDirectory!, declared)
            : manifest;
    }

    /// <summary>Every archive path inside the install directory that the package writes.</summary>
    internal static IReadOnlyList<string> PathsInsideInstallDirectory(GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only strings beginning with the install directory followed by a slash are collected, and
        // the bare directory itself is not listed.
        var prefix = manifest.Distribution.InstallDirectoryRelativePath + "/";
        var found = new List<string>();
        Collect(JsonSerializer.SerializeToNode(manifest, RedirectJson), prefix, found);
        return found;
    }

    /// <summary>
    /// Disallow makes deserializing the rewritten JSON throw on any property the manifest type does
    /// not map. Enums are written by name, so they survive the round trip.
    /// </summary>
    static readonly JsonSerializerOptions RedirectJson = new()
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    static GameAdapterPackageV2Manifest Redirect(
        GameAdapterPackageV2Manifest manifest, string from, string to)
    {
        var node = JsonSerializer.SerializeToNode(manifest, RedirectJson)
            ?? throw new InvalidDataException("The adapter manifest could not be redirected.");
        // Every string in the whole tree is rewritten, not only the install directory field. Any
        // other string equal to the directory or under it moves too.
        RedirectStrings(node, from, to);
        return JsonSerializer.Deserialize<GameAdapterPackageV2Manifest>(node, RedirectJson)
            ?? throw new InvalidDataException("The redirected adapter manifest is empty.");
    }

    /// <summary>Moves every string at or under <paramref name="from"/> onto <paramref name="to"/>.</summary>
    static void RedirectStrings(JsonNode node, string from, string to)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to an array first because moved values are assigned back into the
            // same object during the loop.
            foreach (var key in obj.Select(pair => pair.Key).ToArray())
            {
                // A string that moves is replaced and not visited further. Other values, objects
                // and arrays are visited recursively, and null members are skipped.
                if (obj[key] is JsonValue value && Moved(value, from, to) is { } moved)
                {
                    obj[key] = moved;
                    continue;
                }
                if (obj[key] is { } child)
                {
                    RedirectStrings(child, from, to);
                }
            }
            return;
        }

        if (node is JsonArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue value && Moved(value, from, to) is { } moved)
                {
                    array[i] = moved;
                    continue;
                }
                if (array[i] is { } child)
                {
                    RedirectStrings(child, from, to);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for non-string values and for strings that do not move, which tells the caller
    /// to leave them in place.
    /// </summary>
    static JsonNode? Moved(JsonValue value, string from, string to)
    {
        if (value.GetValueKind() != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetValue<string>();
        if (string.Equals(text, from, StringComparison.Ordinal))
        {
            return JsonValue.Create(to);
        }
        // The slash is required, so "games/cs2/x" stays put when from is "games/cs". With to set
        // to "games/cs.server3", "games/cs/bin/a.exe" becomes "games/cs.server3/bin/a.exe".
        return text.StartsWith(from + "/", StringComparison.Ordinal)
            ? JsonValue.Create(string.Concat(to.AsSpan(), text.AsSpan(from.Length)))
            : null;
    }

    static void Collect(JsonNode? node, string prefix, List<string> found)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj)
                {
                    Collect(pair.Value, prefix, found);
                }
                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    Collect(item, prefix, found);
                }
                break;
            // The text must be longer than the prefix, and trailing slashes are trimmed, so
            // "games/cs/maps/" under "games/cs/" is recorded as "maps". Repeated strings are added
            // each time they occur.
            case JsonValue value when value.GetValueKind() == JsonValueKind.String &&
                                      value.GetValue<string>() is { } text &&
                                      text.StartsWith(prefix, StringComparison.Ordinal) &&
                                      text.Length > prefix.Length:
                found.Add(text[prefix.Length..].TrimEnd('/'));
                break;
        }
    }
}
