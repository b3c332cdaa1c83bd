/*
 * Records which server profiles have game updates switched off, and defines the exception used
 * when an update is skipped. GameUpdateSwitchStore keeps the off-list as a versioned JSON document
 * in the config directory. One semaphore serialises every read and every read-modify-write, so
 * concurrent callers on the same instance never lose each other's changes. Reads treat a missing,
 * unreadable or unexpected file as an empty list, which means every server stays on.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Packages;

/// <summary>
/// The message says that nothing was changed and that the update is retried at the next check, so
/// callers can show it to the user as it stands.
/// </summary>
internal sealed class GameUpdateNotAppliedException : InvalidOperationException
{
    public GameUpdateNotAppliedException(string message)
        : base(message) { }

    internal static GameUpdateNotAppliedException For(string displayName, string reason) =>
        new(
            $"{displayName} was not updated. {reason} No game files were changed, so {displayName} keeps its installed build " +
                "and starts as usual. Peldedex tries the update again at the next update check."
        );

    /// <summary>
    /// Used when several servers share one set of game files, so a failed shared update is reported
    /// for each server and names the first one that shares them.
    /// </summary>
    internal static GameUpdateNotAppliedException ForSharedFiles(
        string displayName,
        string firstServerName,
        string reason
    ) =>
        new(
            $"{displayName} was not updated: the update of the game files it shares with {firstServerName} did not happen. {reason} " +
                "No game files were changed, so both keep their installed build and start as usual. Peldedex tries the update again at the next update check."
        );
}

/// <summary>
/// The set of server profiles whose game updates are switched off. On when
/// the id is not here. A missing or damaged file means "on".
/// </summary>
internal sealed class GameUpdateSwitchStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Only one holder at a time, so a read cannot interleave with the read-then-write in SetAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GameUpdateSwitchStore(PeldedexPaths paths) => _paths = paths;

    internal string FilePath => Path.Combine(_paths.ConfigDirectory, "game-update-switches.json");

    public async Task<IReadOnlyList<Guid>> GetOffAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An id absent from the off-list counts as on, including when the file is missing or damaged.
    /// </summary>
    public async Task<bool> IsOnAsync(Guid profileId, CancellationToken cancellationToken) =>
        !(await GetOffAsync(cancellationToken).ConfigureAwait(false)).Contains(profileId);

    /// <summary>
    /// Switches one server's game updates on or off.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> SetAsync(
        Guid profileId,
        bool enabled,
        CancellationToken cancellationToken
    )
    {
        // The empty id is refused before the gate is taken, so it can never be written into the
        // list.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A server is required.", nameof(profileId));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<Guid> off = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // The id is removed first and re-added only when switching off, so it appears at most
            // once. With off=[A,B], SetAsync(A,false) gives [B,A] and SetAsync(A,true) gives [B].
            List<Guid> next = [.. off.Where(id => id != profileId)];
            if (!enabled)
            {
                next.Add(profileId);
            }

            // The config directory is created before the write because the file path points inside
            // it.
            Directory.CreateDirectory(_paths.ConfigDirectory);
            await _json
                .WriteAsync(FilePath, new Document(1, next), cancellationToken)
                .ConfigureAwait(false);
            return next;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<Guid>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        try
        {
            Document? document = await _json
                .ReadAsync<Document>(FilePath, cancellationToken)
                .ConfigureAwait(false);
            // A file counts only when it has schema version 1 and a non-null list. Duplicates from
            // a hand-edited file are dropped here.
            return document is { SchemaVersion: 1, Off: { } off }
                ? [.. off.Distinct()]
                : [];
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException)
        {
            // Only these read and parse failures fall back to "all on". Any other exception,
            // cancellation included, reaches the caller.
            return [];
        }
    }

    private sealed record Document(int SchemaVersion, IReadOnlyList<Guid> Off);
}
