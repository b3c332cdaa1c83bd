/*
 * Coordinates Peldedex settings backups and the first half of restoring them. A restore phrase
 * must be created and confirmed before backing up can be switched on, and confirming or switching
 * on starts an immediate pass through BackUpAsync. The on/off flag, last backup time and last
 * problem are kept as a JSON state file. Local backup files are listed newest first, and all but
 * the newest 30 are pruned. Inspecting a backup reads it from pasted text, an offsite target or a
 * local file, tries to unlock its secrets with the typed phrase, and offers each group it holds as
 * a restore choice, with a Remote Portal warning worked out from this PC's own portal.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
/// Everything a Peldedex settings backup does. Shared by the interactive client and the service's own
/// schedule, so either may be running first. One lock because two backups of the same document racing
/// would write half of each.
/// </summary>
internal sealed partial class PeldedexSettingsBackupCoordinator
{
    private readonly PeldedexPaths _paths;
    private readonly RestorePhraseStore _phrase;
    private readonly IReadOnlyList<IPeldedexSettingsGroup> _groups;
    private readonly ServerProfileStore _profiles;
    /// <summary>
    /// Resolved on each use rather than once, and may yield null: ReadSourceAsync then refuses
    /// offsite sources, while LocalServerLookupAsync just skips the offsite mapping.
    /// </summary>
    private readonly Func<OffsiteBackupCoordinator?> _offsite;
    /// <summary>
    /// Reads and writes the backup state file for ReadStateAsync and WriteStateAsync.
    /// </summary>
    private readonly AtomicJsonStore _json = new AtomicJsonStore();
    /// <summary>
    /// Starts with one free slot and allows at most one, so only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Supplies the timestamps handed to the phrase store when a phrase is created or confirmed.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<PeldedexSettingsBackupCoordinator> _logger;

    /// <summary>
    /// InspectAsync compares the portal warning against this exact constant to decide whether
    /// Remote Portal starts unticked, so this text must stay distinct from PortalMoveWarning.
    /// </summary>
    internal const string PortalInUseWarning = "This PC already uses its own Remote Portal. Restoring this one replaces it, and if the PC this backup came from still runs, both PCs would report as one portal site. It is unticked; tick it only if you are moving the portal here.";
    internal const string PortalMoveWarning = "If the PC this backup came from still runs Peldedex with the Remote Portal on, switch the portal off there first: two PCs with the same portal key report as one portal site.";

    public PeldedexSettingsBackupCoordinator(
        PeldedexPaths paths,
        RestorePhraseStore phrase,
        IEnumerable<IPeldedexSettingsGroup> groups,
        ServerProfileStore profiles,
        Func<OffsiteBackupCoordinator?> offsite,
        TimeProvider time,
        ILogger<PeldedexSettingsBackupCoordinator> logger)
    {
        _paths = paths;
        _phrase = phrase;
        // Copies the injected sequence into an array once, so later reads never enumerate it
        // again.
        _groups = groups.ToArray();
        _profiles = profiles;
        _offsite = offsite;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Reports backing up as on only when the stored flag is set and the phrase is confirmed; a set
    /// flag with an unconfirmed phrase shows as off. The 30 is the same count Prune keeps.
    /// </summary>
    public async Task<PeldedexSettingsBackupStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        var restore = await _phrase.GetStateAsync(cancellationToken).ConfigureAwait(false);
        return new PeldedexSettingsBackupStatus(
            restore,
            state.Enabled && restore == RestorePhraseStatus.Confirmed,
            state.LastBackupUtc,
            state.LastProblem,
            30,
            ListLocal());
    }

    public Task<string> CreatePhraseAsync(CancellationToken cancellationToken) =>
        _phrase.CreateAsync(_time.GetUtcNow(), cancellationToken);

    public async Task<ConfirmRestorePhraseResult> ConfirmPhraseAsync(string typed, CancellationToken cancellationToken)
    {
        // A null problem means the typed phrase matched; otherwise the state is left unchanged and
        // the problem goes back with the current status.
        var problem = await _phrase.ConfirmAsync(typed, _time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        if (problem is null)
        {
            // The phrase being confirmed is what turns backing up on, and a first backup straight away.
            await WriteStateAsync(state => state with { Enabled = true }, cancellationToken).ConfigureAwait(false);
            // Runs the same kind of pass as the schedule, with no progress reporter.
            await BackUpAsync(false, null, cancellationToken).ConfigureAwait(false);
        }

        return new ConfirmRestorePhraseResult(problem, await GetStatusAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// A null from the phrase store means no phrase has been made, and it becomes an exception.
    /// </summary>
    public async Task<string> RevealPhraseAsync(CancellationToken cancellationToken) =>
        await _phrase.RevealAsync(cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("There is no restore phrase yet. Switch on Peldedex settings backups to make one.");

    public async Task<PeldedexSettingsBackupStatus> SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // Only switching on needs a confirmed phrase; switching off is always accepted and takes
        // no backup.
        if (enabled && await _phrase.GetStateAsync(cancellationToken).ConfigureAwait(false) != RestorePhraseStatus.Confirmed)
        {
            throw new InvalidOperationException("Write down the restore phrase and type it back first.");
        }

        await WriteStateAsync(state => state with { Enabled = enabled }, cancellationToken).ConfigureAwait(false);
        if (enabled)
        {
            // A change is captured at once rather than at the next scheduled pass.
            await BackUpAsync(false, null, cancellationToken).ConfigureAwait(false);
        }

        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The service's own schedule: one pass, and only when backing up is switched on.</summary>
    public async Task RunScheduledAsync(CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        if (state.Enabled)
        {
            await BackUpAsync(false, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Back up now, even when nothing changed.</summary>
    public async Task<PeldedexSettingsBackupStatus> BackUpNowAsync(IOperationSteps? steps, CancellationToken cancellationToken)
    {
        // Checks only the stored flag, not the phrase state.
        var state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        if (!state.Enabled)
        {
            throw new InvalidOperationException("Switch on Peldedex settings backups first.");
        }

        await BackUpAsync(true, steps, cancellationToken).ConfigureAwait(false);
        var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // A problem recorded in the state after the pass is rethrown, so the caller sees a failure
        // instead of a status that looks normal.
        if (status.LastProblem is { } problem)
        {
            throw new InvalidOperationException(problem);
        }

        return status;
    }

    /// <summary>
    /// The step labels are reported 1-based, as Steps[n - 1] plus an ellipsis, the way InspectAsync
    /// reports InspectChange.
    /// </summary>
    internal static readonly ProgressedChange BackUpChange = new("Backing up Peldedex settings", new[]
    {
        "Unlock with the restore phrase",
        "Read settings",
        "Write the backup",
    }, null, PeldedexActivityOperation.Backup, "Back up Peldedex settings", "The Peldedex settings were backed up.");

    internal static readonly ProgressedChange InspectChange = new("Opening Peldedex settings backup", new[] { "Read the backup", "Check the restore phrase" }, null, PeldedexActivityOperation.Restore, "Open Peldedex settings backup", "The Peldedex settings backup was opened.");

    internal static readonly ProgressedChange RestoreChange = new("Restoring Peldedex settings", new[] { "Read the backup", "Check the restore phrase", "Restore settings", "Finish" }, null, PeldedexActivityOperation.Restore, "Restore Peldedex settings", "The Peldedex settings were restored.");

    public async Task<InspectPeldedexSettingsBackupResult> InspectAsync(PeldedexSettingsSource source, string? typedPhrase, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        steps?.Report(1, InspectChange.Steps[0] + "…");
        // Failures while reading the source propagate; only phrase trouble is turned into a soft
        // result below.
        var content = await ReadSourceAsync(source, cancellationToken).ConfigureAwait(false);

        steps?.Report(2, InspectChange.Steps[1] + "…");
        var (opened, phraseProblem) = await TryOpenAsync(content, typedPhrase, cancellationToken).ConfigureAwait(false);
        // Worked out for every inspection, but attached only to the remotePortal group.
        var portalWarning = await RemotePortalWarningAsync(cancellationToken).ConfigureAwait(false);

        // Only the groups the backup actually holds: a backup made before a group existed simply does
        // not have it, and restoring must not report it as missing.
        var groups = PeldedexSettingsGroups.All
            .Where(group => content.Groups.ContainsKey(group.Id))
            .Select(group =>
            {
                var hasSecrets = content.GroupsWithSecrets.Contains(group.Id);
                // For example, a PC whose portal configuration is enabled and whose portal secrets
                // file exists gets PortalInUseWarning with the group unticked; any other PC gets
                // PortalMoveWarning with the group ticked.
                var portalProblem = group.Id == "remotePortal" ? portalWarning : null;
                var select = group.Id != "remotePortal" || portalWarning != PortalInUseWarning;
                return new PeldedexSettingsGroupChoice(group.Id, group.Name, group.Description, hasSecrets, select, portalProblem);
            })
            .ToArray();

        // When the backup has no secrets, TryOpenAsync returns an empty dictionary, so the result
        // counts as unlocked.
        return new InspectPeldedexSettingsBackupResult(
            content.BackupId,
            content.CreatedUtc,
            content.PeldedexVersion,
            groups,
            content.Secrets is not null,
            opened is not null,
            phraseProblem);
    }

    /// <summary>
    /// The warning under Remote Portal when restoring this particular backup would leave two PCs posting
    /// as one portal site. PortalInUseWarning is for a PC that already runs a portal of its own;
    /// every other case gets PortalMoveWarning.
    /// </summary>
    private async Task<string?> RemotePortalWarningAsync(CancellationToken cancellationToken)
    {
        // With no portal configuration here there is no portal to collide with locally, only the
        // source PC to warn about.
        if (!File.Exists(_paths.RemotePortalConfigurationPath))
        {
            return PortalMoveWarning;
        }

        try
        {
            var existing = await new RemotePortalConfigurationStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false);
            // Counts as in use only when the configuration is enabled and the secrets file also
            // exists.
            var inUse = existing.Enabled && File.Exists(_paths.RemotePortalSecretsPath);
            return inUse ? PortalInUseWarning : PortalMoveWarning;
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException or IOException)
        {
            // An unreadable or damaged configuration falls back to the milder warning, leaving the
            // group ticked.
            return PortalMoveWarning;
        }
    }

    /// <summary>
    /// Opens the secrets when a phrase is given. A wrong phrase is not a reason to refuse the restore:
    /// the secret-free half can still be applied.
    /// </summary>
    private async Task<(Dictionary<string, System.Text.Json.JsonElement>?, string?)> TryOpenAsync(PeldedexSettingsBackupContent content, string? typedPhrase, CancellationToken cancellationToken)
    {
        // Outcomes: no secrets gives an empty dictionary; a blank phrase gives null with no
        // problem; an unparseable or wrong phrase gives null with its message. Other failures,
        // such as damaged secret JSON, propagate.
        if (content.Secrets is null)
        {
            return (new Dictionary<string, System.Text.Json.JsonElement>(), null);
        }

        if (string.IsNullOrWhiteSpace(typedPhrase))
        {
            return (null, null);
        }

        // Returns the normalized phrase, or null with the parse problem in problem.
        var normalized = RestorePhrase.TryParse(typedPhrase, out var problem);
        if (normalized is null)
        {
            return (null, problem);
        }

        try
        {
            // The token is only checked before the delegate starts; once Open is running it
            // finishes regardless.
            var bytes = await Task.Run(() => PeldedexSettingsSecrets.Open(content.Secrets, normalized, content.BackupId), cancellationToken).ConfigureAwait(false);
            try
            {
                var document = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(bytes)
                    ?? throw new InvalidDataException("The secrets in this settings backup are damaged.");
                return (document, null);
            }
            finally
            {
                // Wipes the decrypted bytes even when deserializing them throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (WrongRestorePhraseException exception)
        {
            return (null, exception.Message);
        }
    }

    private async Task<PeldedexSettingsBackupContent> ReadSourceAsync(PeldedexSettingsSource source, CancellationToken cancellationToken)
    {
        // Validation comes first; the source is then tried in order as pasted text, then offsite
        // target, then local file by BackupId.
        PeldedexSettingsBackupRules.ValidateSource(source);
        if (source.FileText is { } text)
        {
            // Pasted text is not checked against any requested id.
            return PeldedexSettingsBackupFile.Read(text);
        }

        if (source.OffsiteTarget is { } target)
        {
            var offsite = _offsite() ?? throw new InvalidOperationException("Offsite backups are not available in this Peldedex Service.");
            var fetchedText = await offsite.FetchPeldedexSettingsAsync(target, source.BackupId!, cancellationToken).ConfigureAwait(false);
            var content = PeldedexSettingsBackupFile.Read(fetchedText);
            // A fetched backup whose own id differs from the requested one is rejected.
            if (content.BackupId != source.BackupId)
            {
                throw new InvalidDataException("This is not a Peldedex settings backup.");
            }

            return content;
        }

        // The file name is built from the BackupId the caller supplies.
        var file = Path.Combine(_paths.PeldedexSettingsBackupsDirectory, source.BackupId + ".peldedex-settings.json");
        if (!File.Exists(file))
        {
            throw new FileNotFoundException("That Peldedex settings backup is no longer on this PC.");
        }

        // Files over 786432 bytes (768 KiB) are rejected before being read.
        if (new FileInfo(file).Length > 786432L)
        {
            throw new InvalidDataException("This is not a Peldedex settings backup.");
        }

        var local = PeldedexSettingsBackupFile.Read(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false));
        // Rejects a file whose contents carry a different id than its name.
        if (local.BackupId != source.BackupId)
        {
            throw new InvalidDataException("This is not a Peldedex settings backup.");
        }

        return local;
    }

    /// <summary>
    /// Builds a mapping from a server id in a backup to a server on this PC, or null when there is
    /// none.
    /// </summary>
    private async Task<LocalServerLookup> LocalServerLookupAsync(CancellationToken cancellationToken)
    {
        var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        var local = profiles.Select(profile => profile.Id).ToHashSet();
        // An offsite backup's servers land under new ids on a new PC. Their features are mapped back
        // through where each came from (OffsiteBackupCoordinator.GetSourcesAsync), so a restore does not
        // turn a server's features off.
        var bySource = new Dictionary<Guid, Guid>();
        var offsite = _offsite();
        if (offsite is not null)
        {
            foreach (var (source, target) in await offsite.GetSourcesAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only sources that still exist locally are kept; TryAdd keeps the first source
                // when two share a target.
                if (local.Contains(source))
                {
                    bySource.TryAdd(target, source);
                }
            }
        }

        // For example, if offsite sources pair local server A with target B, an id of A maps to A,
        // B maps to A, and an unknown id maps to null.
        return id => local.Contains(id) ? id : (bySource.TryGetValue(id, out var source) ? source : null);
    }

    /// <summary>
    /// Uses synchronous file reads and returns newest first, each with its group ids in
    /// PeldedexSettingsGroups.All order.
    /// </summary>
    private IReadOnlyList<PeldedexSettingsBackupSummary> ListLocal()
    {
        if (!Directory.Exists(_paths.PeldedexSettingsBackupsDirectory))
        {
            return Array.Empty<PeldedexSettingsBackupSummary>();
        }

        var result = new List<PeldedexSettingsBackupSummary>();
        foreach (var file in Directory.EnumerateFiles(_paths.PeldedexSettingsBackupsDirectory, "*.peldedex-settings.json"))
        {
            try
            {
                // Oversized files are skipped here with the same limit ReadSourceAsync enforces.
                if (new FileInfo(file).Length > 786432L)
                {
                    continue;
                }

                var content = PeldedexSettingsBackupFile.Read(File.ReadAllText(file));
                // A file whose name does not match the id inside it is left out of the list.
                if (Path.GetFileName(file) != content.BackupId + ".peldedex-settings.json")
                {
                    continue;
                }

                result.Add(new PeldedexSettingsBackupSummary(
                    content.BackupId,
                    content.CreatedUtc,
                    content.PeldedexVersion,
                    PeldedexSettingsGroups.All.Select(group => group.Id).Where(content.Groups.ContainsKey).ToArray()));
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A broken file does not hide the rest.
            }
        }

        return result.OrderByDescending(backup => backup.CreatedUtc).ToList();
    }

    private void Prune()
    {
        // Deletes everything past the newest 30 that ListLocal returns; files it skipped as
        // oversized, misnamed or unreadable are never listed and so never pruned.
        foreach (var old in ListLocal().Skip(30))
        {
            var file = Path.Combine(_paths.PeldedexSettingsBackupsDirectory, old.BackupId + ".peldedex-settings.json");
            // Reparse points, such as symbolic links, are left in place rather than deleted.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// A missing or empty state file reads as a default state.
    /// </summary>
    private async Task<PeldedexSettingsBackupState> ReadStateAsync(CancellationToken cancellationToken) =>
        await _json.ReadAsync<PeldedexSettingsBackupState>(_paths.PeldedexSettingsBackupStatePath, cancellationToken).ConfigureAwait(false)
        ?? new PeldedexSettingsBackupState();

    /// <summary>
    /// Reads the current state, lets the caller change one part with a with-expression, and writes
    /// the whole record back.
    /// </summary>
    private async Task WriteStateAsync(Func<PeldedexSettingsBackupState, PeldedexSettingsBackupState> change, CancellationToken cancellationToken)
    {
        var current = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        await _json.WriteAsync(_paths.PeldedexSettingsBackupStatePath, change(current), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the message through only for these three exception types; any other exception yields
    /// the generic sentence.
    /// </summary>
    private static string SafeMessage(Exception exception) => exception is InvalidOperationException or InvalidDataException or ArgumentException
        ? exception.Message
        : "Peldedex could not restore these settings.";

    /// <summary>
    /// Uses the assembly version cut to three parts, or 0.0.0 when the assembly has none; it has a
    /// setter, so it can be replaced.
    /// </summary>
    internal static string? Version { get; set; } = typeof(PeldedexSettingsBackupCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
