/*
 * Decides when first-run setup opens by itself and which exit destinations finish it or return to
 * it.
 */
namespace Peldedex.Desktop;

internal static class FirstRunSetupRules
{
    internal static bool ShouldShowAutomatically(int serverProfileCount, bool setupCompleted,
        bool setupStarted = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(serverProfileCount);

        // Negative counts throw. With 0 profiles, setup shows unless it is completed; with 2
        // profiles, only if it was started.
        return !setupCompleted && (serverProfileCount == 0 || setupStarted);
    }

    internal static bool CompletesSetup(FirstRunSetupDestination destination)
        => destination == FirstRunSetupDestination.None;

    internal static bool ReturnsToGuide(FirstRunSetupDestination destination)
        => destination == FirstRunSetupDestination.GameGallery;
}
