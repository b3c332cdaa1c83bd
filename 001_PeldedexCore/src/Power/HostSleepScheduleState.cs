namespace Peldedex.Core.Power;

/// <summary>
/// Persisted one-night schedule-server-host-sleep override.
/// </summary>
public sealed record ScheduleOverrideState
{
	/// <summary>
	/// Enables the normal 01:30 host-sleep policy for only one upcoming cycle.
	/// The state is never valid across more than one local sleep-day because the
	/// override is meant to avoid backup impact during one A1 event.
	/// </summary>
	public bool Enabled { get; init; }

	/// <summary>When the override was enabled, when known.</summary>
	public DateTimeOffset? EnabledAtUtc { get; init; }

	/// <summary>When the override was disabled, when known.</summary>
	public DateTimeOffset? DisabledAtUtc { get; init; }

	/// <summary>When Hub last changed this state.</summary>
	public DateTimeOffset? UpdatedAtUtc { get; init; }

	/// <summary>
	/// Fallback expiry. Present so a stale file cannot disable sleep indefinitely if
	/// no Hub tick occurs to observe the local date change.
	/// </summary>
	public DateTimeOffset? ExpiresAtUtc { get; init; }

	/// <summary>
	/// When true, this one-night declaration also overrides A2a runtime, A2b
	/// long-session capacity, A2c recurring-task capacity, A3 pressure, and
	/// maintenance-active safety guards. The declaration applies once and
	/// automatically clears after its scheduled sleep day.
	/// </summary>
	public bool AllNight { get; init; }

	/// <summary>
	/// First Hub tick timestamp that observed a deterministic blocking safety guard
	/// while this all-night declaration was active. The scheduled 01:30 local sleep
	/// is deferred until the day-warning threshold unless an override-blocking
	/// maintenance state or an advisory A3 hard-pressure hibernate snapshot remains
	/// active at that checkpoint. When present, maintenance or hibernate is
	/// authoritative; the timestamp still records the first observed A2 conflict and
	/// Hub reports an overridden A2 advisory in the reason. While the checkpoint
	/// remains open, the update Helper plist records the first pending
	/// <see cref="DeferredSleepAtUtc"/> as A2a external re-check wake-readiness
	/// handoff metadata without a fixed repeated minute. The standard A3 receipt
	/// plist remains the host-accepted receipt surface for ordinary A3 pressure.
	/// </summary>
	public DateTimeOffset? DeferredSleepAtUtc { get; init; }

	/// <summary>
	/// The local sleep day for <see cref="DeferredSleepAtUtc"/>. Used so a deferred
	/// marker from a previous day is ignored when the one-night override expires.
	/// While pending, Helper uses its current 01:30/AC/external-wake path, then
	/// fails safe for one pending day instead of repeatedly extending the recheck. If append-only A2 tick
	/// evidence contains one retained deferred all-night usage event for the same
	/// local sleep day as the active pending marker and the marker has reached the
	/// schedule deferral checkpoint, Hub may use that artifact for exact deferral
	/// reporting. In any case, the state's local date still controls Hub
	/// enable/defer/clear policy; Hub does not edit the log and does not treat the
	/// log as runtime truth when the pending marker is missing or reports another
	/// local sleep day.
	/// </summary>
	public DateOnly? DeferredSleepLocalDate { get; init; }

	/// <summary>Short operator-facing reason text.</summary>
	public string? Reason { get; init; }
}

/// <summary>
/// Persisted schedule-host-sleep state owned jointly by Hub and the update Helper.
/// Codex asks for reasons/overrides; Helper records the host-enter decision.
/// Codex does not watch Helper's append-only diagnostic log.
/// </summary>
public sealed record HostSleepScheduleState
{
	/// <summary>Additive schema version for this state file.</summary>
	public int SchemaVersion { get; init; } = 1;

	/// <summary>Persisted one-night override projection.</summary>
	public ScheduleOverrideState Override { get; init; } = new ScheduleOverrideState();

	/// <summary>
	/// Local sleep day evaluated by the most recent host-sleep deferral check, whether
	/// or not the deferral notification threshold had been reached yet.
	/// </summary>
	public DateOnly? LastEvaluatedSleepLocalDate { get; init; }

	/// <summary>
	/// Local sleep day whose deferral notification has already been shown. This is the
	/// dedicated dedupe key for the final deferred-sleep warning.
	/// </summary>
	public DateOnly? LastWarningSleepLocalDate { get; init; }

	/// <summary>Most recent Hub-observed schedule-host-sleep decision.</summary>
	public HostSleepDecision LastDecision { get; init; }

	/// <summary>When <see cref="LastDecision"/> was observed.</summary>
	public DateTimeOffset? LastDecisionAtUtc { get; init; }

	/// <summary>Operator-facing detail for the last observed decision.</summary>
	public string LastDecisionDetail { get; init; } = "No scheduled host sleep decision has been evaluated yet.";
}
