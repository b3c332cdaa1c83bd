/*
 * Record bundling one bridge cycle's outcome flags, active viewer count and returned commands.
 */
using Peldedex.Core;
using Peldedex.Core.RemotePortal;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal sealed record RemotePortalBridgeCycleResult(
    bool Success,
    bool SyncRequested,
    int ActiveViewers,
    IReadOnlyList<RemotePortalCommand> Commands,
    bool ResultsAcknowledged);
