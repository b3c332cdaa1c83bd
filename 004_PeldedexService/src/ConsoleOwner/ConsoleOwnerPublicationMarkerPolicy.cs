namespace Peldedex.Service.ConsoleOwner;

internal static class ConsoleOwnerPublicationMarkerPolicy
{
    /// <summary>Native sharing violation; deliberately not security-denied.</summary>
    internal static bool IsSharingViolation(int hResult) => hResult == unchecked((int)0x80070020);

    /// <summary>The Service-owned 25 ms ceiling cannot extend the 30 s termination deadline.</summary>
    internal static int DelayMilliseconds(int originalRemaining)
    {
        // Values outside 1..30000 are rejected rather than clamped.
        if (originalRemaining <= 0 || originalRemaining > 30_000)
        {
            throw ConsoleOwnerPreparationHistoryPolicy.Invalid();
        }

        return Math.Min(25, originalRemaining);
    }
}
