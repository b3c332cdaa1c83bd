/*
 * Immutable record where only Enabled is required; the rest default to null or false.
 */
namespace Peldedex.Core.Ipc;

public sealed record SetScheduleOverridePayload(
    bool Enabled,
    string? Reason = null,
    int? DurationHours = null,
    bool AllNight = false);
