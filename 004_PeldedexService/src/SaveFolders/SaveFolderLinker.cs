using System.Text.Json;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.SaveTransfer;
using Peldedex.Service.Activity;
using Peldedex.Service.Firewall;
using Peldedex.Service.Packages;

namespace Peldedex.Service.SaveFolders;

/// <summary>
/// Links the save folders a package declares: the game's own folder on this PC becomes a
/// junction to the server's folder under Data, so backups and restores see the game's saves. The
/// game paths linked for a profile are recorded under Data/State, so removal and recovery find
/// them again without the server's settings.
/// </summary>
internal sealed class SaveFolderLinker(PeldedexPaths paths, ClientUserFolders folders, string? profilesRoot = null)
{
    internal const string RecordDirectoryRelativePath = "Data/State/SaveFolderLinks";
    private const string SettingTokenPrefix = "{setting:";
    private const string MovingSuffix = ".peldedex-moving";

    /// <summary>The profiles folder given at construction, if any.</summary>
    internal string? ProfilesRoot => profilesRoot;

    internal static bool Declares(CompiledGameAdapterPackageV2? package)
        => package?.Manifest.SaveData.LinkedFolders is { Count: > 0 };

    internal string DataPath(GameAdapterLinkedFolderDefinition link, Guid profileId)
        => paths.ResolveRootRelative(link.DataRelativePath.Replace(
            "{profile-id}", profileId.ToString("D"), StringComparison.Ordinal));

    /// <summary>
    /// The game's folder: the link's base folder joined with its path, where a {setting:id} token
    /// takes the server's value of that setting.
    /// </summary>
    internal string GamePath(GameAdapterLinkedFolderDefinition link, IReadOnlyDictionary<string, string> gameSettings)
    {
        var relative = link.GameRelativePath;
        var start = relative.IndexOf(SettingTokenPrefix, StringComparison.Ordinal);
        if (start >= 0)
        {
            var end = relative.IndexOf('}', start);
            var settingId = relative[(start + SettingTokenPrefix.Length)..end];
            if (!gameSettings.TryGetValue(settingId, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"The save folder name setting '{settingId}' has no value.");
            }
            relative = relative[..start] + value.Trim() + relative[(end + 1)..];
        }
        var root = link.Base switch
        {
            GameAdapterClientSaveBase.LocalAppData => folders.LocalAppData,
            GameAdapterClientSaveBase.LocalLow => folders.LocalLow,
            GameAdapterClientSaveBase.RoamingAppData => folders.RoamingAppData,
            GameAdapterClientSaveBase.Documents => folders.Documents,
            GameAdapterClientSaveBase.UserProfile => folders.UserProfile,
            _ => throw new NotSupportedException($"A linked save folder cannot be based on {link.Base}."),
        };
        return Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Makes every declared link; each report says what was found. ensureStopped runs before any
    /// existing game folder or link is changed.
    /// </summary>
    internal IReadOnlyList<SaveFolderLinkReport> EnsureLinked(
        Guid profileId,
        string packageId,
        IReadOnlyList<GameAdapterLinkedFolderDefinition> links,
        IReadOnlyDictionary<string, string> gameSettings,
        Action ensureStopped,
        IOperationSteps? steps,
        CancellationToken cancellationToken)
    {
        var record = ReadRecord(profileId);
        var reports = new List<SaveFolderLinkReport>(links.Count);
        foreach (var link in links)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var game = GamePath(link, gameSettings);
            var data = DataPath(link, profileId);
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, data);
            Directory.CreateDirectory(data);
            var outcome = SaveFolderLinkOutcome.Linked;
            // A folder named from a setting moves when the setting changes: the old junction goes.
            if (record.TryGetValue(link.Id, out var previous)
                && !DirectoryJunction.PathsMatch(previous, game)
                && DirectoryJunction.IsJunction(previous)
                && DirectoryJunction.PathsMatch(DirectoryJunction.ReadTarget(previous), data))
            {
                ensureStopped();
                DirectoryJunction.Delete(previous);
                outcome = SaveFolderLinkOutcome.Renamed;
            }
            record[link.Id] = game;
            WriteRecord(profileId, record);
            if (DirectoryJunction.IsJunction(game))
            {
                if (DirectoryJunction.PathsMatch(DirectoryJunction.ReadTarget(game), data))
                {
                    outcome = outcome == SaveFolderLinkOutcome.Renamed ? outcome : SaveFolderLinkOutcome.AlreadyLinked;
                    reports.Add(Report(link, outcome, game, data, steps, reports.Count));
                    continue;
                }
                ensureStopped();
                DirectoryJunction.Delete(game);
                outcome = SaveFolderLinkOutcome.ReplacedBrokenLink;
            }
            else if (Directory.Exists(game))
            {
                ensureStopped();
                if (!Directory.EnumerateFileSystemEntries(data).Any())
                {
                    // The game folder is renamed first, so an interrupted move leaves a marked
                    // folder that recovery sets aside rather than a half-moved game folder.
                    var moving = game + MovingSuffix;
                    Directory.Move(game, moving);
                    foreach (var entry in Directory.EnumerateFileSystemEntries(moving).ToArray())
                    {
                        var target = Path.Combine(data, Path.GetFileName(entry));
                        if (Directory.Exists(entry)) Directory.Move(entry, target);
                        else File.Move(entry, target);
                    }
                    Directory.Delete(moving, false);
                    outcome = SaveFolderLinkOutcome.MovedIntoData;
                }
                else
                {
                    Directory.Move(game, AsideName(game));
                    outcome = SaveFolderLinkOutcome.KeptAside;
                }
            }
            else if (File.Exists(game))
            {
                ensureStopped();
                File.Move(game, AsideName(game));
                outcome = SaveFolderLinkOutcome.KeptAside;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(game)!);
            DirectoryJunction.Create(game, data);
            reports.Add(Report(link, outcome, game, data, steps, reports.Count));
        }
        return reports;
    }

    /// <summary>Removes the profile's junctions only; the Data folders keep their files.</summary>
    internal int RemoveLinks(Guid profileId, IReadOnlyList<GameAdapterLinkedFolderDefinition>? links)
    {
        var record = ReadRecord(profileId);
        var removed = 0;
        foreach (var link in links ?? [])
        {
            if (!record.TryGetValue(link.Id, out var game)) continue;
            if (DirectoryJunction.IsJunction(game)
                && DirectoryJunction.PathsMatch(DirectoryJunction.ReadTarget(game), DataPath(link, profileId)))
            {
                DirectoryJunction.Delete(game);
                removed++;
            }
        }
        var recordPath = RecordPath(profileId);
        if (File.Exists(recordPath)) File.Delete(recordPath);
        return removed;
    }

    /// <summary>
    /// A game folder left renamed by an interrupted move competes with the linked copy in Data; it
    /// is set aside under a dated name so neither is lost. Returns how many were set aside.
    /// </summary>
    internal int SetAsideInterruptedMoves(IEnumerable<Guid> profileIds)
    {
        var count = 0;
        foreach (var profileId in profileIds)
        {
            foreach (var game in ReadRecord(profileId).Values)
            {
                var moving = game + MovingSuffix;
                if (!Directory.Exists(moving) || DirectoryJunction.IsJunction(moving)) continue;
                Directory.Move(moving, AsideName(game));
                count++;
            }
        }
        return count;
    }

    private static SaveFolderLinkReport Report(
        GameAdapterLinkedFolderDefinition link, SaveFolderLinkOutcome outcome, string game, string data,
        IOperationSteps? steps, int index)
    {
        var detail = outcome switch
        {
            SaveFolderLinkOutcome.AlreadyLinked => $"Save folder {link.Id} was already linked to {data}.",
            SaveFolderLinkOutcome.Linked => $"Linked the game's save folder {game} to {data}.",
            SaveFolderLinkOutcome.MovedIntoData => $"Moved the game's saves from {game} into {data} and linked the folder.",
            SaveFolderLinkOutcome.KeptAside => $"Kept the game's existing saves at {game} aside, since {data} already holds saves, and linked the folder.",
            SaveFolderLinkOutcome.ReplacedBrokenLink => $"Replaced a link at {game} that pointed elsewhere with a link to {data}.",
            _ => $"The save folder name changed; linked {game} to {data}.",
        };
        steps?.Report(index + 1, detail);
        return new SaveFolderLinkReport(link.Id, outcome, detail);
    }

    private static string AsideName(string game)
        => game + ".peldedex-kept-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

    private string RecordPath(Guid profileId)
        => paths.ResolveRootRelative($"{RecordDirectoryRelativePath}/{profileId:D}.json");

    private Dictionary<string, string> ReadRecord(Guid profileId)
    {
        var path = RecordPath(profileId);
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        return new(stored ?? [], StringComparer.Ordinal);
    }

    private void WriteRecord(Guid profileId, Dictionary<string, string> record)
    {
        var path = RecordPath(profileId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        File.WriteAllText(path, JsonSerializer.Serialize(record));
    }
}
