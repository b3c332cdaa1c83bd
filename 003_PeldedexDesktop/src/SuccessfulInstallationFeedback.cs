/*
 * Tracker result: whether a completion was seen, its visibility and opacity.
 */
namespace Peldedex.Desktop;

internal readonly record struct SuccessfulInstallationFeedback(
    bool IsSuccessfulCompletion,
    bool IsVisible,
    double Opacity);
