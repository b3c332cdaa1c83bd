/*
 * Persists the main window placement as JSON at DataDirectory/State/Desktop/main-window.json.
 * Loading and saving both swallow the listed I/O and JSON exceptions and give up quietly. Both
 * directions run DesktopWindowPlacementRules.IsValid, so only placements Decide would accept are
 * stored or returned. Before reading or writing, the target path is checked under RootDirectory
 * and refused if that check reports anything but a plain path.
 */
using System;
using System.IO;
using System.Security;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

/// <summary>Stores non-authoritative presentation-only window placement metadata.</summary>
internal sealed class DesktopWindowPlacementStore
{
    /// <summary>
    /// The 16 KiB cap is checked from the file length before any bytes are read.
    /// </summary>
    private const int MaximumFileBytes = 16 * 1024;
    private readonly string _rootDirectory;
    private readonly string _directory;
    private readonly string _path;

    internal DesktopWindowPlacementStore(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _rootDirectory = paths.RootDirectory;
        _directory = Path.Combine(paths.DataDirectory, "State", "Desktop");
        _path = Path.Combine(_directory, "main-window.json");
    }

    /// <summary>
    /// Reads the saved placement; a missing, oversized, linked, unreadable or invalid file gives
    /// null, so the window keeps its default placement.
    /// </summary>
    internal DesktopWindowPlacement? LoadBestEffort()
    {
        try
        {
            var file = new FileInfo(_path);
            // Returning null here sends Decide down the default-centred path.
            if (!file.Exists || file.Length > MaximumFileBytes || HasReparsePoint(_rootDirectory, _path))
            {
                return null;
            }

            // A JSON literal null deserializes to null, which IsValid rejects.
            var placement = JsonSerializer.Deserialize<DesktopWindowPlacement>(File.ReadAllBytes(_path));
            return DesktopWindowPlacementRules.IsValid(placement) ? placement : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SecurityException or ArgumentException or NotSupportedException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Attempts an atomic validated save, ignoring file system failures.</summary>
    internal void SaveBestEffort(DesktopWindowPlacement placement)
    {
        // Invalid placements are dropped silently, and any existing file is left unchanged.
        if (!DesktopWindowPlacementRules.IsValid(placement))
        {
            return;
        }

        try
        {
            // The directory is created before the check so the walk covers the directories the
            // write will use.
            Directory.CreateDirectory(_directory);
            if (HasReparsePoint(_rootDirectory, _path))
            {
                return;
            }

            AtomicFile.WriteJson(_path, placement, options: new AtomicFileOptions { ReparsePointRoot = _rootDirectory });
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SecurityException or ArgumentException or NotSupportedException)
        {
        }
    }

    private static bool HasReparsePoint(string root, string path)
    {
        // Any result other than PathCheck.Plain counts as unsafe, so both load and save refuse
        // that path.
        return PathSafety.CheckUnderRoot(root, path, ReparseWalk.SkipMissing, null) != PathCheck.Plain;
    }
}
