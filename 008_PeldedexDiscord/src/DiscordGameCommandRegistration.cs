/*
 * Builds the table of Discord chat prefixes for game packages and passes help requests on to
 * DiscordCommandHelp. Create drops packages whose ids are not lowercase slugs and merges entries
 * that share an id, so a capability holds only when every entry for that id supports it. Each id
 * yields up to three prefixes. A prefix that matches, ignoring case, prefixes from two different
 * packages is dropped, so no prefix maps to two packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Discord;

/// <summary>
/// One prefix such as "!valheim" mapped to its package id, with the capability flags merged across
/// entries; SupportsMods defaults to false.
/// </summary>
public sealed record DiscordGameCommandRegistration(
    string Prefix,
    string PackageId,
    bool SupportsBackup,
    bool SupportsUpdate,
    bool SupportsMods = false);

public static class DiscordGameCommandRegistry
{
    public static IReadOnlyList<DiscordGameCommandRegistration> Create(
        IEnumerable<DiscordGameCommandPackage> packages)
    {
        return Array.AsReadOnly(packages
            .Where(package => IsPackageId(package.PackageId))
            .GroupBy(package => package.PackageId, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .SelectMany(group =>
            {
                // The aliases are the id, the id with its hyphens removed, and the text before its
                // first hyphen: "wind-rose" gives "wind-rose", "windrose" and "wind", while
                // "valheim" gives three equal strings that Distinct reduces to one.
                var aliases = new[] { group.Key, group.Key.Replace("-", "", StringComparison.Ordinal), group.Key.Split('-')[0] }.Distinct(StringComparer.Ordinal);
                return aliases.Select(alias => new DiscordGameCommandRegistration(
                    "!" + alias,
                    group.Key,
                    group.All(package => package.SupportsBackup),
                    group.All(package => package.SupportsUpdate),
                    group.All(package => package.SupportsMods)));
            })
            .GroupBy(item => item.Prefix, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(item => item.PackageId).Distinct(StringComparer.Ordinal).Count() == 1)
            .Select(group => group.First())
            .OrderBy(item => item.Prefix, StringComparer.Ordinal)
            .ToArray());
    }

    public static string Help(
        DiscordCommand command,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        return DiscordCommandHelp.Reply(command, managerPrefix, registrations);
    }

    private static bool IsPackageId(string? value)
    {
        // Accepts 1 to 64 characters that start with a lowercase ASCII letter and do not end in a
        // hyphen, so "icarus" passes and "Icarus" and "wind-" fail.
        if (string.IsNullOrEmpty(value) || value.Length > 64 || value[0] is < 'a' or > 'z' || value[^1] == '-')
        {
            return false;
        }

        return value.All(character =>
            character is >= 'a' and <= 'z'
            or >= '0' and <= '9'
            or '-');
    }
}
