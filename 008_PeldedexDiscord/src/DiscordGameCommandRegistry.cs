/*
 * Turns installed game packages into Discord command prefixes and writes help text from those
 * prefixes. Create validates and merges package entries, derives a few alias spellings for each
 * package ID, and drops any spelling claimed by more than one package. Help then reads that sorted
 * list, either to list every game prefix for the manager or to list the actions of one package.
 */
namespace Peldedex.Discord;

public static class DiscordGameCommandRegistry
{
    /// <summary>
    /// Builds conservative legacy Discord aliases from verified installed packages. Ambiguous
    /// convenience spellings are suppressed; package-owned IDs remain the only canonical route.
    /// </summary>
    public static IReadOnlyList<DiscordGameCommandRegistration> Create(
        IEnumerable<DiscordGameCommandPackage> packages)
    {
        // Entries sharing a package ID merge into one, and backup or update is offered only if
        // every entry supports it. Each ID yields up to three aliases: "core-keeper" gives
        // "!core-keeper", "!corekeeper" and "!core". A prefix that maps to two IDs under a
        // case-insensitive match is dropped entirely, so if "core-api" were also installed,
        // "!core" would not be registered.
        return Array.AsReadOnly(
            packages
                .Where(package => IsPackageId(package.PackageId))
                .GroupBy(package => package.PackageId, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .SelectMany(group => new[]
                {
                    group.Key,
                    group.Key.Replace("-", "", StringComparison.Ordinal),
                    group.Key.Split('-')[0]
                }.Distinct(StringComparer.Ordinal).Select(alias => new DiscordGameCommandRegistration(
                    "!" + alias, group.Key,
                    group.All(package => package.SupportsBackup),
                    group.All(package => package.SupportsUpdate))))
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
        if (command.Namespace == DiscordCommandNamespace.Manager)
        {
            // Lists every game prefix except one equal to the manager prefix, so the manager's own
            // prefix is never shown as a game command.
            var aliases = registrations
                .Where(item => !item.Prefix.Equals(managerPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Prefix)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return
                $"Peldedex manager commands:\n{managerPrefix}\n{managerPrefix} help\n{managerPrefix} status\n{managerPrefix} servers\n" +
                $"{managerPrefix} override [on|off|1|2|4|8|never]\n{managerPrefix} sleep\n{managerPrefix} updates\n" +
                "Game commands: " + (aliases.Any() ? string.Join(", ", aliases) : "No verified game packages are configured.");
        }

        // All aliases of one package carry the same support flags because Create computes them per
        // package, so reading matches[0] is enough.
        var matches = registrations
            .Where(item => item.PackageId == command.PackageId &&
                !item.Prefix.Equals(managerPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
            return "No verified game package matches this command.";

        // The registrations are sorted by prefix, so the first alias is the lowest in ordinal
        // order: "!core" comes before "!core-keeper" and "!corekeeper".
        var prefix = matches[0].Prefix;
        var actions = new List<string> { "help", "status", "players", "start", "stop", "restart" };
        if (matches[0].SupportsBackup) actions.Add("backup");
        if (matches[0].SupportsUpdate) actions.Add("update");
        return prefix + " commands:\n" +
            prefix + "\n" + string.Join("\n", actions.Select(action => prefix + " " + action)) +
            "\nAliases: " + string.Join(", ", matches.Select(item => item.Prefix)) +
            (!matches[0].SupportsBackup
                ? "\nBackup is not supported by the installed game package."
                : "") +
            (!matches[0].SupportsUpdate
                ? "\nGame updates are not supported by the installed game package."
                : "");
    }

    /// <summary>
    /// A valid ID is 1 to 64 characters of lowercase ASCII letters, digits and hyphens, starts with
    /// a letter and does not end with a hyphen. Entries that fail this check get no aliases at all.
    /// </summary>
    private static bool IsPackageId(string value)
    {
        return !string.IsNullOrEmpty(value) && value.Length <= 64 && value[0] is >= 'a' and <= 'z' &&
            value[^1] != '-' && value.All(character =>
                character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }
}
