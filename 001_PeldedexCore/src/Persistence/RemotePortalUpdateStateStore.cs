/*
 * Persists Remote Portal update progress and version details as JSON at
 * RemotePortalUpdateStatePath, normalising the record through Sanitize when it is read and again
 * before it is written. Saving throws for any schema version other than 1, and a null read falls
 * back to a default state.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

public sealed class RemotePortalUpdateStateStore
{
    private const int MaximumDetailLength = 600;

    private readonly AtomicJsonStore _json = new();
    private readonly PeldedexPaths _paths;

    public RemotePortalUpdateStateStore(PeldedexPaths paths) => _paths = paths;

    public async Task<RemotePortalUpdatePersistentState> GetAsync(CancellationToken cancellationToken = default)
        => Sanitize(await _json.ReadAsync<RemotePortalUpdatePersistentState>(_paths.RemotePortalUpdateStatePath, cancellationToken).ConfigureAwait(false) ?? new RemotePortalUpdatePersistentState());

    public async Task SaveAsync(RemotePortalUpdatePersistentState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.SchemaVersion != 1) throw new InvalidDataException($"Unsupported Remote Portal update state schema version {state.SchemaVersion}.");
        await _json.WriteAsync(_paths.RemotePortalUpdateStatePath, Sanitize(state), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-null strings are trimmed, then cut to their limit; a 700-char Detail keeps its first 600
    /// chars after trimming. Null optional fields such as AvailableVersion stay null, while
    /// CurrentVersion and Detail become empty.
    /// </summary>
    internal static RemotePortalUpdatePersistentState Sanitize(RemotePortalUpdatePersistentState state) => state with
    {
        CurrentVersion = Bound(state.CurrentVersion, 32),
        AvailableVersion = BoundNullable(state.AvailableVersion, 32),
        AdvertisedProtocol = BoundNullable(state.AdvertisedProtocol, 64),
        AdvertisedEndpoint = BoundNullable(state.AdvertisedEndpoint, 128),
        AdvertisedSigningKeyId = BoundNullable(state.AdvertisedSigningKeyId, 64),
        ObservedPortalUrl = BoundNullable(state.ObservedPortalUrl, 2048),
        ObservedSiteId = BoundNullable(state.ObservedSiteId, 64),
        ProgressPercent = state.ProgressPercent is { } progress ? Math.Clamp(progress, 0, 100) : null,
        Detail = Bound(state.Detail, MaximumDetailLength)
    };

    /// <summary>
    /// Null becomes empty; trimming runs before the length test, so only the trimmed text is
    /// measured and truncated.
    /// </summary>
    private static string Bound(string? value, int maximum)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.Length > maximum ? text[..maximum] : text;
    }
    private static string? BoundNullable(string? value, int maximum) => value is null ? null : Bound(value, maximum);
}
