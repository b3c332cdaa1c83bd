using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Core.Mods;

/// <summary>One config file's decision in a merge plan. Files that are new in the pack
/// and files the pack no longer ships both fit this shape.</summary>
public sealed record ModConfigMergeItem(
    string Key,
    int ConfigRootIndex,
    string RelativePath,
    ModConfigMergeAction Action,
    ModPackConfigFile? NewDefault,
    ModConfigChoice? Choice);

/// <summary>Three-way merge of two pack versions' config defaults.
/// The disk hash is the classifier: a file the user never edited is identified
/// by content, not by where it came from.</summary>
public static class ModPackConfigMerge
{
    /// <summary>How the installed world and the new pack relate to each other.</summary>
    public static IReadOnlyList<ModConfigMergeItem> Plan(
        IEnumerable<ModPackConfigFile> oldDefaults,
        IEnumerable<ModPackConfigFile> newDefaults,
        IReadOnlyDictionary<string, string> diskSha512,
        IReadOnlyDictionary<string, ModConfigChoice>? choices)
    {
        var oldIndex = Index(oldDefaults);
        var newIndex = Index(newDefaults);
        var items = new List<ModConfigMergeItem>();
        foreach (var (key, after) in newIndex)
        {
            oldIndex.TryGetValue(key, out var before);
            var disk = diskSha512.TryGetValue(key, out var value) ? value : null;
            ModConfigMergeAction action;
            // A missing disk hash means the file is absent, so the new default is written. A disk
            // hash equal to the new default counts as KeepMine because there is nothing to write.
            if (disk is null || disk == after.Sha512)
            {
                action = disk == after.Sha512 ? ModConfigMergeAction.KeepMine : ModConfigMergeAction.TakeNew;
            }
            else if (before is not null && disk == before.Sha512)
            {
                // The disk still matches the old default, so the user never edited it and the new
                // default replaces it safely.
                action = ModConfigMergeAction.TakeNew;
            }
            else if (before is not null && before.Sha512 == after.Sha512)
            {
                // The user edited the file but the pack's default did not change, so the edits
                // survive.
                action = ModConfigMergeAction.KeepMine;
            }
            else
            {
                // Both the user and the pack changed the file, so only the player's answer can
                // settle it.
                action = ModConfigMergeAction.Conflict;
            }
            /* A choice only has an effect on a Conflict row. */
            ModConfigChoice? choice = null;
            if (action == ModConfigMergeAction.Conflict && choices is not null && choices.TryGetValue(key, out var answer))
            {
                choice = answer;
                // Any answer other than TakeNew keeps the user's file. The answer is kept on the
                // row.
                action = ((answer != ModConfigChoice.TakeNew) ? ModConfigMergeAction.KeepMine : ModConfigMergeAction.TakeNew);
            }
            items.Add(new ModConfigMergeItem(key, after.ConfigRootIndex, after.RelativePath, action, after, choice));
        }
        foreach (var item in from pair in oldIndex
            where !newIndex.ContainsKey(pair.Key)
            select pair)
        {
            var (key, before) = item;
            // A dropped file is listed only if it is still on disk. It is removed only when
            // untouched; an edited one is kept with no new default.
            if (diskSha512.TryGetValue(key, out var disk) && disk != null)
            {
                items.Add(new ModConfigMergeItem(key, before.ConfigRootIndex, before.RelativePath, ((!(disk == before.Sha512)) ? ModConfigMergeAction.KeepMine : ModConfigMergeAction.Remove), null, null));
            }
        }
        return items.OrderBy(item => item.Key, System.StringComparer.Ordinal).ToArray();
    }

    /// <summary>One-line summary of a plan.</summary>
    public static string Describe(IReadOnlyList<ModConfigMergeItem> items)
    {
        var takeNewCount = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.TakeNew);
        // Requiring NewDefault leaves kept dropped files out of the count. Remove rows are
        // never summarised.
        var keepMineCount = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.KeepMine && item.NewDefault != null);
        var conflictCount = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.Conflict);
        var parts = new List<string>();
        if (takeNewCount > 0)
        {
            parts.Add($"{takeNewCount} config file(s) take the pack's new defaults");
        }
        if (keepMineCount > 0)
        {
            parts.Add($"{keepMineCount} keep your edits");
        }
        if (conflictCount > 0)
        {
            parts.Add($"{conflictCount} need your choice");
        }
        if (parts.Count == 0)
        {
            return "No config changes.";
        }
        return string.Join("; ", parts) + ".";
    }

    /// <summary>`config_root_index/relative_path`. The root index keeps files
    /// of different config roots apart.</summary>
    public static string KeyOf(int rootIndex, string relativePath)
    {
        return rootIndex.ToString() + "/" + relativePath;
    }

    private static Dictionary<string, ModPackConfigFile> Index(
        IEnumerable<ModPackConfigFile> files)
    {
        // Keys differing only in case collide here and throw. For example, KeyOf(2, "a.toml")
        // gives "2/a.toml".
        var index = new Dictionary<string, ModPackConfigFile>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var key = KeyOf(file.ConfigRootIndex, file.RelativePath);
            if (!index.TryAdd(key, file))
            {
                throw new System.IO.InvalidDataException("Two installed packs both ship " +
                    file.RelativePath + ".");
            }
        }
        return index;
    }
}
