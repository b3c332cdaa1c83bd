namespace Peldedex.Waker;

/// <summary>Why a pairing string would not pair.</summary>
public enum PairingProblem
{
    None = 0,
    NotAPairingString = 1,
    /// <summary>
    /// For falls back to this wording for any unnamed value, None included.
    /// </summary>
    Damaged = 2,
    NoPortalAddress = 3,
    NoKey = 4,
    NoHardwareAddress = 5,
}
