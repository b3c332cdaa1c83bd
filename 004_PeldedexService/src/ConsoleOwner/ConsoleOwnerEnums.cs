/*
 * Enums for the console-owner exchange: message kinds, operations, phases, hold reasons, status
 * failure categories and phases, publication marker observations and stopped-seal stages. Each
 * enum's first member is zero, so a default value reads as that member.
 */
namespace Peldedex.Service.ConsoleOwner;

internal enum ConsoleOwnerHoldReason
{
	None,
	CounterRegressed
}

internal enum ConsoleOwnerMessageKind
{
	Hello,
	Challenge,
	Request,
	Status
}

internal enum ConsoleOwnerMetadataLeaf
{
	Seal,
	Consumption
}

internal enum ConsoleOwnerOfficialDrainStage
{
	NotStarted,
	Pending,
	NormalEof,
	Failed
}

internal enum ConsoleOwnerOperation
{
	GetStatus,
	RequestSaveAndExit
}

internal enum ConsoleOwnerPhase
{
	StatusOnly,
	Held
}

internal enum ConsoleOwnerPublicationMarkerObservation
{
	Absent,
	VerifiedZero,
	SharingBusyUnverified
}

/// <summary>
/// Unknown is zero, so an unset category reads as Unknown.
/// </summary>
internal enum ConsoleOwnerStatusFailureCategory
{
	Unknown,
	InvalidData,
	Io,
	Unauthorized,
	Arguments,
	InvalidState,
	Native,
	Cryptography,
	Canceled,
	Timeout
}

internal enum ConsoleOwnerStatusFailurePhase
{
	None,
	RecheckBeforeLaunch,
	StartOwner,
	ObserveOwner,
	WriteOwner,
	WaitReadiness,
	CreateStatusClient,
	GetStatus,
	ValidateStatus,
	WaitExit,
	ProveExit,
	Drain,
	WriteResult
}

internal enum ConsoleOwnerStoppedSealSaveState
{
	/// <summary>
	/// This is the only member and has the value zero, so every value of this type that is defined
	/// is SaveUnverified.
	/// </summary>
	SaveUnverified
}

internal enum ConsoleOwnerStoppedSealStage
{
	Reserved,
	Publishing,
	Published,
	Consuming,
	Consumed,
	Held
}
