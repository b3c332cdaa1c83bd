/*
 * Contract for warning players on game servers. The servers are listed and checked for warning
 * capability, read as a PlayerWarningServerState snapshot, and sent a message, and TrySendAsync
 * reports success as a bool. PlayerWarningOutcome names the ways a warning run can end, from not
 * needed to server stopped.
 */
namespace Peldedex.Service.Notifications;

using Peldedex.Core.Notifications;
using System.Diagnostics.CodeAnalysis;

internal enum PlayerWarningOutcome { NotNeeded, NoPlayers, SendFailed, Completed, EveryoneLeft, ServerStopped }

/// <summary>Declares only capabilities already shipped in this build. Future HTTP/RCON senders are intentionally absent.</summary>
[ExcludeFromCodeCoverage(Justification = "Seam descriptor. Nonblocking capability, action, missing-selection, and drain/quarantine recovery gates are covered by their concrete adapter and countdown tests.")]
internal sealed record PlayerWarningServerState(bool Exists, bool CanWarn, bool Running, int PlayerCount, bool PlayerCountKnown, PlayerWarningConsequence Consequence = PlayerWarningConsequence.DelayUpdate);

internal interface IPlayerWarningServers
{
    Task<IReadOnlyList<PlayerWarningServer>> ListAsync(CancellationToken cancellationToken);
    Task<bool> CanWarnAsync(Guid profileId, CancellationToken cancellationToken);
    /// <summary>
    /// PlayerCount comes with a separate PlayerCountKnown flag, so a caller can tell an unknown
    /// count from a real zero. Consequence defaults to DelayUpdate when not given.
    /// </summary>
    Task<PlayerWarningServerState> GetStateAsync(Guid profileId, CancellationToken cancellationToken);
    Task<bool> TrySendAsync(Guid profileId, string message, CancellationToken cancellationToken);
}
