/*
 * Declares a firewall prerequisite step for server start, a window poller keyed by a window
 * identity, and the four possible poll results.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Diagnostics;

namespace Peldedex.Service;

internal interface IServerStartFirewallPrerequisite
{
    Task EnsureReadyAsync(Core.Configuration.ServerProfile profile, bool allowDesktopMutation, CancellationToken cancellationToken);
}

internal interface IDedicatedServerWindowPoller
{
    DedicatedServerWindowResult Poll(DedicatedServerWindowIdentity identity);
}

internal enum DedicatedServerWindowResult
{
    /// <summary>
    /// Waiting is zero, so a default result reads as Waiting.
    /// </summary>
    Waiting = 0,
    Minimized = 1,
    Unavailable = 2,
    IdentityMismatch = 3,
}
