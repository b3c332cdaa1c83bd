/*
 * Keeps pop-out window placements in one JSON file under the data root, keyed by view key. Load
 * reads and checks the whole file on every call. Save reads the file, replaces the key, caps the
 * map at 64 entries and writes it back through AtomicFile. A failure while reading yields an empty
 * map, and failures while saving are swallowed, so placement problems never interrupt opening or
 * closing a window.
 */
using System.Windows;
using System.Collections.Generic;
using Peldedex.Core.Paths;
using System.IO;
using System.Text.Json;
using System.Linq;
using System;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.IO;

namespace Peldedex.Desktop;

/// <summary>
/// Persists only explicit, key-bounded native-window geometry.
/// </summary>
internal sealed class PopOutPlacementStore(PeldedexPaths paths)
{
    private string FilePath => paths.ResolveRootRelative(
        "Data/State/Desktop/pop-out-windows.json");
    internal DesktopWindowPlacement? Load(string key) =>
        Read().GetValueOrDefault(key);
    private Dictionary<string, DesktopWindowPlacement> Read()
    {
        try
        {
            // The stored file is untrusted: reject unplain paths and oversized or invalid content.
            OwnedArtifactRetention.EnsurePlainPath(
                paths.RootDirectory, FilePath);
            // A missing file, or one larger than 64 KiB, reads as empty.
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > 65_536)
                return new();
            var data = JsonSerializer.Deserialize<
                Dictionary<string, DesktopWindowPlacement>>(File.ReadAllText(FilePath));
            // A single bad entry discards the whole file. For example, 65 entries, or a key
            // containing an uppercase letter, both give an empty map.
            return data is { Count: <= 64 } &&
                data.All(pair => ValidKey(pair.Key) &&
                    DesktopWindowPlacementRules.IsValid(pair.Value))
                ? data : new();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                InvalidDataException or JsonException)
        {
            return new();
        }
    }
    internal void Save(string key, DesktopWindowPlacement value)
    {
        // An invalid key or geometry is dropped without writing.
        if (!ValidKey(key) || !DesktopWindowPlacementRules.IsValid(value)) return;
        try
        {
            OwnedArtifactRetention.EnsurePlainPath(
                paths.RootDirectory, FilePath);
            var data = Read();
            data.Remove(key);
            data[key] = value;
            // Read rejects more than 64 entries and at most one key is new, so this trims at most
            // one entry, taken in the dictionary's enumeration order.
            data = data.TakeLast(64).ToDictionary(pair => pair.Key, pair => pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Passes the data root as ReparsePointRoot so the write is checked against the same
            // root as EnsurePlainPath.
            AtomicFile.WriteJson(FilePath, data, null,
                new AtomicFileOptions { ReparsePointRoot = paths.RootDirectory });
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }
    /// <summary>
    /// Accepts 1 to 80 characters, each a lowercase ASCII letter, a digit or a hyphen. For example,
    /// "section" passes and "Section" fails.
    /// </summary>
    private static bool ValidKey(string key) =>
        key.Length is > 0 and <= 80 &&
        key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
