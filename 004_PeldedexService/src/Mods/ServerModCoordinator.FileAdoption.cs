/*
 * Adopts loose, unmanaged files in a server's mod folder into the managed mod set. It hashes each
 * file, asks Modrinth which versions those hashes belong to, and turns each compatible match that
 * is not already listed into a set entry. Each matched file is copied into the content store, so a
 * later apply can stage it without downloading it again. The set is then validated and written
 * back, and a summary message for the user is returned.
 */
using Peldedex.Core;
using Peldedex.Core.Activity;
using Peldedex.Core.Mods;
using Peldedex.Core.Runtime;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    private async Task<string> AdoptFilesAsync(
        ModContext context,
        ModFolderInspection inspection,
        ModSetDocument @set,
        CancellationToken cancellationToken)
    {
        var folder = context.Deployment.Folder;
        var planner = context.RequirePlanner();
        // Subfolder files are left alone; nested unknown content stays manual.
        var loose = inspection.UnknownFiles.Where(file => !file.Contains(Path.DirectorySeparatorChar)).ToArray();
        if (loose.Length == 0)
            return "There are no loose files to look up.";

        // Local hashing is cheap next to the quota, so every unmanaged file is
        // hashed and the whole batch is asked of Modrinth at once.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in loose)
        {
            var path = Path.Combine(folder, file);
            var length = new FileInfo(path).Length;
            // Empty files and files over 128 MiB (134,217,728 bytes) are never looked up, but they
            // still count as loose in the final tally.
            if (length < 1 || length > 134_217_728)
                continue;
            // The dictionary is keyed by hash, so identical files collapse to one lookup, and the
            // file name seen last wins.
            hashes[await ModContentStore.HashFileAsync(path, cancellationToken).ConfigureAwait(false)] = file;
        }
        var matches = await _api.LookupHashesAsync(hashes.Keys.ToArray(), cancellationToken).ConfigureAwait(false);
        var entries = @set.Mods.ToList();
        var adopted = new List<string>();
        var projects = (await _api.GetProjectsAsync(
                matches.Values.Select(version => version.ProjectId).Distinct().ToArray(),
                cancellationToken)
            .ConfigureAwait(false)).ToDictionary(project => project.Id, StringComparer.Ordinal);
        foreach (var (hash, version) in matches)
        {
            var file = hashes[hash];
            // A match is skipped if its project was not returned, if the set already has the same
            // hash, slug or project id, or if the planner rejects the version for this deployment.
            if (!projects.TryGetValue(version.ProjectId, out var project) ||
                entries.Any(entry =>
                    entry.Sha512.Equals(hash, StringComparison.OrdinalIgnoreCase) ||
                    entry.Slug.Equals(project.Slug, StringComparison.OrdinalIgnoreCase) ||
                    entry.ProjectId.Equals(project.Id, StringComparison.OrdinalIgnoreCase)) ||
                !planner.IsCompatible(version))
                continue;
            var modrinthFile = version.Files.FirstOrDefault(candidate =>
                candidate.Sha512 == hash);
            // The remote file must carry this exact hash and the same name as the local file,
            // ignoring case, so a renamed copy is left unknown.
            if (modrinthFile is null || !string.Equals(modrinthFile.FileName, file, StringComparison.OrdinalIgnoreCase))
                continue;
            var entry = planner.CreateEntry(project, version, asDependency: false) with
            {
                FileName = file,
                Sha512 = modrinthFile.Sha512,
                Size = modrinthFile.Size,
                DownloadUrl = modrinthFile.Url
            };
            // The existing copy stays where it is running; the next apply
            // copies it into staging rather than downloading it again.
            await using var stream = File.OpenRead(Path.Combine(folder, file));
            await _content.AddAsync(
                stream,
                modrinthFile.Sha512,
                modrinthFile.Size,
                cancellationToken).ConfigureAwait(false);
            // Because the entry joins the list straight away, a second match for the same project
            // later in this batch fails the duplicate check above.
            entries.Add(entry);
            adopted.Add(project.Title);
        }
        ModSetRules.Validate(entries, context.Declaration.FileExtension);
        // The set is written even when nothing was adopted, which still bumps Generation and
        // clears any staged state.
        await context.Store.WriteSetAsync(@set with
        {
            Mods = entries,
            Generation = @set.Generation + 1,
            Staged = null,
            StagedPacks = null,
            ConfigChoices = null
        }, cancellationToken).ConfigureAwait(false);
        // For example, 5 loose files with 2 adopted yields "3 file(s) are still unknown."
        var remaining = loose.Length - adopted.Count;
        return adopted.Count == 0
            ? "Modrinth does not recognise these files for this game version. " +
              "Peldedex cannot verify them; move them aside."
            : $"Now managing {string.Join(", ", adopted)}." +
              (remaining > 0 ? $" {remaining} file(s) are still unknown." : string.Empty);
    }
}
