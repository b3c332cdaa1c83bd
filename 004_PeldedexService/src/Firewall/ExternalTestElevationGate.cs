namespace Peldedex.Service.Firewall;

/// <summary>
/// Decides whether the external port test is allowed to prompt for elevation.
/// </summary>
internal sealed class ExternalTestElevationGate
{
    /// <summary>
    /// Null means elevation may be requested, so Suspend rejects blank reasons; volatile access
    /// shares the value across threads without a lock.
    /// </summary>
    private string? _suspendedReason;

    /// <summary>Why the gate is between attempts, or null when elevation may be requested.</summary>
    public string? SuspendedReason => Volatile.Read(ref _suspendedReason);

    public void Suspend(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Volatile.Write(ref _suspendedReason, reason);
    }

    public void Resume()
    {
        Volatile.Write(ref _suspendedReason, null);
    }
}
