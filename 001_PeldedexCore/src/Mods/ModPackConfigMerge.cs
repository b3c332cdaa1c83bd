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
            ModConfigChoice? value2 = null;
            if (action == ModConfigMergeAction.Conflict && choices is not null && choices.TryGetValue(key, out var value3))
            {
                value2 = value3;
                // Any answer other than TakeNew keeps the user's file. The answer is kept on the
                // row.
                action = ((value3 != ModConfigChoice.TakeNew) ? ModConfigMergeAction.KeepMine : ModConfigMergeAction.TakeNew);
            }
            items.Add(new ModConfigMergeItem(key, after.ConfigRootIndex, after.RelativePath, action, after, value2));
        }
        foreach (var item in from pair in oldIndex
            where !newIndex.ContainsKey(pair.Key)
            select pair)
        {
            var (text, before2) = item;
            // A dropped file is listed only if it is still on disk. It is removed only when
            // untouched; an edited one is kept with no new default.
            if (diskSha512.TryGetValue(text, out var value4) && value4 != null)
            {
                items.Add(new ModConfigMergeItem(text, before2.ConfigRootIndex, before2.RelativePath, ((!(value4 == before2.Sha512)) ? ModConfigMergeAction.KeepMine : ModConfigMergeAction.Remove), null, null));
            }
        }
        return items.OrderBy(item => item.Key, System.StringComparer.Ordinal).ToArray();
    }

    /// <summary>One-line summary of a plan.</summary>
    public static string Describe(IReadOnlyList<ModConfigMergeItem> items)
    {
        var num = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.TakeNew);
        // Requiring NewDefault leaves kept dropped files out of the count. Remove rows are
        // never summarised.
        var num2 = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.KeepMine && item.NewDefault != null);
        var num3 = items.Count((ModConfigMergeItem item) => item.Action == ModConfigMergeAction.Conflict);
        var list = new List<string>();
        if (num > 0)
        {
            list.Add($"{num} config file(s) take the pack's new defaults");
        }
        if (num2 > 0)
        {
            list.Add($"{num2} keep your edits");
        }
        if (num3 > 0)
        {
            list.Add($"{num3} need your choice");
        }
        if (list.Count == 0)
        {
            return "No config changes.";
        }
        return string.Join("; ", list) + ".";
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
        var dictionary = new Dictionary<string, ModPackConfigFile>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var text = KeyOf(file.ConfigRootIndex, file.RelativePath);
            if (!dictionary.TryAdd(text, file))
            {
                throw new System.IO.InvalidDataException("Two installed packs both ship " +
                    file.RelativePath + ".");
            }
        }
        return dictionary;
    }
}
