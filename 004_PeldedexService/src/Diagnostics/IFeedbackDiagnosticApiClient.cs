/*
 * Contracts for collecting a diagnostic secret snapshot and calling the feedback diagnostic API.
 * The client lists reports, uploads one zip with its SHA-256 text under a submission id and report
 * id, and reads the receipt status for a submission. Every client call carries the enrollment and
 * a version string.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Diagnostics;

/// <summary>The service-owned diagnostic collector. Every method returns entirely within the supplied token.</summary>
internal interface IFeedbackDiagnosticSecretCollector
{
    Task<DiagnosticSecretSnapshot> CollectAsync(CancellationToken token);
}

internal interface IFeedbackDiagnosticApiClient
{
    Task<FeedbackDiagnosticReportsResponse> ReportsAsync(FeedbackEnrollment enrollment, string version, CancellationToken token);
    Task<FeedbackDiagnosticReceiptResponse> UploadAsync(FeedbackEnrollment enrollment, string version, string submissionId, long reportId, byte[] immutableZip, string sha256, CancellationToken token);
    Task<FeedbackDiagnosticReceiptResponse> StatusAsync(FeedbackEnrollment enrollment, string version, string submissionId, CancellationToken token);
}
