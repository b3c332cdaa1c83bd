namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// The earlier admissions of one profile's console owner whose files stay pinned while a later
/// owner is admitted: each names its admission folder, its archived session and attempt, and the
/// stamps of its selection, bootstrap and archived receipt.
/// </summary>
[SerializationContract]
internal sealed record ConsoleOwnerPreparationHistory(ConsoleOwnerPreparationHistoryEntry[] Entries);

[SerializationContract]
internal sealed record ConsoleOwnerPreparationHistoryEntry(
    Guid AdmissionId,
    Guid SessionId,
    Guid ArchiveAttemptId,
    ConsoleOwnerPreparationFileStamp Selection,
    ConsoleOwnerPreparationFileStamp Bootstrap,
    ConsoleOwnerPreparationFileStamp Receipt);
