namespace Peldedex.Waker;

/// <summary>What became of a wake request.</summary>
public enum WakeOutcome
{
    /// <summary>
    /// Zero, so an unset outcome reads as None.
    /// </summary>
    None = 0,
    Sent = 1,
    Failed = 2,
    Expired = 3,
}
