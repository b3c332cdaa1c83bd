using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Describes one user-requested recovery action for an unmanaged local process.
/// </summary>
/// <param name="ProfileId">Instance that owns the process.</param>
/// <param name="Action">Recovery action requested by the Web client.</param>
public sealed record WebServerActionPayload(Guid ProfileId, WebServerActionKind Action);
