using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Persistence;

/// <summary>
/// The profiles set aside because their signed game package is not on this PC: one JSON list of
/// profile ids, rewritten whole.
/// </summary>
public static class SetAsideServerProfiles
{
    public static string PathOf(PeldedexPaths paths) =>
        Path.Combine(paths.DataDirectory, "State", "Packages", "set-aside-profiles.json");

    /// <summary>The set-aside ids; none when the file does not exist.</summary>
    public static IReadOnlySet<Guid> Read(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string path = PathOf(paths);
        if (!File.Exists(path))
        {
            return new HashSet<Guid>();
        }

        try
        {
            return JsonSerializer.Deserialize<HashSet<Guid>>(File.ReadAllBytes(path), PeldedexJson.Options) ?? [];
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The set-aside server list is invalid.", error);
        }
    }

    public static bool Contains(PeldedexPaths paths, Guid profileId) => Read(paths).Contains(profileId);

    public static void Write(PeldedexPaths paths, IReadOnlySet<Guid> profileIds)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(profileIds);
        string path = PathOf(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteJson(path, profileIds.Order().ToArray(), PeldedexJson.Options);
    }
}

/// <summary>
/// Where each server's saves were last seen, remembered per profile so its saves can still be
/// backed up after the server can no longer run.
/// </summary>
public static class ServerSaveAccessStore
{
    public static string PathOf(PeldedexPaths paths, Guid profileId) =>
        Path.Combine(paths.ServerRuntimeStateDirectory, profileId.ToString("D") + ".save-access.json");

    /// <summary>The remembered save folders, or null when none were remembered.</summary>
    public static IReadOnlyList<string>? Read(PeldedexPaths paths, Guid profileId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string path = PathOf(paths, profileId);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(path), PeldedexJson.Options);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The remembered save folders are invalid.", error);
        }
    }

    public static void Write(PeldedexPaths paths, Guid profileId, IReadOnlyList<string> saveRoots)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(saveRoots);
        string path = PathOf(paths, profileId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteJson(path, saveRoots, PeldedexJson.Options);
    }
}
