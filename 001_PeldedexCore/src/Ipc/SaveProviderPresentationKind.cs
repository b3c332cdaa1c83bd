namespace Peldedex.Core.Ipc;

/// <summary>
/// This is declared in Peldedex.Core.Ipc, not Persistence, so references need that namespace.
/// </summary>
public enum SaveProviderPresentationKind
{
    StandardWorlds,
    SignedPlanSaveData,
    SessionSlotWorldSet
}
