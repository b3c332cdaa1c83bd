namespace Peldedex.Core.Power;

/// <summary>
/// Operator-facing status for the schedule-server-host-sleep lifecycle.
/// This is intentionally Codex-neutral. Codex chooses warning/defer/proceed;
/// Hub only reports the configured typed host-sleep target, next eligible
/// external re-check wake, and
/// one-night override state.
/// The standard A3 receipt plist is the host-accepted receipt surface for
/// ordinary third-turn pressure; Helper's append-only diagnostic log remains for
/// lifecycle detail, while advisory hibernate reporting consumes the typed A3
/// receipt plist snapshot.
/// Externally, this powers the mode, schedule, and override fields, optional pending schedule
/// display, and, when deliberation is enabled, shared planning snapshot context. It is
/// not a parallel status report.
/// </summary>
/// <param name="AllDay">
/// When false, this one-night schedule keeps the configured active-hours window.
/// Hub evaluates local time-of-day within the configured external-wake-to-host-sleep
/// range and does not require a full-day active-hours overlay. The default is true
/// because scheduled host sleep is explicitly a full sleep/maintenance-day mode.
/// </param>
/// <param name="WakeMode">
/// Allowed host wake method for the scheduled Hub-off all-day mode. The default
/// is external Wake-on-LAN. A no-WoL all-day schedule must be explicit in TOML,
/// omit external wake host setup, and use host-local physical wake. Hub does not
/// treat a user-provided reason string as confirmation of physical access.
/// </param>
public sealed record HostSleepScheduleStatus(
	bool Enabled,
	TimeOnly SleepLocalTime,
	TimeOnly ExternalWakeTargetLocalTime,
	DateTimeOffset? NextSleepLocal,
	DateTimeOffset NextExternalWakeTargetLocal,
	bool ExternalWakeIsInformational,
	string ExternalWakeDetail,
	DateOnly? LastEvaluatedSleepLocalDate,
	HostSleepDecision LastDecision,
	DateTimeOffset? LastDecisionAtUtc,
	string LastDecisionDetail,
	bool AllDay = true,
	HostWakeMode WakeMode = HostWakeMode.ExternalWakeOnLan);
