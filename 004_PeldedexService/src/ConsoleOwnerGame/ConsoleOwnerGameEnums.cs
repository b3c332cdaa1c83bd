/*
 * Enums for the game console owner: bootstrap messages, flow decisions, hold reasons, launch
 * steps, managed disposals, message kinds, operations, phases and resource attempt stages. Launch
 * steps ascend from Prepared at 0 to Running at 8, so comparisons by value follow declaration
 * order.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

internal enum ConsoleOwnerGameBootstrapKind
{
	Hello,
	Challenge,
	Admission
}

internal enum ConsoleOwnerGameFlowDecision
{
	ObserveOnly,
	ReserveAndDeliver,
	FinalizeStop
}

internal enum ConsoleOwnerGameHold
{
	None,
	CreateUncertain,
	ChildIdentityUnavailable,
	JournalUncertain,
	ResumeUncertain,
	AdmissionCanceled,
	SaveExitUncertain,
	StopDeadlineExceeded,
	StopClockRegressed,
	DrainDeadline,
	SizingDeadline,
	StopJobConflict,
	StopJobUnavailable,
	ExitNotificationFailed,
	/// <summary>
	/// This alias shares JournalUncertain's value, so the two compare equal and cannot be told
	/// apart.
	/// </summary>
	JournalIndeterminate = JournalUncertain
}

internal enum ConsoleOwnerGameLaunchStep
{
	Prepared,
	BeforeCreate,
	ChildCreated,
	ChildRecorded,
	BeforeResumeIntent,
	ResumeIntent,
	BeforeResume,
	Resumed,
	Running
}

internal enum ConsoleOwnerGameManagedDisposal
{
	/// <summary>
	/// Numbering starts at 1, so zero matches no member.
	/// </summary>
	Port = 1,
	Job,
	Input,
	Output,
	Error,
	Thread,
	Process
}

internal enum ConsoleOwnerGameMessageKind
{
	Hello,
	Challenge,
	Request,
	Status,
	FinalServiceAck
}

internal enum ConsoleOwnerGameOperation
{
	GetStatus,
	RequestSaveAndExit,
	FinalizeStop,
	/// <summary>
	/// Observe has the same value as GetStatus, which is zero.
	/// </summary>
	Observe = GetStatus
}

internal enum ConsoleOwnerGamePhase
{
	Prepared,
	ChildRecorded,
	ResumeIntent,
	Running,
	Held,
	Suspended,
	StopComplete,
	Exiting,
	Terminating,
	AwaitingCatalogContinuation,
	VanillaCopyUnavailable
}

internal enum ConsoleOwnerGameResourceAttemptStage
{
	Observed,
	Attempted,
	Acknowledged,
	Refused,
	Uncertain
}
