/*
 * Keeps pop-out window placements in one JSON file under the data root, keyed by view key and
 * capped at 64 entries. Reading accepts the file only when it is small enough and every key and
 * placement passes validation; otherwise it yields an empty map. Save writes the new map to a
 * uniquely named temporary file and then moves it over the target. The finally block removes any
 * leftover temporary file, and I/O failures are swallowed.
 */
using System.IO;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using IoPath = System.IO.Path;

namespace Peldedex.Desktop;

internal sealed class PopOutPlacementStore
{
    private readonly PeldedexPaths _paths;

    public PopOutPlacementStore(PeldedexPaths paths) => _paths = paths;

    private string FilePath => _paths.ResolveRootRelative(
        "Data/State/Desktop/pop-out-windows.json");

    internal DesktopWindowPlacement? Load(string key)
    {
        return Read().GetValueOrDefault(key);
    }

    private Dictionary<string, DesktopWindowPlacement> Read()
    {
        try
        {
            OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, FilePath);
            // A missing file, or one larger than 64 KiB, reads as empty.
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > 64 * 1024)
                return new();
            Dictionary<string, DesktopWindowPlacement>? values = JsonSerializer.Deserialize<Dictionary<string, DesktopWindowPlacement>>(
                File.ReadAllText(FilePath));
            // A single bad entry, or more than 64 entries, discards everything that was read.
            return values is { Count: <= 64 } && values.All(pair => ValidKey(pair.Key)
                && DesktopWindowPlacementRules.IsValid(pair.Value))
                ? values : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return new();
        }
    }

    internal void Save(string key, DesktopWindowPlacement value)
    {
        if (!ValidKey(key) || !DesktopWindowPlacementRules.IsValid(value)) return;
        // The GUID suffix gives each save its own temporary file, so concurrent saves cannot write
        // into the same one.
        var temporary = FilePath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, FilePath);
            Dictionary<string, DesktopWindowPlacement> values = Read();
            values.Remove(key);
            values[key] = value;
            // Because Read caps the map at 64 and at most one key is new, this trims at most one
            // entry.
            values = values.TakeLast(64).ToDictionary(pair => pair.Key, pair => pair.Value);
            Directory.CreateDirectory(IoPath.GetDirectoryName(FilePath)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(values));
            // The target is replaced only after the new content has been completely written to the
            // temporary file.
            File.Move(temporary, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        finally
        {
            // Removes the temporary file if the move never happened. Errors here are ignored so
            // cleanup cannot change the outcome of the save.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Accepts 1 to 80 characters, each a lowercase ASCII letter, a digit or a hyphen. For example,
    /// "section" passes and "Section" fails.
    /// </summary>
    private static bool ValidKey(string key) => key.Length is > 0 and <= 80
        && key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
