using System.Text.Json.Serialization;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>Model-level sealed continuation binding.</summary>
/// <remarks>
/// This record has no cryptographic authority: equal scheduler/session/time values
/// may be copied by a peer. Do not expose bindings as commands or portable state.
/// </remarks>
[SerializationContract]
internal sealed record ConsoleOwnerBinding(
	string Root,
	Guid ProfileId,
	Guid SessionId,
	long ProfileRevision,
	string PackageId,
	string PublisherId,
	string PackageVersion,
	long PackageSequence,
	string SigningKeyId,
	string UnsignedEnvelopeSha256,
	string AdapterArchiveSha256,
	string InstalledPayloadSha256,
	string NativeGenerationSha256,
	string UserSid,
	int WindowsSession);

/// <summary>A pending stop request bound to one owner epoch.</summary>
internal sealed record ConsoleOwnerStopReservation(
	Guid RequestId,
	string OwnerEpoch,
	ulong AdmittedMilliseconds,
	ulong DeadlineMilliseconds,
	ulong HighWaterMilliseconds);

/// <summary>The persisted record of the current console owner.</summary>
internal sealed record ConsoleOwnerReceipt(
	int SchemaVersion,
	long Revision,
	ConsoleOwnerBinding Binding,
	ConsoleOwnerProcessIdentity Owner,
	ConsoleOwnerPhase Phase,
	ConsoleOwnerProcessIdentity ControlPeer,
	ConsoleOwnerStopReservation? Stop,
	ConsoleOwnerHoldReason HoldReason,
	string ProtectedSessionKey,
	string Mac);
