/*
 * Persists one watchdog state per profile as a JSON file under Data/State/IcarusSteamRegistration
 * in the root, named by the profile ID. Reads and saves both resolve the path through GetPath,
 * refuse reparse-point traversal beneath the root, and run Validate on the state before it is
 * returned or written. The size of an existing file is bounded before parsing.
 * RearmForOperatorActionAsync chains a read, the policy's re-arm and a save.
 * TryDeleteInvalidStateForOperatorAction removes the file outright and reports success only when
 * no file remains.
 */
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;

namespace Peldedex.Service.Games;

internal sealed partial class IcarusSteamRegistrationStateStore
{
    /// <summary>
    /// Upper bound, 32768 bytes, on an existing state file; a larger file is refused before
    /// parsing.
    /// </summary>
    internal const int MaximumStateBytes = 32 * 1024;
    /// <summary>
    /// Timestamps earlier than this are rejected by ValidateOptionalUtc even when their offset is
    /// zero.
    /// </summary>
    private static readonly DateTimeOffset MinimumTrustedTimestamp =
        new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore _jsonStore;

    public IcarusSteamRegistrationStateStore(
        PeldedexPaths paths,
        AtomicJsonStore? jsonStore = null)
    {
        this.paths = paths;
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public string GetPath(Guid profileId)
    {
        // An empty GUID would otherwise produce a shared file name for no real profile.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("Profile ID must not be empty.", nameof(profileId));
        }

        return this.paths.ResolveRootRelative($"Data/State/IcarusSteamRegistration/{profileId:D}.json");
    }

    public async Task<IcarusSteamRegistrationWatchdogState?> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        string statePath = GetPath(profileId);
        Firewall.FirewallCommand.EnsureNoReparsePointTraversal(this.paths.RootDirectory, statePath);
        // The size check applies only when the file exists; a zero-length or oversized file throws
        // instead of reaching the JSON reader. With no file, the result comes from the JSON store
        // alone.
        if (File.Exists(statePath))
        {
            long length = new FileInfo(statePath).Length;
            if (length <= 0 || length > MaximumStateBytes)
            {
                throw new InvalidDataException("The durable Icarus Steam-registration watchdog state is outside its safe size bound.");
            }
        }

        IcarusSteamRegistrationWatchdogState? state = await _jsonStore
            .ReadAsync<IcarusSteamRegistrationWatchdogState>(statePath, cancellationToken)
            .ConfigureAwait(false);
        // A null result skips validation and is returned as is, so callers must handle "no stored
        // state".
        if (state is not null)
        {
            Validate(state, profileId);
        }
        return state;
    }

    public async Task SaveAsync(
        IcarusSteamRegistrationWatchdogState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Validation runs before the path is resolved or anything is written, so a state that
        // fails it never reaches disk.
        Validate(state, state.ProfileId);
        string statePath = GetPath(state.ProfileId);
        Firewall.FirewallCommand.EnsureNoReparsePointTraversal(this.paths.RootDirectory, statePath);
        await _jsonStore.WriteAsync(statePath, state, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IcarusSteamRegistrationWatchdogState?> RearmForOperatorActionAsync(
        Guid profileId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        IcarusSteamRegistrationWatchdogState? current = await GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        // With no stored state there is nothing to re-arm, and nothing is written.
        if (current is null)
        {
            return null;
        }

        IcarusSteamRegistrationWatchdogState rearmed = IcarusSteamRegistrationWatchdogPolicy.RearmForOperatorAction(current, nowUtc);
        await SaveAsync(rearmed, cancellationToken).ConfigureAwait(false);
        return rearmed;
    }

    /// <summary>
    /// Returns true only when no file is left at the path afterwards. A directory or a reparse
    /// point at the path returns false without deleting anything. Any exception other than stack
    /// overflow or out-of-memory also yields false instead of propagating.
    /// </summary>
    public bool TryDeleteInvalidStateForOperatorAction(Guid profileId)
    {
        string statePath = GetPath(profileId);
        try
        {
            Firewall.FirewallCommand.EnsureNoReparsePointTraversal(this.paths.RootDirectory, statePath);
            if (Directory.Exists(statePath))
            {
                return false;
            }

            if (!File.Exists(statePath))
            {
                return true;
            }

            // Checked before File.Delete so that a link itself is never removed.
            if ((File.GetAttributes(statePath) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            File.Delete(statePath);
            return !File.Exists(statePath);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false when all four identity fields are null, meaning no identity is recorded, and
    /// true when all four are present and valid. Any partial or invalid group throws. For example,
    /// a process ID of 0 with the other fields set throws, as does a start time with a non-zero
    /// offset.
    /// </summary>
    private bool ValidateIdentityGroup(
        int? processId,
        DateTimeOffset? processStartedAtUtc,
        string? executablePath,
        string? portableRootPath)
    {
        if (processId is null
            && processStartedAtUtc is null
            && executablePath is null
            && portableRootPath is null)
        {
            return false;
        }

        // The trailing separator keeps sibling folders out. With root C:\Peldedex, the prefix is
        // C:\Peldedex\, so C:\PeldedexOther\x.exe fails the StartsWith test.
        string rootWithSeparator = Path.TrimEndingDirectorySeparator(
            this.paths.RootDirectory)
            + Path.DirectorySeparatorChar;
        // The executable must lie inside the root. The portable root must equal RootDirectory
        // after its own trailing separator is trimmed. Both comparisons ignore case.
        if (processId is not > 0
            || processStartedAtUtc is not { Offset: var offset }
            || offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(executablePath)
            || string.IsNullOrWhiteSpace(portableRootPath)
            || !Path.IsPathFullyQualified(executablePath)
            || !Path.IsPathFullyQualified(portableRootPath)
            || !Path.GetFullPath(executablePath).StartsWith(
                rootWithSeparator,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRootPath)),
                this.paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The durable Icarus watchdog process identity is invalid.");
        }

        return true;
    }

    /// <summary>
    /// Null passes. A present value must have a zero offset and must not be earlier than
    /// MinimumTrustedTimestamp.
    /// </summary>
    private static void ValidateOptionalUtc(DateTimeOffset? value)
    {
        if (value is { Offset: var offset } timestamp
            && (offset != TimeSpan.Zero || timestamp < MinimumTrustedTimestamp))
        {
            throw new InvalidDataException("The durable Icarus watchdog timestamp is not UTC.");
        }
    }
}
