namespace Peldedex.Waker;

/// <summary>How the Portal last answered this PC.</summary>
public enum PortalAnswer
{
    /// <summary>
    /// Zero, so an unset answer reads as Watching.
    /// </summary>
    Watching = 0,
    UnknownPairing = 1,
    NotAnswering = 2,
}
