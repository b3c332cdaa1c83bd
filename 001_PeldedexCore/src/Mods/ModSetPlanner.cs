/*
 * Plans changes to a server's list of Modrinth mods: adding a project with its required
 * dependencies, updating one entry, removing or enabling and disabling entries, and finding newer
 * versions. The list-changing operations never modify the list they are given; they build a new
 * one and return it through Check, which throws ModPlanningException on the first blocking
 * problem. Versions come from SelectVersion, which keeps only versions that pass IsCompatible
 * (matching game version, matching loader and a usable primary file) and prefers the newest
 * release over the newest beta. AddWithDependenciesAsync walks required dependencies
 * breadth-first, resolving dependencies given only by a version ID through the API. Entries
 * created only to satisfy another mod carry AddedAsDependency, and Remove prunes them once nothing
 * needs them.
 */
using System.Linq;

namespace Peldedex.Core.Mods;

public sealed class ModSetPlanner
{
    private readonly IModrinthApi api;
    private readonly string gameVersion;
    private readonly string loader;
    private readonly string extension;
    /// <summary>
    /// Caps how many new entries one AddWithDependenciesAsync call may create. Projects already in
    /// the result are skipped before the count, so re-enabling them does not count; the 33rd new
    /// project aborts the whole call.
    /// </summary>
    private const int MaximumNewEntries = 32;

    public ModSetPlanner(IModrinthApi api, string gameVersion, string loader, string extension)
    {
        this.api = api;
        this.gameVersion = gameVersion;
        this.loader = loader;
        this.extension = extension;
    }

    public async Task<IReadOnlyList<ModSetEntry>> AddAsync(
        IReadOnlyList<ModSetEntry> list,
        string projectId,
        CancellationToken cancellationToken)
    {
        var projects = await this.api.GetProjectsAsync([projectId], cancellationToken).ConfigureAwait(false);
        // SingleOrDefault also throws if the API returns more than one project for the single ID.
        var project = projects.SingleOrDefault() ?? throw new ModPlanningException("Modrinth has no such project.");
        var existing = list.FirstOrDefault(mod => mod.ProjectId == project.Id);
        // A disabled entry is re-enabled through SetEnabled, which also enables the projects it
        // requires, instead of adding a duplicate. An enabled entry is rejected.
        if (existing is not null)
        {
            return existing.Enabled
                ? throw new ModPlanningException(existing.Title + " is already in the list.")
                : SetEnabled(list, project.Id, true);
        }
        if (project.ServerSide == ModSideRequirement.Unsupported)
        {
            throw new ModPlanningException(project.Title + " only runs on players' computers, not on a server.");
        }
        var result = list.ToList();
        // The root has no pinned version and is not marked as a dependency, so Remove never prunes
        // it on its own.
        await this.AddWithDependenciesAsync(result, project, null, false, cancellationToken).ConfigureAwait(false);
        return this.Check(result);
    }

    public async Task<IReadOnlyList<ModSetEntry>> UpdateAsync(
        IReadOnlyList<ModSetEntry> list,
        string projectId,
        CancellationToken cancellationToken)
    {
        // The position is kept so the new entry replaces the old one in place and list order is
        // preserved; -1 means not found.
        var index = list.Select((mod, index) => new { mod, index })
            .FirstOrDefault(item => item.mod.ProjectId == projectId)?.index ?? -1;
        if (index < 0)
        {
            throw new ModPlanningException("That mod is not in the list.");
        }
        var current = list[index];
        var versions = await this.api.GetProjectVersionsAsync(
            current.ProjectId,
            this.gameVersion,
            this.loader,
            cancellationToken).ConfigureAwait(false);
        var version = this.SelectVersion(versions) ??
            throw new ModPlanningException($"Modrinth has no {this.gameVersion} {this.loader} version of {current.Title}.");
        // Equal IDs mean SelectVersion chose the installed version. A newer beta never counts
        // while any compatible release exists.
        if (version.Id == current.VersionId)
        {
            throw new ModPlanningException(current.Title + " is already the newest version.");
        }
        // The project is rebuilt from the stored entry instead of fetched. CreateEntry reads only
        // Id, Slug, Title, ClientSide and ServerSide from it.
        var project = new ModrinthProject(
            current.ProjectId,
            current.Slug,
            current.Title,
            "",
            current.ClientSide,
            current.ServerSide);
        var result = list.ToList();
        var dependencies = new List<(string ProjectId, string? VersionId)>(
            RequiredDependencies(version).Select(dependency => (dependency.ProjectId!, dependency.VersionId)));
        // Each dependency given only by version ID costs one GetVersionAsync call. It is skipped
        // when its project is already listed.
        foreach (var dependency in version.Dependencies.Where(dependency =>
            dependency.Kind == ModrinthDependencyKind.Required && dependency.ProjectId is null && dependency.VersionId is not null))
        {
            var dependencyProjectId = (await this.api.GetVersionAsync(dependency.VersionId!, cancellationToken).ConfigureAwait(false)).ProjectId;
            if (dependencies.All(item => item.ProjectId != dependencyProjectId))
            {
                dependencies.Add((dependencyProjectId, dependency.VersionId));
            }
        }
        // The with expression keeps the old Enabled flag and AddedAsDependency flag. It replaces
        // CreateEntry's RequiredProjectIds, which holds only dependencies with project IDs, with
        // the full resolved set.
        result[index] = this.CreateEntry(project, version, current.AddedAsDependency) with
        {
            Enabled = current.Enabled,
            RequiredProjectIds = dependencies.Select(item => item.ProjectId).Distinct(StringComparer.Ordinal).ToArray()
        };
        // Required dependencies are followed here, including those given only by version ID.
        // Dependencies already in the list stay at their current versions.
        foreach (var dependency in dependencies.Where(item => result.All(mod => mod.ProjectId != item.ProjectId)))
        {
            // The Where filter runs lazily as the loop advances. A dependency that an earlier
            // iteration already added transitively is therefore skipped. Each call here gets its
            // own cap of 32 new entries.
            var row = await this.api.GetProjectsAsync([dependency.ProjectId], cancellationToken).ConfigureAwait(false);
            var dependencyProject = row.SingleOrDefault() ??
                throw new ModPlanningException(current.Title + " needs a project Modrinth no longer lists.");
            await this.AddWithDependenciesAsync(result, dependencyProject, dependency.VersionId, true, cancellationToken)
                .ConfigureAwait(false);
        }
        return this.Check(result);
    }

    public IReadOnlyList<ModSetEntry> Remove(IReadOnlyList<ModSetEntry> list, string projectId)
    {
        var removing = list.FirstOrDefault(mod => mod.ProjectId == projectId) ??
            throw new ModPlanningException("That mod is not in the list.");
        // Only enabled dependents block removal; a disabled entry that requires this project does
        // not.
        var neededMod = list.FirstOrDefault(mod =>
            mod.ProjectId != projectId && mod.Enabled && mod.RequiredProjectIds.Contains(projectId));
        if (neededMod is not null)
        {
            throw new ModPlanningException($"{neededMod.Title} needs {removing.Title}. Remove {neededMod.Title} first.");
        }
        var result = list.Where(mod => mod.ProjectId != projectId).ToList();
        bool removedDependency;
        // Repeats until a pass removes nothing, because pruning one entry can leave its own
        // dependencies unneeded. Example: A needs B and B needs C, with B and C added as
        // dependencies. Removing A prunes B in pass one and C in pass two, and pass three stops.
        // Requirements of disabled entries still count as needed.
        do
        {
            var needed = result.SelectMany(mod => mod.RequiredProjectIds).ToHashSet(StringComparer.Ordinal);
            removedDependency = result.RemoveAll(mod => mod.AddedAsDependency && !needed.Contains(mod.ProjectId)) > 0;
        }
        while (removedDependency);
        return this.Check(result);
    }

    public IReadOnlyList<ModSetEntry> SetEnabled(IReadOnlyList<ModSetEntry> list, string projectId, bool enabled)
    {
        var changed = list.FirstOrDefault(mod => mod.ProjectId == projectId) ??
            throw new ModPlanningException("That mod is not in the list.");
        // Disabling changes only this entry; the projects it requires stay enabled.
        if (!enabled)
        {
            var requiredBy = list.FirstOrDefault(mod =>
                mod.ProjectId != projectId && mod.Enabled && mod.RequiredProjectIds.Contains(projectId));
            if (requiredBy is not null)
            {
                throw new ModPlanningException($"{requiredBy.Title} needs {changed.Title}. Disable {requiredBy.Title} first.");
            }
        }
        var enable = new HashSet<string>(StringComparer.Ordinal) { projectId };
        if (enabled)
        {
            // Breadth-first walk over RequiredProjectIds that enables the whole required closure.
            // Requirements missing from the list are skipped, so First never fails for a queued
            // ID. Because enable.Add returns false on a revisit, cycles end.
            var pending = new Queue<string>([projectId]);
            while (pending.TryDequeue(out var id))
            {
                foreach (var required in list.First(mod => mod.ProjectId == id).RequiredProjectIds)
                {
                    if (list.Any(mod => mod.ProjectId == required) && enable.Add(required))
                    {
                        pending.Enqueue(required);
                    }
                }
            }
        }
        return this.Check(list.Select(mod => enable.Contains(mod.ProjectId) ? mod with { Enabled = enabled } : mod).ToArray());
    }

    public async Task<IReadOnlyList<ModUpdateAvailable>> FindUpdatesAsync(
        IReadOnlyList<ModSetEntry> list,
        CancellationToken cancellationToken)
    {
        var updates = new List<ModUpdateAvailable>();
        // Sends one sequential API request per entry, disabled entries included.
        foreach (var mod in list)
        {
            var versions = await this.api.GetProjectVersionsAsync(
                mod.ProjectId,
                this.gameVersion,
                this.loader,
                cancellationToken).ConfigureAwait(false);
            var version = this.SelectVersion(versions);
            // Any selected version whose ID differs from the stored one is reported; its date is
            // not compared with the installed version's. Versions whose date equals
            // DateTimeOffset.MinValue are left out.
            if (version is not null && version.Id != mod.VersionId && version.PublishedAtUtc > DateTimeOffset.MinValue)
            {
                updates.Add(new ModUpdateAvailable(mod.ProjectId, version.Id, version.VersionNumber));
            }
        }
        return updates;
    }

    public ModrinthVersion? SelectVersion(IEnumerable<ModrinthVersion> versions)
    {
        var compatible = versions.Where(this.IsCompatible).ToArray();
        // Only "release" and "beta" types are considered, and a beta is chosen only when no
        // compatible release exists. The result is null when neither type has a compatible
        // version.
        return
            compatible.Where(version => version.VersionType == "release").MaxBy(version => version.PublishedAtUtc) ??
            compatible.Where(version => version.VersionType == "beta").MaxBy(version => version.PublishedAtUtc);
    }

    /// <summary>
    /// Both matches are exact ordinal comparisons. A version with no acceptable primary file is
    /// incompatible even when its game version and loader match.
    /// </summary>
    public bool IsCompatible(ModrinthVersion version) =>
        version.GameVersions.Contains(this.gameVersion, StringComparer.Ordinal) &&
        version.Loaders.Contains(this.loader, StringComparer.Ordinal) &&
        this.PrimaryFile(version) is not null;

    public ModSetEntry CreateEntry(ModrinthProject project, ModrinthVersion version, bool asDependency)
    {
        // Reaching this throw means IsCompatible was never checked for this version.
        var file = this.PrimaryFile(version) ??
            throw new ModPlanningException($"{project.Title} has no {this.extension} file for {this.gameVersion} {this.loader}.");
        return new ModSetEntry
        {
            ProjectId = project.Id,
            Slug = project.Slug,
            Title = project.Title,
            VersionId = version.Id,
            VersionNumber = version.VersionNumber,
            FileName = file.FileName,
            Sha512 = file.Sha512,
            Size = file.Size,
            DownloadUrl = file.Url,
            ClientSide = project.ClientSide,
            ServerSide = project.ServerSide,
            RequiredProjectIds = RequiredDependencies(version).Select(dependency => dependency.ProjectId!).Distinct(StringComparer.Ordinal).ToArray(),
            IncompatibleProjectIds = version.Dependencies
                .Where(dependency => dependency.Kind == ModrinthDependencyKind.Incompatible && dependency.ProjectId is not null)
                .Select(dependency => dependency.ProjectId!).Distinct(StringComparer.Ordinal).ToArray(),
            AddedAsDependency = asDependency
        };
    }

    public ModrinthFile? PrimaryFile(ModrinthVersion version)
    {
        // Files are filtered before the primary flag is read. A flagged file with a bad name or a
        // size outside 1 to 134217728 bytes is dropped first.
        var files = version.Files
            .Where(file => ModSetRules.IsSafeFileName(file.FileName, this.extension) && file.Size is > 0 and <= 134217728)
            .ToArray();
        // A flagged file wins. With none flagged, the single remaining file is used, and two or
        // more unflagged files give null. Example: a flagged file with the wrong extension plus
        // one valid unflagged file yields the unflagged file.
        var primary = files.FirstOrDefault(file => file.Primary) ?? (files.Length == 1 ? files[0] : null);
        return primary;
    }

    private async Task AddWithDependenciesAsync(
        List<ModSetEntry> result,
        ModrinthProject root,
        string? rootVersionId,
        bool asDependency,
        CancellationToken cancellationToken)
    {
        var queued = new Queue<(ModrinthProject Project, string? VersionId, bool AsDependency)>();
        queued.Enqueue((root, rootVersionId, asDependency));
        var added = 0;
        while (queued.TryDequeue(out var next))
        {
            // A project already in the result, including one added earlier in this walk, is only
            // re-enabled. Its dependencies are not expanded again, and duplicate queue items end
            // here.
            var existing = result.FindIndex(mod => mod.ProjectId == next.Project.Id);
            if (existing >= 0)
            {
                if (!result[existing].Enabled)
                {
                    result[existing] = result[existing] with { Enabled = true };
                }
                continue;
            }
            // The counter increments before the comparison, so exactly 32 new entries are allowed.
            if (++added > MaximumNewEntries)
            {
                throw new ModPlanningException("That mod needs too many other mods to add in one step.");
            }
            if (next.Project.ServerSide == ModSideRequirement.Unsupported)
            {
                throw new ModPlanningException($"{root.Title} needs {next.Project.Title}, which only runs on players' computers.");
            }
            ModrinthVersion version;
            // A pinned version is used only if it belongs to this project and is compatible.
            // Otherwise the newest selectable version is used instead.
            if (next.VersionId is not null)
            {
                version = await this.api.GetVersionAsync(next.VersionId, cancellationToken).ConfigureAwait(false);
                if (version.ProjectId != next.Project.Id || !this.IsCompatible(version))
                {
                    var versions = await this.api.GetProjectVersionsAsync(
                        next.Project.Id,
                        this.gameVersion,
                        this.loader,
                        cancellationToken).ConfigureAwait(false);
                    version = this.SelectVersion(versions) ??
                        throw new ModPlanningException($"{root.Title} needs {next.Project.Title}, which has no {this.gameVersion} {this.loader} version.");
                }
            }
            else
            {
                var versions = await this.api.GetProjectVersionsAsync(
                    next.Project.Id,
                    this.gameVersion,
                    this.loader,
                    cancellationToken).ConfigureAwait(false);
                version = this.SelectVersion(versions) ??
                    throw new ModPlanningException(next.Project.Id == root.Id
                        ? $"Modrinth has no {this.gameVersion} {this.loader} version of {root.Title}."
                        : $"{root.Title} needs {next.Project.Title}, which has no {this.gameVersion} {this.loader} version.");
            }
            var entry = this.CreateEntry(next.Project, version, next.AsDependency);
            var dependencies = new List<(string ProjectId, string? VersionId)>();
            foreach (var dependency in version.Dependencies.Where(dependency => dependency.Kind == ModrinthDependencyKind.Required))
            {
                var dependencyProjectId = dependency.ProjectId;
                // A dependency with neither a project ID nor a version ID is ignored.
                if (dependencyProjectId is null && dependency.VersionId is not null)
                {
                    dependencyProjectId = (await this.api.GetVersionAsync(dependency.VersionId, cancellationToken).ConfigureAwait(false)).ProjectId;
                }
                if (dependencyProjectId is not null && dependencies.All(item => item.ProjectId != dependencyProjectId))
                {
                    dependencies.Add((dependencyProjectId, dependency.VersionId));
                }
            }
            // Replaces CreateEntry's list with every resolved required project, so Remove and
            // SetEnabled see version-only dependencies too.
            result.Add(entry with { RequiredProjectIds = dependencies.Select(item => item.ProjectId).ToArray() });
            // Disabled dependencies are still queued, so the project lookup runs, and they are
            // then re-enabled at the existing-entry check.
            foreach (var dependency in dependencies.Where(item => !result.Any(mod => mod.ProjectId == item.ProjectId && mod.Enabled)))
            {
                var row = await this.api.GetProjectsAsync([dependency.ProjectId], cancellationToken).ConfigureAwait(false);
                var dependencyProject = row.SingleOrDefault() ??
                    throw new ModPlanningException(next.Project.Title + " needs a project Modrinth no longer lists.");
                // Queued dependencies keep their version pin and are always marked as added as
                // dependencies.
                queued.Enqueue((dependencyProject, dependency.VersionId, true));
            }
        }
    }

    private static IEnumerable<ModrinthDependency> RequiredDependencies(ModrinthVersion version) =>
        version.Dependencies.Where(dependency => dependency.Kind == ModrinthDependencyKind.Required && dependency.ProjectId is not null);

    private IReadOnlyList<ModSetEntry> Check(IReadOnlyList<ModSetEntry> list)
    {
        ModSetRules.Validate(list, this.extension);
        var problems = ModSetRules.FindBlockingProblems(list);
        // The pattern also tolerates a null result. Only the first problem message is thrown;
        // otherwise the same list is returned.
        if (problems is { Count: > 0 })
        {
            throw new ModPlanningException(problems[0]);
        }
        return list;
    }
}
