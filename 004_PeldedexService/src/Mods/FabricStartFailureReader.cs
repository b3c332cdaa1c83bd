using System.Text.RegularExpressions;
using Peldedex.Core.Mods;

namespace Peldedex.Service.Mods;

/// <summary>
/// Reads what Fabric Loader writes when a server fails to start with its mods: the unmet or
/// clashing requirements it lists while resolving the mod set, the mod whose entrypoint threw, and
/// the mod whose mixin could not be applied. Mod ids are matched to the list by slug, then by
/// title.
/// </summary>
internal static class FabricStartFailureReader
{
    // "- Mod 'Sodium' (sodium) 0.5.3 requires version 0.15 or later of fabric-api, which is missing!"
    private static readonly Regex Requirement = new(
        @"Mod '(?<title>[^']+)' \((?<id>[^)]+)\)[^\r\n]*?(requires|is incompatible|conflicts|which is missing)[^\r\n]*",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));

    // "Could not execute entrypoint stage 'main' due to errors, provided by 'mymod' at ..."
    private static readonly Regex Entrypoint = new(
        @"Could not execute entrypoint stage '[^']+' due to errors, provided by '(?<id>[^']+)'",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));

    // "Mixin [mymod.mixins.json:SomeMixin] from mod mymod failed ..." / "Mixin apply for mod mymod failed ..."
    private static readonly Regex Mixin = new(
        @"Mixin (?:\[[^\]]*\] from mod|apply for mod) (?<id>[A-Za-z0-9_.\-]+)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));

    /// <summary>The reasons and the mods they name, or null when the output names no mod.</summary>
    public static ModStartFailureClue? Read(string? logTail, IReadOnlyList<string> crashTails, IReadOnlyList<ModSetEntry> mods)
    {
        var reasons = new List<string>();
        var named = new List<string>();
        foreach (var text in crashTails.Prepend(logTail ?? string.Empty))
        {
            foreach (Match match in Requirement.Matches(text))
            {
                Add(match.Value.Trim().TrimEnd('!', '.') + ".", match.Groups["title"].Value, match.Groups["id"].Value);
            }

            foreach (Match match in Entrypoint.Matches(text))
            {
                var title = TitleOf(match.Groups["id"].Value);
                Add($"{title} failed while the server started.", title, match.Groups["id"].Value);
            }

            foreach (Match match in Mixin.Matches(text))
            {
                var title = TitleOf(match.Groups["id"].Value);
                Add($"{title} could not change the game's code (a mixin failed).", title, match.Groups["id"].Value);
            }
        }

        return reasons.Count == 0 ? null : new ModStartFailureClue(reasons, named);

        void Add(string reason, string title, string id)
        {
            if (!reasons.Contains(reason, StringComparer.Ordinal))
            {
                reasons.Add(reason);
            }

            var name = Find(id)?.Title ?? title;
            if (!named.Contains(name, StringComparer.Ordinal))
            {
                named.Add(name);
            }
        }

        string TitleOf(string id) => Find(id)?.Title ?? id;

        ModSetEntry? Find(string id) =>
            mods.FirstOrDefault(mod => string.Equals(mod.Slug, id, StringComparison.OrdinalIgnoreCase))
            ?? mods.FirstOrDefault(mod => string.Equals(mod.Title, id, StringComparison.OrdinalIgnoreCase));
    }
}
