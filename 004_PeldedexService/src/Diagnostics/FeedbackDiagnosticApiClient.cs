/*
 * Builds the three diagnostic-report requests a paired installation makes: fetching the reports it
 * is asked for, uploading one submission for a report, and polling a submission's status. Every
 * body carries the protocol and client versions, and every call authenticates with the
 * enrollment's device secret.
 */
using Peldedex.Core.Feedback;

namespace Peldedex.Service.Diagnostics;

/// <summary>
/// The Feedback website's diagnostic-report calls for one paired installation: JSON POSTs under
/// the installation's path with the device secret as bearer token, through the Feedback client.
/// </summary>
internal sealed class FeedbackDiagnosticApiClient(FeedbackApiClient api) : IFeedbackDiagnosticApiClient
{
    private const int ProtocolVersion = 1;

    public Task<FeedbackDiagnosticReportsResponse> ReportsAsync(FeedbackEnrollment enrollment, string version, CancellationToken token) =>
        api.PostAsync<FeedbackDiagnosticReportsResponse>(
            InstallationPath(enrollment) + "/diagnostic-reports",
            new { protocolVersion = ProtocolVersion, clientVersion = version },
            enrollment.DeviceSecret, token);

    /// <summary>
    /// The zip travels inside the JSON as Base64, so the body is about four thirds of the zip's
    /// size. Its byte length and the caller's SHA-256 go beside it, and the submission id is what
    /// StatusAsync later polls with.
    /// </summary>
    public Task<FeedbackDiagnosticReceiptResponse> UploadAsync(FeedbackEnrollment enrollment, string version, string submissionId, long reportId, byte[] immutableZip, string sha256, CancellationToken token) =>
        api.PostAsync<FeedbackDiagnosticReceiptResponse>(
            InstallationPath(enrollment) + $"/diagnostic-reports/{reportId}/submissions",
            new
            {
                protocolVersion = ProtocolVersion,
                clientVersion = version,
                submissionId,
                sha256,
                bytes = immutableZip.LongLength,
                zip = Convert.ToBase64String(immutableZip)
            },
            enrollment.DeviceSecret, token);

    public Task<FeedbackDiagnosticReceiptResponse> StatusAsync(FeedbackEnrollment enrollment, string version, string submissionId, CancellationToken token) =>
        api.PostAsync<FeedbackDiagnosticReceiptResponse>(
            InstallationPath(enrollment) + $"/diagnostic-submissions/{Uri.EscapeDataString(submissionId)}",
            new { protocolVersion = ProtocolVersion, clientVersion = version },
            enrollment.DeviceSecret, token);

    private static string InstallationPath(FeedbackEnrollment enrollment) =>
        $"/api/feedback/v1/installations/{enrollment.InstallationId}";
}
