using Peldedex.Core.Mods;
namespace Peldedex.Core.Ipc;

/// <summary>
///     Requested install/update waiting for the right server moment.
/// </summary>
public sealed record ServerModPendingApplyItem(ModApplyTiming Timing, DateTimeOffset RequestedAtUtc, string RequestedBy, bool IsRollback, bool RestoreWorld, string WaitingFor);
