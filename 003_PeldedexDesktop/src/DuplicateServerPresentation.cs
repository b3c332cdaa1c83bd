using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// What the page needs to say about duplicating, kept free of WPF so it can be checked directly.
/// A configured game can hold more than one server, so "can this be duplicated?" and the words about
/// it are the same decision and have to agree everywhere they are shown.
/// </summary>
internal static class DuplicateServerPresentation
{
    internal const string NameFieldId = "peldedex:server-name";

    /// <summary>The option that puts the new server on the first server's copy of the game files.</summary>
    internal const string ShareGameFilesOption = "Share the first server's game files";

    /// <summary>What the page shows once the new server is on that shared copy.</summary>
    internal const string SharesGameFilesSentence = "This server shares the first server's game files and is updated together with the servers that share them.";

    /// <summary>The installer always downloads or verifies a server's own game files.</summary>
    internal const string FreshOption = "Fresh · package defaults, a new world, game files downloaded from Steam.";

    /// <summary>A fresh server on the copy it already shares: the same sentence without the file cost.</summary>
    internal const string FreshOptionWithoutGameFiles = "Fresh · package defaults and a new world.";

    /// <summary>
    /// Whether the card is offered at all. It is about another server of the same game, not about size:
    /// a game whose package allows several copies should get the option even while it holds only one,
    /// and it says so plainly instead of leaving the choice out.
    /// </summary>
    internal static bool Offered(ServerProfile profile, int maximumInstances)
    {
        // Only schema-2 profiles qualify. The package must allow more than one instance, and how
        // many exist now does not matter here.
        return profile.SchemaVersion == 2 && maximumInstances > 1;
    }

    internal static string Sentence(string gameName, int maximum, int current)
        => $"Makes another {gameName} server from this one: its settings, mods and, if you like, its world. "
         + $"It gets its own tile, ports, backups and copy of the game files, and this server keeps running. "
         + $"Your {gameName} package allows {maximum} servers on this PC; {current} {(current == 1 ? "is" : "are")} set up.";

    internal static (bool Acceptable, string Reason) Availability(
        bool serviceOnline,
        bool installed,
        bool installing,
        string gameName,
        int maximum,
        int current)
    {
        // The first failing check supplies the reason. Installing is tested before installed, so a
        // server still installing is not told to install first.
        if (!serviceOnline) return (false, "Peldedex Service is not reachable.");
        if (installing) return (false, "Wait for this server's game files to finish installing.");
        if (!installed) return (false, "Install this server's game files first; the copy is made from them.");
        // Using >= also reports a count already above the maximum as full.
        if (current >= maximum)
            return (false, $"Every {gameName} server the package allows ({maximum}) is set up.");
        return (true, $"Makes another {gameName} server from this one, with its own tile, ports, backups and copy of the game files.");
    }

    /// <summary>The numbered values a new server needs, in the order they are shown to the user.</summary>
    internal static IReadOnlyList<GamePackageSetupField> PortFields(GamePackageCatalogItem package)
        => package.SetupFields.Where(field => field.Kind == GamePackageSetupFieldKind.Integer).ToArray();

    /// <summary>
    /// What a server is called. It defaults to the game's name plus a number that no server is using,
    /// so a person can tell the tiles apart without inventing a name, and it lands on the page before
    /// any files are copied instead of after them.
    /// </summary>
    internal static GamePackageSetupField NameField(GamePackageCatalogItem package, string gameName)
        => new()
        {
            Id = NameFieldId,
            DisplayName = "Server name",
            HelpText = $"The name on the new server's tile, in Discord and in reports. It tells your {gameName} servers apart and does not change the name players see in the game.",
            Kind = GamePackageSetupFieldKind.Text,
            DefaultValue = package.SuggestedServerName
                ?? ServerDisplayNames.Suggest(gameName, Array.Empty<string>()),
            Minimum = 1,
            Maximum = 48
        };

    /// <summary>A name is a nickname: short, obvious, and unlike one already in use.</summary>
    internal static string NameProblem(string name, IReadOnlyList<string>? namesInUse)
    {
        // Format problems are reported before the name is checked against others. A null list
        // skips that check, and an acceptable name returns null.
        var problem = ServerDisplayNames.FindProblem(name);
        if (problem is not null) return $"Server name: {problem}";
        return namesInUse is not null && ServerDisplayNames.IsTaken(name, namesInUse)
            ? $"Another server is already called {name}. Choose a different name."
            : null;
    }

    /// <summary>The backup the new server's world would come from, for the copy option's words.</summary>
    internal static string LatestBackupOption(DateTimeOffset? latestUtc, DateTimeOffset? localNow = null)
        => latestUtc is { } utc ? $"Copy from the latest backup ({FormatWhen(utc, localNow)})" : "Copy from the latest backup (none yet)";

    /// <summary>
    /// Fresh and any other value fall through to the fresh-world note.
    /// </summary>
    internal static string WorldNote(DuplicateWorldChoice world, string sourceName) => world switch
    {
        DuplicateWorldChoice.LatestBackup => $"{sourceName} keeps running while the backup is copied.",
        DuplicateWorldChoice.CurrentWorld => $"If {sourceName} is running it is stopped with its saving stop, backed up and started again, so players are off it for about a minute.",
        _ => "The new server starts with a fresh world. Nothing is copied from the old one's saves."
    };

    /// <summary>
    /// What the copy option says about game files, using the same measured size as the progress line
    /// so the two never disagree about how large they are.
    /// </summary>
    internal static string GameFilesSentence(string sourceName, bool copyable, long? installedBytes, long? freeBytes)
    {
        var how = copyable
            ? $"The game files are copied from {sourceName} on this PC, then checked by Steam. No download."
            : "The game files are downloaded again for the new server.";
        // Without a measured size no size sentence is added. Free space is mentioned only when it
        // is known too.
        var size = installedBytes is not { } bytes ? string.Empty
            : freeBytes is not { } free ? $" Needs about {GamePackageSizeResolver.FormatBytes(bytes)}."
            : $" Needs about {GamePackageSizeResolver.FormatBytes(bytes)}; {GamePackageSizeResolver.FormatBytes(free)} free.";
        return how + size;
    }

    /// <summary>
    /// Whether the source is updated together with others, which is what the shared option means and
    /// why the new server could not be updated without it.
    /// </summary>
    internal static bool OffersSharedGameFiles(GamePackageCatalogItem package)
        => package is not null && package.NextServerSharesGameFiles;

    /// <summary>The heavy option must carry its cost before anyone picks it.</summary>
    internal static string OwnGameFilesOption(long? installedBytes)
        => installedBytes is > 0 and var bytes
            ? $"Its own full copy of the game files (about {GamePackageSizeResolver.FormatBytes(bytes)})"
            : "Its own full copy of the game files";

    internal static string GameFilesNote(bool ownCopy)
        => ownCopy
            ? "A full copy is updated on its own. Choose it only to keep this server apart from the others, for example on a different version of the game."
            : "Takes little disk space and is ready in seconds. Servers that share game files are stopped and updated together.";

    internal static string ProgressHeading(string sourceName) => $"Duplicating {sourceName}";
    internal static string ProgressFooter(string sourceName) => $"{sourceName} keeps running on its own files. You can keep using Peldedex while this runs; closing this window does not stop it.";

    /// <summary>
    /// The newest activity item describing a duplicate of this server, and how far along it says it is.
    /// The service owns both the operation and the activity store, so these figures are the same ones
    /// the desktop's activity overlay and the panel show about the same work.
    /// </summary>
    internal static (string Message, int Percent)? Progress(
        IEnumerable<PeldedexActivityItem> activities,
        Guid sourceProfileId)
    {
        // Only the most recently updated duplicate of this source counts. Older runs are ignored.
        var item = activities
            .Where(item => item.Operation == PeldedexActivityOperation.ServerDuplicate && item.ProfileId == sourceProfileId)
            .OrderByDescending(item => item.UpdatedAtUtc)
            .FirstOrDefault();
        // The percentage is clamped to 0–100, whatever the service reported.
        return item is null ? null : (item.Message, Math.Clamp(item.ProgressPercent, 0, 100));
    }

    /// <summary>
    /// The detail line while work runs: the step, and how far the service says the whole operation has
    /// come. Showing both that and the current step's own percentage read as two competing counts, so the
    /// step keeps only its words. The step already says how far through it things are.
    /// </summary>
    internal static string StatusLine(string step, int overallPercent)
    {
        // "Copying files · 42%" becomes "Copying files (42%)". The rewrite needs the separator
        // after the first character and a trailing %.
        var current = step.LastIndexOf(" · ", StringComparison.Ordinal);
        if (current > 0 && step.EndsWith('%'))
        {
            step = step[..current] + " (" + step[(current + 3)..] + ")";
        }

        // With an overall figure of 30 the line reads "Copying files (42%) · 30% overall". A
        // figure of zero or less is left off.
        return overallPercent <= 0 ? step : $"{step} · {OverallPercent(overallPercent)}";
    }

    internal static string OverallPercent(int percent) => $"{percent}% overall";

    /// <summary>The summary activity says it best, and it already names both servers and the game.</summary>
    internal static string DoneToast(DuplicateGameServerResult result)
        => result.Message;

    internal static string FailedToast(string sourceName, string reason)
        => $"{sourceName} was not duplicated. {reason}";

    /// <summary>
    /// Servers this package allows and that have been set up, copyable or not: the choice is offered with
    /// the same standard as duplicating itself, so a server that cannot be copied is named and why wins.
    /// </summary>
    internal static IReadOnlyList<ServerProfile> CopySources(GamePackageCatalogItem package, IEnumerable<ServerProfile> existing)
    {
        // Nothing is offered for a missing package, a single-instance package, or one that cannot
        // be added.
        if (package is null || package.MaximumInstances <= 1 || !package.CanAdd)
        {
            return Array.Empty<ServerProfile>();
        }

        // Package ids must match exactly. Sources are sorted by display name, ignoring case, in
        // the current culture.
        return existing
            .Where(profile => profile.SchemaVersion == 2
                && string.Equals(profile.Package.PackageId, package.PackageId, StringComparison.Ordinal))
            .OrderBy(profile => profile.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    internal static string CopyOption(string sourceName, DateTimeOffset? latestBackupUtc, bool gameFilesChosenBelow = false)
    {
        var option = latestBackupUtc is { } utc
            ? $"A copy of {sourceName} · its settings, mods and the world from its latest backup ({FormatWhen(utc)})."
            : $"A copy of {sourceName} · its settings and mods, with a new world ({sourceName} has no backup yet).";
        // When the game files are chosen further down, their sentence is left out here so it is
        // not said twice.
        return gameFilesChosenBelow ? option : option + " Game files are copied from this PC, no download.";
    }

    /// <summary>
    /// The numbered values a new server needs: the same set a fresh install asks, placed by the same
    /// rule. A copy needs one more — its name — because two profiles sharing one is ambiguous everywhere
    /// a person looks, where a fresh install draws its name from the package.
    /// </summary>
    internal static IReadOnlyList<GamePackageSetupField> CopySetupFields(GamePackageCatalogItem package, string gameName)
        => new[] { NameField(package, gameName) }.Concat(PortFields(package)).ToArray();

    /// <summary>What to bring the new server: the saved world when there is one, otherwise a fresh start.</summary>
    internal static DuplicateWorldChoice CopyWorld(DateTimeOffset? latestBackupUtc)
        => latestBackupUtc is not null ? DuplicateWorldChoice.LatestBackup : DuplicateWorldChoice.NewWorld;

    internal static string CopyStatus(string sourceName)
        => $"Settings and passwords are copied from {sourceName}; change them later on the new server's page. "
         + "Ports are clear of your other servers.";

    /// <summary>
    /// The backup's age in words a person shares, not the UTC database value.
    /// </summary>
    private static string FormatWhen(DateTimeOffset utc, DateTimeOffset? localNow = null)
    {
        var local = utc.ToLocalTime();
        // localNow lets a caller fix what "today" is. A backup from the previous local day reads
        // "yesterday" plus the time, and older ones read the short month, day and time.
        var today = (localNow ?? DateTimeOffset.Now).Date;
        var day = local.Date == today ? "today" : local.Date == today.AddDays(-1) ? "yesterday" : local.ToString("MMM d", CultureInfo.CurrentCulture);
        return day + " " + local.ToString("h:mm tt", CultureInfo.CurrentCulture);
    }
}
