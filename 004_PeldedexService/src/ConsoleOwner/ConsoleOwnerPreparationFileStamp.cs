namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Length and lower-case SHA-256 of one pinned preparation file, taken from the bytes that were
/// checked against it.
/// </summary>
internal sealed record ConsoleOwnerPreparationFileStamp(long Length, string Sha256);
