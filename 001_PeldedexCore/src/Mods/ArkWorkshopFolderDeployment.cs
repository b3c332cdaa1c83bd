/*
 * Keeps one folder and one .mod file per enabled mod in the Mods folder, named by project id, and
 * tracks in a JSON record which bundle hash each id was expanded from. InspectAsync reads that
 * record and reports a mod's title as missing when its record entry, hash, folder or .mod file
 * does not match; it never reports unknown or changed files. DeployAsync first checks every
 * enabled mod, then removes recorded ids that are gone or have a new hash, and then expands every
 * id left out of the record. The record is written after removals and again after each expansion.
 */
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Mods;

/// <summary>
/// Lays each mod out in the <c>ShooterGame\Content\Mods</c> folder: a folder named by the workshop id holding the
/// mod's files, with a <c>.mod</c> file beside it under the same id. Peldedex keeps a record of the bundle each id was
/// built from and replaces a folder whenever that changes.
/// </summary>
public sealed class ArkWorkshopFolderDeployment(string folder, string stateDirectory) : IModDeployment
{
    private string RecordPath => Path.Combine(stateDirectory, "deployed-ark.json");

    public bool UnknownFilesBlockStart => false;

    public string Folder => folder;

    public Task<ModFolderInspection> InspectAsync(IReadOnlyList<ModSetEntry> mods, CancellationToken cancellationToken)
    {
        var record = ReadRecord();
        var missing = new List<string>();
        foreach (var mod in ModDeployments.Enabled(mods))
        {
            // Only existence is checked, not content: a recorded id with the right hash, a folder
            // and a .mod file passes even if files inside were edited.
            if (!record.TryGetValue(mod.ProjectId, out var bundle) || bundle != mod.Sha512
                || !Directory.Exists(Path.Combine(folder, mod.ProjectId))
                || !File.Exists(Path.Combine(folder, mod.ProjectId + ".mod")))
            {
                missing.Add(mod.Title);
            }
        }
        return Task.FromResult(new ModFolderInspection(Array.Empty<string>(), Array.Empty<string>(), missing));
    }

    public async Task DeployAsync(
        IReadOnlyList<ModSetEntry> previous,
        IReadOnlyList<ModSetEntry> target,
        ModContentStore store,
        CancellationToken cancellationToken)
    {
        var record = ReadRecord();
        var enabled = ModDeployments.Enabled(target);
        foreach (var mod in enabled)
        {
            // Runs for every enabled mod before the folder or record is touched.
            ModDeployments.RequireDownloaded(mod);
        }
        Directory.CreateDirectory(folder);
        // A removed mod, or one whose bundle has changed, must not leave a recorded folder behind, or the old version
        // would stay in play.
        foreach (var (id, bundle) in record.ToArray())
        {
            // An entry survives only if the same id is enabled with the same hash; a mod whose
            // hash changed is removed here and, being gone from the record, expanded again by the
            // loop below.
            var still = enabled.Any(mod => mod.ProjectId == id && mod.Sha512 == bundle);
            if (!still)
            {
                RemoveItem(id);
                record.Remove(id);
            }
        }
        // Saving now keeps the removals on record before any slow expansion starts.
        WriteRecord(record);
        foreach (var mod in enabled.Where(mod => !record.ContainsKey(mod.ProjectId)))
        {
            // Clears whatever is already at this id, such as a partly expanded folder left when an
            // earlier run stopped before its record write.
            RemoveItem(mod.ProjectId);
            var files = await WorkshopBundle.ReadAsync(store, mod.Sha512, cancellationToken).ConfigureAwait(false);
            await ArkWorkshopMod.ExpandAsync(store, files, mod.ProjectId, folder, cancellationToken).ConfigureAwait(false);
            record[mod.ProjectId] = mod.Sha512;
            // Saving after each mod means a stop part way through leaves recorded only the ids
            // that were fully expanded.
            WriteRecord(record);
        }
    }

    private void RemoveItem(string id)
    {
        // Nothing is deleted for an id that IsNumericId rejects.
        if (!ModSetRules.IsNumericId(id))
        {
            return;
        }
        var mod = Path.Combine(folder, id);
        if (Directory.Exists(mod))
        {
            // A linked folder throws instead of being deleted recursively.
            if ((new DirectoryInfo(mod).Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Mods\\" + id + " is a link. Peldedex does not remove links.");
            }
            Directory.Delete(mod, true);
        }
        var metadata = Path.Combine(folder, id + ".mod");
        if (File.Exists(metadata))
        {
            File.Delete(metadata);
        }
    }

    private Dictionary<string, string> ReadRecord()
    {
        if (!File.Exists(RecordPath))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        // A missing file or a JSON null both give an empty record; the result is copied into an
        // ordinal dictionary so id lookups are case-sensitive.
        var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RecordPath), PeldedexJson.Options);
        return stored is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(stored, StringComparer.Ordinal);
    }

    private void WriteRecord(Dictionary<string, string> record)
    {
        Directory.CreateDirectory(stateDirectory);
        AtomicFile.WriteJson(RecordPath, record, PeldedexJson.Options);
    }
}
