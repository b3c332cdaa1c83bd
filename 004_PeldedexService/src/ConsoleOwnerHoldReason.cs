namespace Peldedex.Service;

[SerializationContract]
internal enum ConsoleOwnerHoldReason
{
	/// <summary>
	/// Zero is the default, so an unset hold reason reads as None.
	/// </summary>
	None = 0,

	// A peer-killed owner orphaned the managed game identity; the service must
	// drain-stop that identity before a new owner can acquire.
	PeerAbandonmentCleanup,
}
