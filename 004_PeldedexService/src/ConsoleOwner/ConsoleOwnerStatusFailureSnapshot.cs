namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Where a console-owner status admission failed: the phase begun last, the phase completed last
/// and the coarse class of the error.
/// </summary>
[SerializationContract]
internal sealed record ConsoleOwnerStatusFailureSnapshot(
    ConsoleOwnerStatusFailurePhase ActivePhase,
    ConsoleOwnerStatusFailurePhase LastCompletedPhase,
    ConsoleOwnerStatusFailureCategory Category);
