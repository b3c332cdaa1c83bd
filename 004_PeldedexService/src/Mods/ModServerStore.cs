using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Mods;
using Peldedex.Core.Serialization;

namespace Peldedex.Service.Mods;

/// <summary>
/// One server's mod state in its own folder: the mod set (<c>modset.json</c>), the change history
/// (<c>history.json</c>), the crash sentinel of an apply in flight (<c>intent.json</c>) and the
/// restore points (<c>restore-points/{id}/manifest.json</c>, with the config files captured
/// beside it under <c>config/</c>).
/// </summary>
internal sealed class ModServerStore
{
    private const string SetFileName = "modset.json";
    private const string HistoryFileName = "history.json";
    private const string IntentFileName = "intent.json";
    private const string ManifestFileName = "manifest.json";

    public ModServerStore(string directory)
    {
        Directory = Path.GetFullPath(directory);
    }

    public string Directory { get; }

    /// <summary>Where files found in a mods folder and moved aside are kept.</summary>
    public string QuarantineDirectory => Path.Combine(Directory, "quarantine");

    private string RestorePointsDirectory => Path.Combine(Directory, "restore-points");

    /// <summary>The server's mod set; a server with none has an empty one.</summary>
    public async Task<ModSetDocument> ReadSetAsync(CancellationToken cancellationToken)
    {
        var document = await ReadAsync<ModSetDocument>(Path.Combine(Directory, SetFileName), cancellationToken)
            .ConfigureAwait(false) ?? new ModSetDocument();
        return document.ConfigChoices is null
            ? document with { ConfigChoices = new Dictionary<string, ModConfigChoice>(StringComparer.Ordinal) }
            : document;
    }

    public Task WriteSetAsync(ModSetDocument document, CancellationToken cancellationToken) =>
        WriteAsync(Path.Combine(Directory, SetFileName), document, cancellationToken);

    public async Task<ModHistoryDocument> ReadHistoryAsync(CancellationToken cancellationToken) =>
        await ReadAsync<ModHistoryDocument>(Path.Combine(Directory, HistoryFileName), cancellationToken)
            .ConfigureAwait(false) ?? new ModHistoryDocument();

    /// <summary>
    /// Puts a record in the history: a record with the same id is replaced where it stands, a new
    /// one goes first. The oldest records beyond the limit are dropped.
    /// </summary>
    public async Task SaveRecordAsync(ModChangeRecord record, CancellationToken cancellationToken)
    {
        var history = await ReadHistoryAsync(cancellationToken).ConfigureAwait(false);
        var records = history.Records.ToList();
        var index = records.FindIndex(item => item.Id == record.Id);
        if (index >= 0)
        {
            records[index] = record;
        }
        else
        {
            records.Insert(0, record);
        }

        await WriteAsync(
            Path.Combine(Directory, HistoryFileName),
            history with { Records = [.. records.Take(ModHistoryDocument.MaximumRecords)] },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The sentinel of an interrupted apply, or null when none was left.</summary>
    public Task<ModApplyIntent?> ReadIntentAsync(CancellationToken cancellationToken) =>
        ReadAsync<ModApplyIntent>(Path.Combine(Directory, IntentFileName), cancellationToken);

    public void DeleteIntent() => File.Delete(Path.Combine(Directory, IntentFileName));

    /// <summary>Writes the sentinel before the server's files change; it stays until the change resolves.</summary>
    public Task WriteIntentAsync(ModApplyIntent intent, CancellationToken cancellationToken) =>
        WriteAsync(Path.Combine(Directory, IntentFileName), intent, cancellationToken);

    /// <summary>Every restore point whose manifest can be read, newest first.</summary>
    public async Task<IReadOnlyList<ModRestorePointManifest>> ListRestorePointsAsync(CancellationToken cancellationToken)
    {
        if (!System.IO.Directory.Exists(RestorePointsDirectory))
        {
            return [];
        }

        var points = new List<ModRestorePointManifest>();
        foreach (var folder in System.IO.Directory.EnumerateDirectories(RestorePointsDirectory))
        {
            var point = await ReadAsync<ModRestorePointManifest>(Path.Combine(folder, ManifestFileName), cancellationToken)
                .ConfigureAwait(false);
            if (point is not null)
            {
                points.Add(point);
            }
        }

        return [.. points.OrderByDescending(point => point.CreatedAtUtc)];
    }

    public async Task<ModRestorePointManifest> GetRestorePointAsync(string id, CancellationToken cancellationToken)
    {
        return await ReadAsync<ModRestorePointManifest>(
                   Path.Combine(RestorePointsDirectory, id, ManifestFileName), cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("That restore point does not exist.");
    }

    /// <summary>
    /// Takes a restore point: each declared config file that exists is copied under the point's
    /// <c>config/</c> folder, then the manifest is written naming the files it holds.
    /// </summary>
    public async Task<ModRestorePointManifest> CreateRestorePointAsync(
        ModRestorePointManifest point,
        IReadOnlyList<ModConfigPath> configPaths,
        CancellationToken cancellationToken)
    {
        var folder = Path.Combine(RestorePointsDirectory, point.Id);
        var captured = new List<string>();
        foreach (var config in configPaths.Where(config => File.Exists(config.Resolved)))
        {
            var saved = Path.Combine(folder, "config", config.RelativePath);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
            File.Copy(config.Resolved, saved, overwrite: true);
            captured.Add(config.RelativePath);
        }

        point = point with { CapturedConfigPaths = captured, ConfigFileCount = captured.Count };
        System.IO.Directory.CreateDirectory(folder);
        await WriteAsync(Path.Combine(folder, ManifestFileName), point, cancellationToken).ConfigureAwait(false);
        return point;
    }

    /// <summary>
    /// Puts back the config files a restore point captured: each declared path the point holds is
    /// copied over the file it resolves to.
    /// </summary>
    public void RestoreConfig(ModRestorePointManifest point, IReadOnlyList<ModConfigPath> configPaths)
    {
        var captured = new HashSet<string>(point.CapturedConfigPaths, StringComparer.OrdinalIgnoreCase);
        var source = Path.Combine(RestorePointsDirectory, point.Id, "config");
        foreach (var config in configPaths.Where(config => captured.Contains(config.RelativePath)))
        {
            var saved = Path.Combine(source, config.RelativePath);
            if (!File.Exists(saved))
            {
                continue;
            }

            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(config.Resolved)!);
            File.Copy(saved, config.Resolved, overwrite: true);
        }
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(stream, PeldedexJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} in the server's mod folder is damaged.", exception);
        }
    }

    private async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        System.IO.Directory.CreateDirectory(Directory);
        await AtomicFile.WriteJsonAsync(path, value, PeldedexJson.Options, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
