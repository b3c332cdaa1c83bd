/*
 * Holds helper classes nested in ServerModCoordinator, each carrying the coordinator and the
 * values for one operation in public fields that must be set before its method runs. StageEdit
 * reads the mod set document and checks that the profile is idle. It then applies one edit to the
 * staged copy, or to the live lists when nothing is staged yet, validates the result and writes it
 * back. ApplyRun and RestoreRun report progress and put configs and deployed mods back to an
 * earlier state. HashMatch and ProjectMatch are small predicates, ConfigPathResolver turns
 * templated config paths into resolved ones, and ItemMapper builds display items that include any
 * available update version.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
  private sealed partial class StageEdit
  {
    /// <summary>
    /// The caller fills these fields before StageAsync. The payload supplies the action and
    /// whichever of ProjectId, Reference, Choice and Index that action reads.
    /// </summary>
    public ServerModCoordinator coordinator;

    public ModContext context;

    public StageServerModChangePayload payload;

    public CancellationToken cancellationToken;

    /// <summary>Applies one staged edit to the working copy: config choices and clearing write the document directly, every
    /// other edit rewrites the staged mod list and its packs after validating it.</summary>
    internal async Task StageAsync()
    {
      ModSetDocument document = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
      // Runs before every action, including Discard and ChooseConfig, so no branch writes the
      // document unless this check passes.
      coordinator.RequireIdle(payload.ProfileId, document);
      // Edits start from the staged list when one exists, so successive edits build on each other
      // until they are discarded.
      IReadOnlyList<ModSetEntry> mods = document.Staged ?? document.Mods;
      IReadOnlyList<ModPackRecord> packs = document.StagedPacks ?? document.Packs;
      // This is null when no config choice has been made yet.
      IReadOnlyDictionary<string, ModConfigChoice>? choices = document.ConfigChoices;
      IReadOnlyList<ModSetEntry> updated;
      switch (payload.Action)
      {
        case ServerModStageAction.Discard:
          // Discard clears the staged lists and the config choices together, so the live Mods and
          // Packs become the current view again.
          await context.Store.WriteSetAsync(document with
          {
            Staged = null,
            StagedPacks = null,
            ConfigChoices = null
          }, cancellationToken).ConfigureAwait(false);
          return;
        case ServerModStageAction.ChooseConfig:
          {
            // Copies the existing choices into a new ordinal-keyed dictionary and sets the choice
            // for Reference, replacing an earlier one with the same key. This throws if Choice is
            // absent.
            Dictionary<string, ModConfigChoice> dictionary = new(choices ?? new Dictionary<string, ModConfigChoice>(), StringComparer.Ordinal)
            {
              [payload.Reference] = payload.Choice!.Value
            };
            // The limit is checked after insertion, so replacing an existing key never trips it,
            // but adding the 5001st distinct key does.
            if (dictionary.Count > 5000)
            {
              throw new InvalidOperationException("Too many config choices.");
            }

            await context.Store.WriteSetAsync(document with { ConfigChoices = dictionary }, cancellationToken).ConfigureAwait(false);
            return;
          }
        case ServerModStageAction.Add:
          updated = await context.RequirePlanner().AddAsync(mods, payload.ProjectId, cancellationToken).ConfigureAwait(false);
          break;
        case ServerModStageAction.Remove:
          {
            // Mods that belong to a pack are checked first, before removing, enabling, disabling
            // or updating them one at a time.
            ServerModCoordinator.RequireNotPackOwned(mods, payload.ProjectId, "remove");
            // Modrinth sets go through the planner, while other sources filter on ProjectId
            // directly.
            updated = context.IsModrinth
                ? context.RequirePlanner().Remove(mods, payload.ProjectId)
                : mods.Where(mod => mod.ProjectId != payload.ProjectId).ToArray();
            // An unchanged count means nothing matched. For example, removing an id absent from a
            // list of 3 mods still leaves 3, so this throws.
            if (updated.Count == mods.Count)
            {
              throw new ModPlanningException("That mod is not in the list.");
            }

            break;
          }
        case ServerModStageAction.Enable:
        case ServerModStageAction.Disable:
          {
            bool enable = payload.Action == ServerModStageAction.Enable;
            ServerModCoordinator.RequireNotPackOwned(mods, payload.ProjectId, enable ? "enable" : "disable");
            updated = context.IsModrinth
                ? context.RequirePlanner().SetEnabled(mods, payload.ProjectId, enable)
                : ServerModCoordinator.SetEnabledInList(mods, payload.ProjectId, enable);
            break;
          }
        case ServerModStageAction.Update:
          ServerModCoordinator.RequireNotPackOwned(mods, payload.ProjectId, "update");
          updated = context.IsModrinth
              ? await context.RequirePlanner().UpdateAsync(mods, payload.ProjectId, cancellationToken).ConfigureAwait(false)
              : await coordinator.UpdateWorkshopAsync(context, mods, payload.ProjectId, cancellationToken).ConfigureAwait(false);
          break;
        case ServerModStageAction.UpdateAll:
          updated = await coordinator.UpdateAllAsync(context, mods, cancellationToken).ConfigureAwait(false);
          break;
        case ServerModStageAction.AddWorkshop:
          updated = await coordinator.AddWorkshopAsync(context, mods, payload.Reference, cancellationToken).ConfigureAwait(false);
          break;
        case ServerModStageAction.AddCurseForge:
          updated = await coordinator.AddCurseForgeAsync(context, mods, payload.Reference, cancellationToken).ConfigureAwait(false);
          break;
        case ServerModStageAction.Move:
          // Index.Value throws when the payload carries no index.
          updated = ServerModCoordinator.Move(context, mods, payload.ProjectId, payload.Index.Value);
          break;
        // Installing a pack changes both the mod list and the pack list, so the returned pair
        // replaces both and both are written below.
        case ServerModStageAction.InstallPack:
          {
            (IReadOnlyList<ModSetEntry> Mods, IReadOnlyList<ModPackRecord> Packs) staged = await coordinator
                .StageModrinthPackAsync(context, mods, packs, payload.ProjectId, cancellationToken).ConfigureAwait(false);
            updated = staged.Mods;
            packs = staged.Packs;
            break;
          }
        case ServerModStageAction.RemovePack:
          if (packs.Count == 0)
          {
            throw new ModPlanningException("No mod pack is installed.");
          }

          // Drops every entry that has a PackId and clears all pack records, which leaves only the
          // mods added individually.
          updated = mods.Where(mod => mod.PackId is null).ToArray();
          packs = Array.Empty<ModPackRecord>();
          break;
        default:
          throw new InvalidDataException("Unknown mod change.");
      }

      // Only list edits reach this validation. Discard and ChooseConfig return earlier and skip
      // it.
      ModSetRules.Validate(updated, context.Declaration.FileExtension);
      // Stores the updated lists as the staged copy, leaving the live lists in the document
      // untouched by this edit.
      await ServerModCoordinator.WriteStagedAsync(context, document, updated, packs, cancellationToken).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Matches a Modrinth file whose Sha512 equals hash by ordinal string equality, so letter case
  /// must agree.
  /// </summary>
  private sealed class HashMatch
  {
    public string hash;

    public HashMatch()
    {
    }

    internal bool IsMatch(ModrinthFile file)
    {
      return file.Sha512 == hash;
    }
  }

  /// <summary>
  /// Matches set entries whose ProjectId equals the Id of the held project.
  /// </summary>
  private sealed class ProjectMatch
  {
    public ModrinthProject project;

    public ProjectMatch()
    {
    }

    internal bool IsProject(ModSetEntry mod)
    {
      return mod.ProjectId == project.Id;
    }
  }

  /// <summary>
  /// Holds the state of one apply run. rollbackPoint may be null, in which case RollBackAsync
  /// rebuilds the configs from configPlan instead.
  /// </summary>
  private sealed class ApplyRun
  {
    public ServerModCoordinator coordinator;

    public ModContext context;

    public Guid profileId;

    public PeldedexActivityItem activity;

    public ModRestorePointManifest rollbackPoint;

    public IReadOnlyList<ModConfigMergeItem> configPlan;

    public ModSetDocument set;

    public IReadOnlyList<ModSetEntry> target;

    public ApplyRun()
    {
    }

    internal async Task ReportAsync(string message, int percent)
    {
      // Records the latest message for the profile in _running first. It then keeps the activity
      // item that is returned, so the next report updates that item.
      coordinator._running[profileId] = message;
      PeldedexActivityItem peldedexActivityItem = await coordinator._activity.ReportUpdateProgressAsync(activity, message, percent).ConfigureAwait(continueOnCapturedContext: false);
      activity = peldedexActivityItem;
    }

    internal Task ReportAsync(string message)
    {
      // When no progress is given, 15 percent is reported.
      return ReportAsync(message, 15);
    }

    /// <summary>Puts the configs back, from the snapshot where one was taken and otherwise by reapplying the config plan, then
    /// deploys the target mod set.</summary>
    internal async Task<bool> RollBackAsync(CancellationToken stoppedToken)
    {
      if (rollbackPoint is not null)
      {
        context.Store.RestoreConfig(rollbackPoint, context.ConfigPaths);
      }
      else
      {
        await coordinator.ApplyConfigPlanAsync(context, configPlan, stoppedToken).ConfigureAwait(false);
      }

      // Deploys target in place of set.Mods. The method returns true once both steps finish, and
      // an exception from either step propagates to the caller.
      await context.Deployment.DeployAsync(set.Mods, target, coordinator._content, stoppedToken).ConfigureAwait(false);
      return true;
    }
  }

  /// <summary>
  /// Restores the configs from point and then deploys point.Mods in place of set.Mods, returning
  /// true when both steps succeed.
  /// </summary>
  private sealed class RestoreRun
  {
    public ModContext context;

    public ModRestorePointManifest point;

    public ServerModCoordinator coordinator;

    public ModSetDocument set;

    public RestoreRun()
    {
    }

    internal async Task<bool> RestoreAsync(CancellationToken stoppedToken)
    {
      context.Store.RestoreConfig(point, context.ConfigPaths);
      await context.Deployment.DeployAsync(set.Mods, point.Mods, coordinator._content, stoppedToken).ConfigureAwait(continueOnCapturedContext: false);
      return true;
    }
  }

  private sealed class ConfigPathResolver
  {
    public ServerModCoordinator coordinator;

    public string id;

    public ConfigPathResolver()
    {
    }

    internal string Resolve(string template)
    {
      // Substitutes the profile id before resolving. For example, with id "abc",
      // "{profile-id}/config" becomes "abc/config" and is then resolved against the root.
      return coordinator._paths.ResolveRootRelative(template.Replace("{profile-id}", id, StringComparison.Ordinal));
    }

    internal ModConfigPath ToConfigPath(string path)
    {
      // Keeps the unresolved template next to its resolved path.
      return new ModConfigPath(path, Resolve(path));
    }
  }

  private sealed partial class ItemMapper
  {
    /// <summary>
    /// Available updates, keyed by project id.
    /// </summary>
    public Dictionary<string, ModUpdateAvailable> updateById;

    public ModContext context;

    public bool running;

    public ItemMapper()
    {
    }

    internal ServerModItem ToItem(ModSetEntry mod)
    {
      ModUpdateAvailable modUpdateAvailable;
      // An update version is shown only for a mod outside any pack whose project has an available
      // update with a different VersionId. Mods owned by a pack never show one.
      return new ServerModItem(mod.ProjectId, mod.Slug, mod.Title, ServerModCoordinator.DisplayVersion(mod), mod.FileName, mod.Size, mod.Enabled, mod.ClientSide, mod.ServerSide, mod.AddedAsDependency, (mod.PackId == null && updateById.TryGetValue(mod.ProjectId, out modUpdateAvailable) && modUpdateAvailable.VersionId != mod.VersionId) ? modUpdateAvailable.VersionNumber : null, ServerModCoordinator.ProjectUrl(mod.Source, mod.Slug), mod.Source, mod.PackId, ServerModCoordinator.Notes(context, mod));
    }

    internal ServerModPackItem? ToPackItem(ModPackRecord pack, IReadOnlyList<ModSetEntry> mods)
    {
      if (pack != null)
      {
        ModUpdateAvailable modUpdateAvailable;
        // Counts the mods carrying this pack's id and links to the Modrinth page only when Slug is
        // set. A pack update is reported when the pack's ProjectId has an entry with a different
        // VersionId.
        return new(pack.Id, pack.Origin, pack.Title, pack.VersionNumber, mods.Count((ModSetEntry mod) => mod.PackId == pack.Id), pack.ConfigDefaults.Count, (pack.Slug == null) ? null : ("https://modrinth.com/modpack/" + pack.Slug), (pack.ProjectId != null && updateById.TryGetValue(pack.ProjectId, out modUpdateAvailable) && modUpdateAvailable.VersionId != pack.VersionId) ? modUpdateAvailable.VersionNumber : null, pack.IgnoredPaths, pack.IgnoredCount, pack.ProjectId);
      }

      // A null pack gives no item.
      return null;
    }
  }
}
