namespace Peldedex.Service.Backups;

/// <summary>No world has been saved yet; backup is impossible.</summary>
internal sealed class NoSavedWorldException(string message, Exception innerException)
    : InvalidOperationException(message, innerException);
