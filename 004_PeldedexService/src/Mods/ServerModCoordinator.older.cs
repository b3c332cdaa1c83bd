// Another version of ServerModCoordinator's staging and cache-pruning code: StageCoreAsync reads
// StageServerModChangePayload.Change (ServerModChangeKind, a recovery subsystem) where Core's payload and
// PipeContractValidator carry an Action (ServerModStageAction), which StageEdit (.NestedHelpers.cs) fits; the pruning block
// reads pack records' IncludedArchives and client-pack definition files under paths PeldedexPaths lacks;
// ProjectAsync builds another shape of ServerModsResult (CanApplyOrder, Item, PackItem, ModConfigMergeKind).
// Kept word for word, out of the build.
using System.Collections.Concurrent;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Returns a task with a count. Its local AddReferencesAsync adds to the enclosing referenced
    /// set every archive hash that a profile's mod entries, pack records, client-pack document and
    /// pack presentation files name, so the cache treats those hashes as in use.
    /// </summary>
    public async Task<int> PruneUnusedCacheAsync(CancellationToken cancellationToken)
    {
        // ... (the scan as in ServerModCoordinator.cs)

        async Task AddReferencesAsync(
            IReadOnlyList<ModSetEntry> entries,
            IReadOnlyList<ModPackRecord> packs)
        {
            // UnionWith is a set union, so a hash that many entries or profiles name is held once.
            referenced.UnionWith(entries.Select(static entry => entry.Sha512));
            // A pack counts twice over: once for its own archive hash here, and once for each
            // archive it lists as included, just below.
            referenced.UnionWith(packs.Select(static pack => pack.ArchiveSha512));
            foreach (var archive in packs.SelectMany(static pack => pack.IncludedArchives))
            {
                referenced.Add(archive.Sha512);
            }

            // A client pack's presentation is part of the service's bookkeeping too: no server
            // record points at it, which is why the deletion of one server's files needs the
            // mod sources kept separate from the generated description next to them.
            var generated = ModPackScanner.GeneratedFileName;
            // Only the first pack record is looked at for the client-pack files. With no packs,
            // record is null and the id falls to 0.
            var record = packs.FirstOrDefault();
            // ProjectId must parse as a long: "123" gives 123, while a non-numeric id such as
            // "abc" gives 0. Either 0 or a null record skips the client-pack block below.
            var workshopPackId = record is not null
                ? long.TryParse(record.ProjectId, out var parsed) ? parsed : 0
                : 0;
            // A zero or negative id means no client-pack files are read for this profile.
            if (workshopPackId > 0)
            {
                // The id is turned into text with the invariant culture, so the folder name for
                // 123 is always "123" whatever the machine's locale.
                var clientPackDefinition = Path.Combine(
                    _paths.ResolveRootRelative(Peldedex.Core.Paths.PeldedexPaths.ClientPacksRootPath),
                    workshopPackId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The definition sits in the client-packs root under the bare id.
                await Add(clientPackDefinition);
                // The generated presentation sits under the presentation root's generated folder
                // as "<id>.json". It is read through the same Add path, so it must have the same
                // document shape to add anything.
                await Add(Path.Combine(
                    _paths.ResolveRootRelative(
                        $"{Peldedex.Core.Paths.PeldedexPaths.ClientPackPresentationRootPath}/{generated}"),
                    workshopPackId + ".json"));

                // Local helper shared by both candidate paths. It adds references only from a
                // readable document that belongs to the first pack's archive.
                async Task Add(string definition)
                {
                    // A file that does not exist adds no references and is not an error.
                    if (!File.Exists(definition))
                    {
                        return;
                    }

                    try
                    {
                        // A document that cannot be read as a client-pack document surfaces as
                        // InvalidDataException, which the catch below turns into "no references".
                        var document = await ReadClientPackDocumentAsync(
                                definition,
                                cancellationToken)
                            .ConfigureAwait(false);
                        // The comparison is ordinal and exact, so a document left over from an
                        // earlier archive of the pack, with a different hash, adds nothing. It
                        // also adds nothing unless it names a non-blank shared definition hash.
                        if (string.Equals(
                                document.PackArchiveSha512,
                                record?.ArchiveSha512,
                                StringComparison.Ordinal) &&
                            !string.IsNullOrWhiteSpace(document.SharedDefinitionSha512))
                        {
                            // The definition is part of what the player downloads too, so it is as
                            // real a reference as either file it names.
                            referenced.Add(document.SharedDefinitionSha512);
                            // Under the same condition, the archive hash of every configuration
                            // file the document lists is kept too.
                            referenced.UnionWith(
                                document.ConfigurationFiles.Select(static file => file.ArchiveSha512));
                        }
                    }
                    catch (InvalidDataException)
                    {
                        // An unreadable document references nothing; the files stay cached
                        // until something else reclaims space.
                    }
                }
            }

            // Each pack record's presentation file is named after its ProjectId, e.g. "4821.json"
            // under the generated presentation folder.
            foreach (var pack in packs)
            {
                var presentation = Path.Combine(
                    _paths.ResolveRootRelative($"{Peldedex.Core.Paths.PeldedexPaths.ClientPackPresentationRootPath}/{generated}"),
                    $"{pack.ProjectId}.json");
                if (!File.Exists(presentation))
                {
                    // The first missing presentation file ends the loop, so packs listed after it
                    // are not read.
                    break;
                }

                try
                {
                    // Deserialises with the source-generated JSON context. A file whose content is
                    // the JSON literal null comes back as null and is turned into
                    // InvalidDataException, so the catch below handles it.
                    var document = JsonSerializer.Deserialize(
                                       await File.ReadAllTextAsync(presentation, cancellationToken)
                                           .ConfigureAwait(false),
                                       PeldedexJsonContext.Default.GeneratedClientPackPresentationDocument)
                                   ?? throw new InvalidDataException(
                                       "A client pack state file was empty.");
                    // Every file hash in the presentation document is added to the referenced set.
                    foreach (var file in document.Files)
                    {
                        referenced.Add(file.Sha512);
                    }
                }
                catch (InvalidDataException)
                {
                    // An unreadable file references nothing rather than blocking the removal.
                }
            }
        }
    }

    /// <summary>
    /// Resolves the profile's context and then, inside the profile's gate, does four things in
    /// order: it checks recovery, reads the mod set, applies one change by kind, and writes the
    /// staged result and a status message. Once the gate is released it returns a fresh projection.
    /// </summary>
    private async Task<ServerModsResult> StageCoreAsync(StageServerModChangePayload payload, CancellationToken cancellationToken)
    {
        // Resolving happens before the gate is taken. Only the read-plan-write sequence is
        // serialised per profile.
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // Everything inside this lambda runs under the gate for payload.ProfileId. Each early
        // return still leaves through WithGateAsync, which then lets the projection run.
        await WithGateAsync(payload.ProfileId, async () =>
        {
            RecoveryInspection recovery;
            try
            {
                // A profile without a recovery service is treated as having nothing to recover, so
                // staging proceeds.
                recovery = context.RecoveryService is null
                    ? RecoveryInspection.None
                    : await context.RecoveryService.InspectAsync(
                                ModRecoveryCommand.Stage,
                                payload.Change,
                                cancellationToken)
                            .ConfigureAwait(false);
            }
            catch (TimeoutException exception)
            {
                // Staging changes only files; the server can be started again after Java releases
                // them, so a delayed stop is a reason to ask again rather than to block forever.
                throw PeldedexErrorHandler.Conflict(exception.Message);
            }

            // A required recovery whose file is gone blocks staging. The recovery's own reason is
            // shown, or a fixed sentence when the reason is blank.
            if (recovery.State == ModRecoveryState.RequiredUnavailable)
            {
                throw PeldedexErrorHandler.InvalidOperation(
                    string.IsNullOrWhiteSpace(recovery.Reason)
                        ? "Recovery is required, but its file is missing."
                        : recovery.Reason);
            }

            // Any evidence means a recovery is still open. The start time is formatted with "u",
            // the universal sortable form, in the conflict message.
            if (recovery.Evidence is not null)
            {
                throw PeldedexErrorHandler.Conflict(
                    $"Recovery is still open, started at {recovery.Evidence.StartedAt:u}. " +
                    "Run recovery before changing mods or packs.");
            }

            // Loaded while holding the gate, so a second change folds onto the one it waited behind
            // instead of planning against a document that is about to be overwritten.
            var document = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            // A change builds on the staged list when one exists and on the saved list otherwise.
            // Two staged changes in a row therefore add up instead of replacing each other.
            var current = document.Staged ?? document.Mods;
            // Packs follow the same rule: the staged packs if present, else the saved ones.
            var currentPacks = document.StagedPacks ?? document.Packs;

            // Resource packs and shaders are handled here. They are staged as mod entries, and the
            // pack list is rewritten alongside them.
            if (payload.Change.Kind == ServerModChangeKind.StartupFiles)
            {
                var packList = currentPacks.ToList();
                if (payload.Change.WantsRemoval)
                {
                    // Either id from the caller finds the pack, and only the first match is
                    // removed.
                    var index = packList.FindIndex(pack =>
                        pack.ProjectId == payload.Change.ProjectId ||
                        pack.ProjectId == payload.Change.VersionId);
                    // Nothing is written when no pack matches.
                    if (index < 0)
                    {
                        throw new ModPlanningException("No resource pack or shader with that id is in the list.");
                    }

                    // The removed pack is kept so its name can go into the message after the list
                    // has changed.
                    var removed = packList[index];
                    packList.RemoveAt(index);
                    // The files it provided leave the profile with it. A set that had another pack behind the
                    // one removed keeps them until enough content overwrites them, which Minecraft allows.
                    await WriteStagedAsync(
                            context, document, current, packList, cancellationToken)
                        .ConfigureAwait(false);

                    // Messages are kept per profile and later read back into the projection's
                    // message field.
                    _lastMessage[payload.ProfileId] = removed.Name + " will be removed from the resource packs.";
                    return;
                }

                // One at a time: a player stacking two packs at once would trip over which of them
                // wins the shared background, and the single row the description shows is really one pack.
                if (payload.Change.FileKind is not PackageProvidedFileKind.ResourcePack
                    and not PackageProvidedFileKind.ShaderPack)
                {
                    // Any other provided-file kind is refused before anything is written.
                    throw new ModPlanningException(
                        "Shaders and resource packs appear in the mod list, and " +
                        "everything else a modpack provides is applied as part of it.");
                }

                packList.Clear();
                // Modrinth sources go through the dependency planner with allowAnyLoader set,
                // since a resource pack or shader is not tied to the server's loader. Any other
                // source is treated as a Workshop item.
                var (entry, references, overwritesFiles) =
                    await (payload.Change.Source switch
                    {
                        ModSourceKind.Modrinth => AddModrinthDependencyAsync(
                            context.RequirePlanner(), current, payload.Change.ProjectId,
                            payload.Change.VersionId, cancellationToken, allowAnyLoader: true),
                        _ => AddWorkshopItemAsync(
                            context,
                            current,
                            payload.Change.ProjectId,
                            payload.Change.VersionId,
                            cancellationToken)
                    }).ConfigureAwait(false);
                // The new entry is appended to the current list, and the staged pack list is
                // written as empty.
                await WriteStagedAsync(context, document, [..current, entry], [], cancellationToken)
                    .ConfigureAwait(false);

                // Runs only after the staged write has succeeded, and it checks the write targets
                // named by the returned references.
                await EnsureStartupFilesWriteTargetsAreWritableAsync(context, references, cancellationToken)
                    .ConfigureAwait(false);

                // The next start copies the references over whatever is in the profile's folder already,
                // which is how every later start picks the file up, and what makes being told about the
                // overwrite below true. Re-staging the same pack writes exactly what is likely already
                // in place, so telling someone it would replace their own file in that case could only
                // ever be wrong.
                var replacesFiles = overwritesFiles && document.Staged is not null ||
                                    !PacksEqual(document.Packs, currentPacks);

                // Example: a shader "Soft" at version "2.1" that replaces nothing gives "Soft
                // (2.1) will be used as the shader the next server start copies in."
                _lastMessage[payload.ProfileId] = entry.Title + " (" + entry.VersionName + ") will be " +
                                                  (payload.Change.FileKind == PackageProvidedFileKind.ShaderPack
                                                      ? "used as the shader the next server start copies in"
                                                      : "copied in as a resource pack the next time the server starts") +
                                                  (replacesFiles
                                                      ? ", replacing the resource packs or shaders already " +
                                                        "used there; nothing else in the folder is removed."
                                                      : ".");
                return;
            }

            // Pack changes are accepted only from Modrinth. Any other source throws before the
            // staged write, so the document is left untouched.
            if (payload.Change.Kind == ServerModChangeKind.Pack)
            {
                // Title and ProjectId are dereferenced with ! and so are expected to be set for a
                // Pack change. Version is parsed into companion choices first.
                var withPack = payload.Change.Source == ModSourceKind.Modrinth
                    ? await AddPackAsync(context.RequirePlanner(), current,
                        payload.Change.Title!, payload.Change.ProjectId!,
                        ParseCompanions(payload.Change.Version), cancellationToken).ConfigureAwait(false)
                    : throw new ModPlanningException(
                        "This game installs mod packs with its own tools, and a server keeps its own list. " +
                        "Subscribe to the pack on Steam instead.");
                await WriteStagedAsync(context, document, withPack, currentPacks, cancellationToken)
                    .ConfigureAwait(false);

                // The message is based on how much the list grew. With 10 mods before and 14 after
                // it reads "4 mods will install with the pack after you save."; with no growth it
                // says everything is already added.
                _lastMessage[payload.ProfileId] = withPack.Count == current.Count
                    ? "Everything the pack asks for is already added; it will install after you save."
                    : withPack.Count - current.Count + " mods will install with the pack after you save.";
                return;
            }

            // Every branch of the switch below either sets both next and summary, or returns or
            // throws before the shared write at the end.
            IReadOnlyList<ModSetEntry> next;
            string summary;
            switch (payload.Change.Kind)
            {
                case ServerModChangeKind.Add:
                    // Only the planned entry is used here. The other two tuple values are
                    // discarded, unlike in the startup-files branch.
                    var (entry, _, _) = await (payload.Change.Source switch
                    {
                        ModSourceKind.Modrinth => AddModrinthAsync(
                            context.RequirePlanner(), current, payload.Change.ProjectId!,
                            payload.Change.Version,
                            cancellationToken),
                        _ => AddWorkshopAsync(
                            context,
                            current,
                            payload.Change.ProjectId!,
                            payload.Change.Version,
                            cancellationToken)
                    }).ConfigureAwait(false);
                    // The lock check comes after planning but before the write, so a locked
                    // project throws and nothing is staged.
                    RequireNotLocked(currentPacks, payload.Change.ProjectId!);
                    next = [..current, entry];
                    summary = entry.Title + " (" + entry.VersionName + ") will install after you save.";
                    break;
                case ServerModChangeKind.Remove:
                    // The pack-ownership check comes before the lock check. The verb passed in,
                    // "remove", is what the refusal is worded with.
                    RequireNotPackOwned(current, payload.Change.ProjectId!, "remove");
                    RequireNotLocked(currentPacks, payload.Change.ProjectId!);
                    // The current list and a ModChange built for removal of this project are
                    // passed to OwnedBy.Apply, and its result becomes the staged list.
                    next = OwnedBy.Apply(current, new ModChange { ProjectId = payload.Change.ProjectId!, Enabled = false, Act = Act.Remove, OnError = OnError.Fail });
                    summary = "The mod will be removed on next save.";
                    break;
                case ServerModChangeKind.Enable:
                case ServerModChangeKind.Disable:
                    RequireNotPackOwned(current, payload.Change.ProjectId!, "change");
                    RequireNotLocked(currentPacks, payload.Change.ProjectId!);
                    // Enable and Disable share this path. The only difference is the boolean
                    // derived from the kind.
                    next = SetEnabledInList(current, payload.Change.ProjectId!, payload.Change.Kind == ServerModChangeKind.Enable);
                    var enabling = payload.Change.Kind == ServerModChangeKind.Enable;
                    summary = $"That mod will be {(enabling ? "enabled" : "disabled")} on the next save, regardless of who requires it.";
                    break;
                case ServerModChangeKind.Move:
                    // ToPosition is read with .Value, so a Move without a position throws
                    // InvalidOperationException from Nullable instead of staging.
                    next = Move(
                        context,
                        current,
                        payload.Change.ProjectId!,
                        payload.Change.ToPosition!.Value);
                    summary = "The mod order will be saved.";
                    break;
                case ServerModChangeKind.UpdateAll:
                    // Updates are planned against the current list, which may already hold staged
                    // changes.
                    next = await UpdateAllAsync(context, current, cancellationToken).ConfigureAwait(false);
                    summary = "Updates will apply together with any other staged changes on save.";
                    break;
                case ServerModChangeKind.SetLimit:
                    // The limit is written straight into the set document and bypasses
                    // WriteStagedAsync. A limit of 0 is stored as null, meaning no limit; 30 gives
                    // "30 mods can be active at once."
                    await context.Store.WriteSetAsync(
                        document with { ActiveModLimit = payload.Change.Limit == 0 ? null : payload.Change.Limit },
                        cancellationToken).ConfigureAwait(false);
                    _lastMessage[payload.ProfileId] =
                        payload.Change.Limit == 0
                            ? "There will be no mod limit."
                            : $"{payload.Change.Limit} mods can be active at once.";
                    return;
                // Kinds already handled above never reach this switch, so only unknown kinds end
                // up here.
                default:
                    throw new ModPlanningException("That change type is not supported.");
            }

            // The packs are written back unchanged for every kind handled in this switch.
            await WriteStagedAsync(context, document, next, currentPacks, cancellationToken).ConfigureAwait(false);
            _lastMessage[payload.ProfileId] = summary;
        }, cancellationToken).ConfigureAwait(false);
        // The projection reads the store again after the gate is released, so it reflects what was
        // just written.
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the profile view in two steps. It first reads the saved set, history, restore points
    /// and intent, and inspects the mod folders unless a deployment is running. It then combines
    /// these with cached update results, the pending apply, staged changes, config-merge choices
    /// and the last message into one result.
    /// </summary>
    private async Task<ServerModsResult> ProjectAsync(
        ModContext context, CancellationToken cancellationToken)
    {
        var profileId = context.Profile.Id;
        var document = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        var history = await context.Store.ReadHistoryAsync(cancellationToken).ConfigureAwait(false);
        var restorePoints = await context.Store.ListRestorePointsAsync(cancellationToken).ConfigureAwait(false);
        var intent = await context.Store.ReadIntentAsync(cancellationToken).ConfigureAwait(false);
        // While a deployment runs, progress holds its status text. That text is used both as the
        // pending apply's due line and as the result's progress.
        var running = _running.TryGetValue(profileId, out var progress);
        ModFolderInspection inspection;
        if (running)
        {
            // The deployment is caring for the folders; Inspect would report its own half-done
            // work as changed files, which is not true and would offer to fix it.
            inspection = new ModFolderInspection(
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }
        else
        {
            try
            {
                // The folders are compared with the saved mods, not the staged ones.
                inspection = await context.Deployment.InspectAsync(
                    document.Mods, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException error)
            {
                // A data error does not fail the projection. Its message becomes the only entry in
                // the first list of the inspection.
                inspection = new ModFolderInspection(
                    new[] { error.Message }, Array.Empty<string>(), Array.Empty<string>());
            }
        }

        // Without a cached snapshot, the default struct has null Updates, which the next line
        // treats as empty. CheckedAt is then reported as null.
        var updates = _updates.TryGetValue(profileId, out var snapshot) ? snapshot : default;
        // Keyed by project id with ordinal comparison. Two updates for the same project id would
        // make ToDictionary throw.
        var updatesById = (updates.Updates ?? Array.Empty<ModUpdateAvailable>())
            .ToDictionary(update => update.ProjectId, StringComparer.Ordinal);

        ServerModPendingApplyItem? pending = null;
        if (document.PendingApply != null)
        {
            var apply = document.PendingApply;
            // The due text is chosen in order: the running progress; for the WhenEmpty timing,
            // what WaitingForAsync reports, falling back to "Starting shortly."; otherwise
            // "Starting shortly."
            var due = running
                ? progress!
                : apply.Timing == ModApplyTiming.WhenEmpty
                    ? await WaitingForAsync(profileId, cancellationToken).ConfigureAwait(false) ?? "Starting shortly."
                    : "Starting shortly.";
            // The rollback flag is true only when a restore point id was recorded with the apply.
            pending = new ServerModPendingApplyItem(
                apply.Timing, apply.RequestedAtUtc, apply.RequestedBy,
                apply.RollbackRestorePointId != null, apply.RestoreWorld, due);
        }

        // Config merges are computed once: the rows to decide on, and the summary line of
        // the same comparison, which the what-will-change list needs anyway.
        IReadOnlyList<ServerModConfigItem>? configChanges = null;
        // With nothing staged there are no change lines. Otherwise each difference between the
        // saved and staged lists is described as one line.
        var changes = document.Staged == null
            ? new List<string>()
            : ModSetRules.Diff(document.Mods, document.Staged).Select(ModSetRules.Describe).ToList();
        // The pack sentence and config comparison appear only when both mods and packs are staged.
        if (document.Staged != null && document.StagedPacks != null)
        {
            // The one sentence about the pack (spec 31.2).
            var to = document.StagedPacks.FirstOrDefault();
            var from = document.Packs.FirstOrDefault();
            // Example: from "Atlas 1.0" to "Atlas 1.2" gives "Update Atlas 1.0 → 1.2". Different
            // titles give "Replace … with …". A missing side gives Install or Remove. Both missing
            // gives the plain "Change the mod pack".
            changes.Insert(0, from == null && to == null
                ? "Change the mod pack"
                : from == null
                    ? $"Install the mod pack {to!.Title} {to.VersionNumber}"
                    : to == null
                        ? $"Remove the mod pack {from.Title}"
                        : from.Title == to.Title
                            ? $"Update {to.Title} {from.VersionNumber} → {to.VersionNumber}"
                            : $"Replace {from.Title} with {to.Title} {to.VersionNumber}");
            try
            {
                // Only merges of kind KeepYours become config rows for the user to decide on.
                var merges = PlanConfig(context, document);
                configChanges = merges
                    .Where(item => item.Kind == ModConfigMergeKind.KeepYours)
                    .Select(item => new ServerModConfigItem(item.Path, item.ModTitle, item.ModVersionNumber))
                    .ToArray();
                // The summary line is added only when the comparison found at least one merge.
                if (merges.Count > 0) changes.Add(ModPackConfigMerge.Describe(merges));
            }
            catch (Exception error) when (error is IOException or InvalidDataException)
            {
                // IO and data errors become a change line, and configChanges stays null, so no
                // choice is demanded.
                changes.Add("Peldedex could not compare the pack's config files: " + error.Message);
            }
        }
        else if (document.Staged != null && changes.Count == 0)
            changes.Add("Download the newest copies from the Workshop");
        // Blocking problems are looked for only in the staged list.
        var problems = document.Staged == null
            ? new List<string>()
            : ModSetRules.FindBlockingProblems(document.Staged).ToList();
        // Unresolved config choices are reported as one extra blocking problem.
        if (configChanges != null && configChanges.Any(item => item.NeedsChoice))
            problems.Add("Choose Keep mine or Take new for every config file marked as needing your choice.");
        // Unknown files are passed on only when the deployment lets them block a start. The
        // intent's restore point is shown only when nothing is running. Player mods are computed
        // from the saved mods, not the staged ones.
        return new ServerModsResult(
            profileId, true, null,
            context.Declaration.LoaderDisplayName,
            context.Declaration.Source.GameVersion ?? string.Empty,
            SourceName(context.Provider),
            document.Generation,
            document.Mods.Select(mod => Item(context, mod, updatesById, document)).ToArray(),
            document.Staged?.Select(mod => Item(context, mod, updatesById, document)).ToArray(),
            changes, problems,
            (context.Deployment.UnknownFilesBlockStart ? inspection.UnknownFiles : Array.Empty<string>()),
            inspection.ChangedFiles, inspection.MissingFiles,
            pending,
            running ? progress : null,
            !running && intent != null ? intent.RestorePointId : null,
            document.Mods
                .Where(mod => mod.PackId == null)
                .Select(mod => Item(context, mod, updatesById, document)).ToArray(),
            history.Records.Select(HistoryItem).ToArray(),
            restorePoints.Select(RestorePointItem).ToArray(),
            updates.Updates != null ? updates.CheckedAt : null,
            _lastMessage.TryGetValue(profileId, out var message) ? message : null,
            context.Provider,
            context.Declaration.LoadOrder,
            CanApplyOrder: context.IsModrinth
                && context.Declaration.Deployment == GameAdapterModDeploymentKind.Folder,
            CanManageMods: context.Provider != GameAdapterModSourceProviderKind.CurseForge,
            CurrentPack: PackItem(context.Deployment.PackTitle,
                document.Packs.FirstOrDefault(), document.Mods),
            PreparedPack: document.StagedPacks == null ? null
                : PackItem(context.Deployment.PackTitle,
                    document.StagedPacks.FirstOrDefault(), document.Staged ?? document.Mods),
            ConfigChanges: configChanges,
            SiblingProfiles: await ListSiblingsAsync(context, cancellationToken).ConfigureAwait(false),
            PlayerMods: await PlayersAsync(
                context, document, document.Mods.Select(mod => Item(context, mod, updatesById, document)).ToArray(),
                cancellationToken).ConfigureAwait(false));
    }
}
