/*
 * Records passed between the update check and its preparation: a check result with an optional
 * apply token, a payload naming the token expected, and the prepared updater paths.
 */
namespace Peldedex.Core.Updates;

public sealed record PeldedexUpdateCheckResult(
    PeldedexUpdateAvailability Availability,
    string CurrentVersion,
    string? AvailableVersion,
    string FeedUri,
    DateTimeOffset CheckedAtUtc,
    string Summary,
    bool CanApply,
    string? ApplyToken = null);

public sealed record PreparePeldedexUpdatePayload(string ExpectedApplyToken);

public sealed record PeldedexUpdatePreparationResult(
    string Version,
    string UpdaterExecutablePath,
    string ApplyRequestPath);
