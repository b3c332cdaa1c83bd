/*
 * Copies every enabled mod's .pak files flat into one folder and writes a list file of their full
 * paths, each followed by CRLF. A JSON record keyed by project id holds each mod's bundle hash and
 * the name and size of each pak copied. InspectAsync compares that record against the disk and
 * against the list text the record implies. DeployAsync validates every mod before touching disk,
 * deletes recorded paks no longer wanted, copies all planned paks again, writes the list and then
 * a freshly built record, and finally re-inspects and throws if anything still differs.
 */
using System.Text;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Mods;

/// <summary>
/// Writes every mod's .pak files side by side in a single folder (Conan Exiles) and writes a plain text file
/// listing their full paths, one per line with Windows line endings. Peldedex keeps a record of what it wrote,
/// keyed by project id, and never touches a file it did not record.
/// </summary>
public sealed class ConanPakListDeployment(string folder, string listFile, string stateDirectory) : IModDeployment
{
    public sealed record DeployedItem(string Bundle, IReadOnlyList<DeployedPak> Paks);

    /// <param name="Size">The size recorded when the file was copied, so the file is not hashed again every time mods are
    /// inspected. A different size means the file was changed, which is only a compare and never a hash.</param>
    public sealed record DeployedPak(string Name, long Size);

    private string RecordPath => Path.Combine(stateDirectory, "deployed-paks.json");

    public bool UnknownFilesBlockStart => false;

    public string Folder => folder;

    public async Task<ModFolderInspection> InspectAsync(
        IReadOnlyList<ModSetEntry> mods,
        CancellationToken cancellationToken)
    {
        var record = ReadRecord();
        var changed = new List<string>();
        var missing = new List<string>();
        var expectedLines = new List<string>();
        foreach (var mod in ModDeployments.Enabled(mods))
        {
            // A mod with no entry or a different hash is reported by title, and its paks add no
            // lines to the expected list.
            if (!record.TryGetValue(mod.ProjectId, out var item) || item.Bundle != mod.Sha512)
            {
                missing.Add(mod.Title);
                continue;
            }
            foreach (var pak in item.Paks)
            {
                var destination = Path.Combine(folder, pak.Name);
                if (!File.Exists(destination))
                {
                    missing.Add(pak.Name);
                }
                else if (new FileInfo(destination).Length != pak.Size)
                {
                    changed.Add(pak.Name);
                }
                // Expected lines follow enabled-mod order, then the recorded pak order, and
                // include paks found missing.
                expectedLines.Add(destination);
            }
        }
        // An absent list file reads as null.
        string? list = File.Exists(listFile) ? await File.ReadAllTextAsync(listFile, cancellationToken).ConfigureAwait(false) : null;
        var expectedList = expectedLines.Count == 0 ? string.Empty : BuildList(expectedLines);
        // With nothing expected, an absent, empty or whitespace-only list passes; otherwise the
        // text must match exactly, e.g. paks A and B need "A\r\nB\r\n".
        if (expectedLines.Count == 0 ? !string.IsNullOrWhiteSpace(list) : list != expectedList)
        {
            changed.Add(Path.GetFileName(listFile));
        }
        // Unknown files are never reported.
        return new ModFolderInspection(Array.Empty<string>(), changed, missing);
    }

    public async Task DeployAsync(
        IReadOnlyList<ModSetEntry> previous,
        IReadOnlyList<ModSetEntry> target,
        ModContentStore store,
        CancellationToken cancellationToken)
    {
        var record = ReadRecord();
        var next = new Dictionary<string, DeployedItem>(StringComparer.Ordinal);
        var lines = new List<string>();
        // Case-insensitive, so "Map.pak" and "map.pak" collide, whether they come from two mods or
        // from one.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<(ModSetEntry Mod, IReadOnlyList<WorkshopBundleFile> Paks)>();

        foreach (var mod in ModDeployments.Enabled(target))
        {
            ModDeployments.RequireDownloaded(mod);
            // Only files ending in .pak, in any case, are used; everything else in the bundle is
            // ignored.
            var paks = (await WorkshopBundle.ReadAsync(store, mod.Sha512, cancellationToken).ConfigureAwait(false))
                .Where(file => file.RelativePath.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (paks.Length == 0)
            {
                throw new InvalidDataException(mod.Title + " has no .pak file, so it is not a Conan Exiles mod.");
            }
            foreach (var pak in paks)
            {
                // Any subfolder in the bundle path is dropped, which is why names must be unique
                // across all mods.
                var name = Path.GetFileName(pak.RelativePath);
                if (!ModSetRules.IsSafeFileName(name, ".pak"))
                {
                    throw new InvalidDataException(mod.Title + " has a .pak file name Peldedex cannot use.");
                }
                if (!names.Add(name))
                {
                    throw new InvalidDataException("Two mods both ship " + name + ". Remove one of them.");
                }
            }
            plan.Add((mod, paks));
        }

        Directory.CreateDirectory(folder);

        // Only files Peldedex recorded are ever removed; anything else already sitting in the folder is left alone and the
        // game loads it as well, which is the user's business.
        var keep = plan.SelectMany(item => item.Paks.Select(pak => Path.GetFileName(pak.RelativePath))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Reads every recorded item, including ones whose hash changed, but deletes only names no
        // planned mod ships.
        foreach (var old in record.Values.SelectMany(item => item.Paks).Where(pak => !keep.Contains(pak.Name)))
        {
            var destination = Path.Combine(folder, old.Name);
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
        }

        // Every planned pak is copied again, even if the same file is already in place.
        foreach (var (mod, paks) in plan)
        {
            var placed = new List<DeployedPak>();
            foreach (var pak in paks)
            {
                var name = Path.GetFileName(pak.RelativePath);
                var destination = Path.Combine(folder, name);
                await WorkshopBundle.CopyOutAsync(store, pak, destination, cancellationToken).ConfigureAwait(false);
                // The size stored is the bundle file's size, which InspectAsync later compares
                // with the copied file's length.
                placed.Add(new DeployedPak(name, pak.Size));
                lines.Add(destination);
            }
            // The new record is built from scratch, so removed mods drop out of it.
            next[mod.ProjectId] = new DeployedItem(mod.Sha512, placed);
        }

        // The list is written without a byte order mark, in the same order as the copies.
        await AtomicFile.WriteAllTextAsync(listFile, BuildList(lines), new UTF8Encoding(false), null, cancellationToken).ConfigureAwait(false);
        WriteRecord(next);
        // The record now matches the target, so this reports any copy whose size is wrong or
        // missing and any list text that differs.
        if (!(await InspectAsync(target, cancellationToken).ConfigureAwait(false)).IsClean)
        {
            throw new InvalidDataException("The Conan Exiles mod folder does not match the mod list after copying.");
        }
    }

    /// <summary>
    /// Every path, including the last, is followed by CRLF; an empty list gives an empty string.
    /// </summary>
    internal static string BuildList(IReadOnlyList<string> paths) =>
        string.Concat(paths.Select(path => path + "\r\n"));

    private Dictionary<string, DeployedItem> ReadRecord()
    {
        if (!File.Exists(RecordPath))
        {
            return new Dictionary<string, DeployedItem>(StringComparer.Ordinal);
        }
        // A missing file or a JSON null both give an empty record, copied into an ordinal
        // dictionary.
        var stored = JsonSerializer.Deserialize<Dictionary<string, DeployedItem>>(File.ReadAllText(RecordPath), PeldedexJson.Options);
        return stored is null ? new Dictionary<string, DeployedItem>(StringComparer.Ordinal) : new Dictionary<string, DeployedItem>(stored, StringComparer.Ordinal);
    }

    private void WriteRecord(Dictionary<string, DeployedItem> record)
    {
        Directory.CreateDirectory(stateDirectory);
        AtomicFile.WriteJson(RecordPath, record, PeldedexJson.Options);
    }
}
