namespace Peldedex.Desktop;

/// <summary>
/// One process: the id alone can be reused by Windows, so the start time is part of the key.
/// </summary>
internal readonly record struct CompanionProcessKey(int ProcessId, DateTime StartTimeUtc);
