/*
 * Tracks which servers have save or binary publication recovery pending, using two concurrent
 * dictionaries as thread-safe sets keyed by profile ID. EnsureAvailable is the gate for start and
 * save work. Present and PresentAsync build the status card that a held server still shows. When a
 * server is held for both kinds of recovery, the binary message is the one reported.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using System.IO;
using System.Text.Json;

namespace Peldedex.Service.Backups;

// Save recovery is held per server. A held server can still be presented as a status card,
// while Start and save work remain blocked until recovery can complete.
sealed class SavePublicationRecoveryState
{
    internal const string ErrorMessage =
        "Save recovery needs attention. This server's start and save operations are blocked until " +
        "its interrupted save publication can be recovered safely. Original data and transaction " +
        "files have been retained; review the local Service log.";

    internal const string BinaryErrorMessage =
        "Game installation recovery needs attention. This server's start and mutations are blocked " +
        "until its interrupted binary publication can be recovered safely. Existing data and " +
        "transaction generations were retained.";

    /// <summary>
    /// Only the keys matter; the byte value is a placeholder. Holding twice is harmless, and
    /// releasing a server that is not held does nothing.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _held = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _binaryHeld = new();

    internal bool IsHeld(Guid profileId) => _held.ContainsKey(profileId) || _binaryHeld.ContainsKey(profileId);

    internal bool IsBinaryHeld(Guid profileId) => _binaryHeld.ContainsKey(profileId);

    internal void HoldBinary(Guid profileId) => _binaryHeld[profileId] = 0;

    internal void ReleaseBinary(Guid profileId) => _ = _binaryHeld.TryRemove(profileId, out _);

    internal void Hold(Guid profileId) => _held[profileId] = 0;

    internal void Release(Guid profileId) => _ = _held.TryRemove(profileId, out _);

    internal void EnsureAvailable(Guid profileId)
    {
        // The binary message wins when both holds are set, so a server held for both reports the
        // binary recovery error.
        if (IsHeld(profileId))
            throw new InvalidOperationException(IsBinaryHeld(profileId) ? BinaryErrorMessage : ErrorMessage);
    }

    internal ServerStatus Present(ServerStatus status)
    {
        // LastError is always replaced with one of the two recovery messages, because Present does
        // not itself check IsHeld.
        var presented = status with
        {
            State = status.ProvisioningKind != ServerProvisioningKind.NotInstalled && status.ProcessId is null
                ? ServerState.NotInstalled
                : status.State,
            LastError = IsBinaryHeld(status.ProfileId) ? BinaryErrorMessage : ErrorMessage,
        };
        return presented;
    }

    internal static bool IsProfileStateFailure(Exception exception) => exception is
        InvalidDataException or IOException or UnauthorizedAccessException
        or JsonException or ServerStatusValidationException;

    internal async Task<ServerStatus> PresentAsync(
        ServerRuntimeStateStore runtime,
        Guid profileId,
        CancellationToken token)
    {
        try
        {
            // A missing runtime record is presented as a stopped server rather than failing.
            return Present(await runtime.GetAsync(profileId, token).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profileId));
        }
        catch (Exception exception) when (IsProfileStateFailure(exception))
        {
            // Only profile-state read failures fall back to a stopped status. Cancellation and any
            // other exception propagate to the caller.
            return Present(ServerStatus.Stopped(profileId));
        }
    }
}
