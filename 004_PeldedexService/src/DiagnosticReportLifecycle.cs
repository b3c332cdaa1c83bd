/*
 * Declares client calls for listing, uploading and checking diagnostic reports, a collector for
 * secret snapshots, and two transport failure kinds.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Feedback;
using Peldedex.Service.Infrastructure;
using Peldedex.Core.Security;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal interface IFeedbackDiagnosticApiClient
{
    Task<FeedbackDiagnosticReportsResponse> ReportsAsync(FeedbackEnrollment enrollment, string version, CancellationToken token);
    /// <summary>
    /// Takes the zip bytes together with a separate sha256 string, a submission id string and a
    /// numeric report id. StatusAsync takes a submission id of the same string type and returns the
    /// same receipt type.
    /// </summary>
    Task<FeedbackDiagnosticReceiptResponse> UploadAsync(FeedbackEnrollment enrollment, string version, string submissionId, long reportId, byte[] immutableZip, string sha256, CancellationToken token);
    Task<FeedbackDiagnosticReceiptResponse> StatusAsync(FeedbackEnrollment enrollment, string version, string submissionId, CancellationToken token);
}

internal interface IFeedbackDiagnosticSecretCollector
{
    Task<DiagnosticSecretSnapshot> CollectAsync(CancellationToken token);
}

internal enum FeedbackDiagnosticTransportFailure
{
    Network = 0,
    Timeout = 1,
}
