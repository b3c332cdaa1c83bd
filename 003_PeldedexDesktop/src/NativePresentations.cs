namespace Peldedex.Desktop;

/// <summary>
/// The join identifier a game shows players: whether the game has one, its label, the value or
/// the reason it is missing, and whether the value may be copied.
/// </summary>
internal sealed record NativeJoinIdentifierPresentation(
    bool IsShown,
    string Label,
    string Value,
    bool IsAvailable);

/// <summary>The progress panel of a server's external port test.</summary>
internal sealed record NativeExternalPortTestProgressPresentation(
    string Title,
    string Detail,
    bool IsIndeterminate,
    double ProgressValue,
    NativeExternalPortTestOutcome Outcome);
