/*
 * Reads and writes the Remote Portal update state as JSON at RemotePortalUpdateStatePath, running
 * Sanitize on both the loaded and the outgoing record. A null read becomes a default state, and
 * SaveAsync throws for any schema version other than 1 before writing. Sanitize trims and
 * truncates strings, keeps nullable fields null when they are absent, and clamps progress to
 * 0–100.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

public sealed class RemotePortalUpdateStateStore
{
    const int MaximumDetailLength = 600;
    readonly AtomicJsonStore _json;

    public RemotePortalUpdateStateStore(PeldedexPaths paths)
    {
        Paths = paths;
        _json = new AtomicJsonStore();
    }

    PeldedexPaths Paths { get; }

    public async Task<RemotePortalUpdatePersistentState> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var state = await _json.ReadAsync<RemotePortalUpdatePersistentState>(
            Paths.RemotePortalUpdateStatePath, cancellationToken).ConfigureAwait(false);
        return Sanitize(state ?? new RemotePortalUpdatePersistentState());
    }

    public async Task SaveAsync(
        RemotePortalUpdatePersistentState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.SchemaVersion != 1)
            throw new InvalidDataException(
                $"Unsupported Remote Portal update state schema version {state.SchemaVersion}.");
        await _json.WriteAsync(Paths.RemotePortalUpdateStatePath, Sanitize(state),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs before writing as well as after reading, so no value over its limit reaches disk.
    /// Example: a ProgressPercent of 150 becomes 100, while null stays null.
    /// </summary>
    internal static RemotePortalUpdatePersistentState Sanitize(
        RemotePortalUpdatePersistentState state)
        => state with
        {
            CurrentVersion = Bound(state.CurrentVersion, 32),
            AvailableVersion = BoundNullable(state.AvailableVersion, 32),
            AdvertisedProtocol = BoundNullable(state.AdvertisedProtocol, 64),
            AdvertisedEndpoint = BoundNullable(state.AdvertisedEndpoint, 128),
            AdvertisedSigningKeyId = BoundNullable(state.AdvertisedSigningKeyId, 64),
            ObservedPortalUrl = BoundNullable(state.ObservedPortalUrl, 2048),
            ObservedSiteId = BoundNullable(state.ObservedSiteId, 64),
            ProgressPercent = state.ProgressPercent is { } progress
                ? Math.Clamp(progress, 0, 100)
                : null,
            Detail = Bound(state.Detail, MaximumDetailLength),
        };

    static string Bound(string? value, int maximum)
    {
        // Trimming happens before the length check, so surrounding whitespace does not count
        // toward the limit: "  1.2.3  " with maximum 32 gives "1.2.3".
        var bounded = (value ?? string.Empty).Trim();
        return bounded.Length <= maximum ? bounded : bounded[..maximum];
    }

    static string? BoundNullable(string? value, int maximum)
        => value is null ? null : Bound(value, maximum);
}
