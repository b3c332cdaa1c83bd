/*
 * Keeps the per-profile Icarus Steam-registration watchdog state as a JSON file under Data/State
 * inside the portable root, read and written through AtomicJsonStore. Reads check a 1 to 32768
 * byte size bound before deserializing, then validate the result against the requested profile,
 * and saves validate before writing. RearmForOperatorActionAsync chains GetAsync, the policy's
 * rearm rule and SaveAsync, and TryDeleteInvalidStateForOperatorAction removes a bad file but
 * refuses directories and links. The private helpers check a stored process identity against the
 * expected server executable and root, and require stored timestamps to be UTC.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

/// <summary>
/// Durable-state adapter confined to the configured portable data root.
/// </summary>
internal sealed partial class IcarusSteamRegistrationStateStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
{
    internal const int MaximumStateBytes = 32 * 1024;
    /// <summary>
    /// This is the lower bound used by ValidateOptionalUtc, so a zero-offset timestamp earlier than
    /// it is still rejected.
    /// </summary>
    private static readonly DateTimeOffset MinimumTrustedTimestamp = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly PeldedexPaths _paths = paths;
    private readonly AtomicJsonStore _jsonStore = jsonStore ?? new AtomicJsonStore();

    public string GetPath(Guid profileId)
    {
        if (profileId == Guid.Empty)
            throw new ArgumentException("Profile ID must not be empty.", nameof(profileId));
        // The D format gives the hyphenated 36-character GUID form, so each profile maps to
        // exactly one file name.
        return _paths.ResolveRootRelative($"Data/State/IcarusSteamRegistration/{profileId:D}.json");
    }

    public async Task<IcarusSteamRegistrationWatchdogState?> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var path = GetPath(profileId);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        // Size is checked only when the file exists, and a missing file goes straight to
        // ReadAsync. An existing file of zero bytes or more than 32768 bytes throws
        // InvalidDataException before any parse.
        if (File.Exists(path))
        {
            var length = new FileInfo(path).Length;
            if (length <= 0 || length > MaximumStateBytes)
                throw new InvalidDataException("The durable Icarus Steam-registration watchdog state is outside its safe size bound.");
        }
        var state = await _jsonStore.ReadAsync<IcarusSteamRegistrationWatchdogState>(path, cancellationToken).ConfigureAwait(false);
        if (state is not null)
            Validate(state, profileId);
        return state;
    }

    public async Task SaveAsync(IcarusSteamRegistrationWatchdogState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Validation runs before any path work or write, so a state that fails it throws and
        // leaves the existing file untouched.
        Validate(state, state.ProfileId);
        var path = GetPath(state.ProfileId);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
        await _jsonStore.WriteAsync(path, state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the watchdog's rearm rule to the stored state and saves the
    /// result. The caller must already hold the profile persistent-mutation
    /// transaction. A missing state yields <see langword="null"/>.
    /// </summary>
    public async Task<IcarusSteamRegistrationWatchdogState?> RearmForOperatorActionAsync(
        Guid profileId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var state = await GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (state is null)
            return null;

        // Nothing is saved when the state is missing; the rearmed copy is both persisted and
        // returned, so the caller sees exactly what was written.
        var rearmed = IcarusSteamRegistrationWatchdogPolicy.RearmForOperatorAction(state, nowUtc);
        await SaveAsync(rearmed, cancellationToken).ConfigureAwait(false);
        return rearmed;
    }

    /// <summary>
    /// Defensively removes an invalid durable marker without following links or
    /// deleting a directory. Returns <see langword="false"/> when the marker
    /// could not be removed. The caller must still hold the profile mutation mutex.
    /// </summary>
    public bool TryDeleteInvalidStateForOperatorAction(Guid profileId)
    {
        var path = GetPath(profileId);
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
            // A directory at the state path is never deleted; returning false tells the caller the
            // marker is still there.
            if (Directory.Exists(path))
                return false;
            if (!File.Exists(path))
                return true;
            // A reparse point is refused, so only a plain file is ever deleted here.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return false;
            File.Delete(path);
            // Existence is checked again, so a delete that leaves the file in place still reports
            // false.
            return !File.Exists(path);
        }
        catch (Exception exception) when (exception is not StackOverflowException and not OutOfMemoryException)
        {
            return false;
        }
    }

    private bool ValidateIdentityGroup(
        int? processId,
        DateTimeOffset? processStartedAtUtc,
        string? executablePath,
        string? portableRootPath)
    {
        // Returns false only when all four fields are null, meaning no identity was recorded; a
        // mix of present and missing fields throws below.
        if (processId is null && processStartedAtUtc is null && executablePath is null && portableRootPath is null)
            return false;
        var intendedExecutable = _paths.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Binaries/Win64/IcarusServer-Win64-Shipping.exe");
        // Once any field is present, all must hold: a positive PID, a zero-offset start time, and
        // fully qualified paths whose normalized forms equal the expected server executable and
        // the root. Case is ignored and the trailing separator trimmed, so if RootDirectory is
        // C:\P, a stored C:\p\ matches.
        if (processId is not > 0 || processStartedAtUtc is not { Offset: var offset } || offset != TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(executablePath) || string.IsNullOrWhiteSpace(portableRootPath) ||
            !Path.IsPathFullyQualified(executablePath) || !Path.IsPathFullyQualified(portableRootPath) ||
            !string.Equals(Path.GetFullPath(executablePath), intendedExecutable, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRootPath)),
                _paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The durable Icarus watchdog process identity is invalid.");
        }
        return true;
    }

    private static void ValidateOptionalUtc(DateTimeOffset? value)
    {
        // Null passes. A value must have a zero offset and not fall before
        // MinimumTrustedTimestamp, so a +02:00 value throws even when it names the same instant as
        // a valid UTC one.
        if (value is { Offset: var offset } && (offset != TimeSpan.Zero || value.Value < MinimumTrustedTimestamp))
            throw new InvalidDataException("The durable Icarus watchdog timestamp is not UTC.");
    }
}
