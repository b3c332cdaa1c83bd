namespace Peldedex.Service;

/// <summary>
/// Pauses the automatic external port tests when the single-instance service could not obtain the elevated broker
/// approval at start. Checking Windows' token elevation state cannot distinguish "never requested" from "denied",
/// so an observed denial needs its own signal, which <see cref="Resume" /> clears again.
/// </summary>
internal sealed class ExternalTestElevationGate
{
    private string? _suspendedReason;

    /// <summary>
    /// Volatile access lets other threads see a suspend or resume without a lock.
    /// </summary>
    public string? SuspendedReason => Volatile.Read(ref _suspendedReason);

    public void Suspend(string reason)
    {
        // A reason is required because a null value already means "not suspended".
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Volatile.Write(ref _suspendedReason, reason);
    }

    /// <summary>
    /// Clearing to null is the only way out of the paused state.
    /// </summary>
    public void Resume() => Volatile.Write(ref _suspendedReason, null);
}
