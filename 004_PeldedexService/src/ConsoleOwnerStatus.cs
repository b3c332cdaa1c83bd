using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service;

/// <summary>Minimal console owner status.</summary>
internal sealed record ConsoleOwnerStatus(
	Guid ProfileId,
	Guid SessionId,
	string BindingSha256,
	long ReceiptRevision,
	ConsoleOwnerProcessIdentity Owner,
	ConsoleOwnerPhase Phase,
	bool HasStopReservation,
	string OwnerEpoch,
	ulong OwnerMilliseconds,
	bool GameControlAvailable = false);
