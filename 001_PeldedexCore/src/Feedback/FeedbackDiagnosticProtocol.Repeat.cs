/*
 * Builds the newline-joined bytes that a client signs for a diagnostic request, and checks
 * report-list and receipt responses before they are used. SigningBytes applies the
 * FeedbackProtocol format checks first and then per-purpose rules. ValidateUploadReceipt runs
 * ValidateReceipt before its own upload-specific matches. Each failure throws the same
 * InvalidDataException from Invalid, so callers cannot tell which check failed.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Peldedex.Core.Feedback;

/// <summary>
/// Shared private diagnostic-service envelope. No steps, values, paths, logs, or server data are modeled here.
/// </summary>
public static class FeedbackDiagnosticProtocol
{
    /// <summary>
    /// MaximumMultipartBytes is MaximumUploadBytes plus 16,384 bytes.
    /// </summary>
    public const int MaximumUploadBytes = 2 * 1024 * 1024, MaximumMetadataBytes = 2048, MaximumMultipartBytes = 2_113_536;
    public const long MaximumId = 9_007_199_254_740_991, ReceiptLifetimeSeconds = 604_800;
    public const string ReportsPurpose = "diag-reports", UploadPurpose = "diag-upload", StatusPurpose = "diag-status";
    public static bool IsId(long id) => id > 0 && id <= MaximumId;
    public static bool IsDigest(string? digest) => digest is { Length: 64 } && digest.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static byte[] SigningBytes(string purpose, long accountId, string installationId, string challengeId, string nonce, long expiresAt,
        string clientVersion, string submissionId, long reportId, string sha256, long bytes, string extension, bool consent)
    {
        if (accountId <= 0 || !FeedbackProtocol.IsUuid(installationId) || !FeedbackProtocol.IsUuid(challengeId) || !FeedbackProtocol.IsSecret(nonce) ||
            !FeedbackProtocol.IsUnixTime(expiresAt) || !FeedbackProtocol.IsVersion(clientVersion)) throw Invalid();
        // Report and status requests must carry "-" and 0 in all upload-only slots, which keeps
        // upload data out of their signed text.
        bool neutralReportFields = reportId == 0 && sha256 == "-" && bytes == 0 && extension == "-" && !consent;
        // Unknown purposes fall to false. An upload needs a UUID submission id, a valid report id,
        // a lowercase digest, 1 to 2,097,152 bytes, a zip, txt or log extension, and consent.
        bool purposeFields = purpose switch
        {
            ReportsPurpose => submissionId == "-" && neutralReportFields,
            StatusPurpose => FeedbackProtocol.IsUuid(submissionId) && neutralReportFields,
            UploadPurpose => FeedbackProtocol.IsUuid(submissionId) && IsId(reportId) && IsDigest(sha256) && bytes is > 0 and <= MaximumUploadBytes &&
                extension is "zip" or "txt" or "log" && consent,
            _ => false
        };
        if (!purposeFields) throw Invalid();
        // The trailing empty element makes the text end in '\n'. Invariant culture keeps numbers
        // as plain digits, so accountId 42 becomes "42" in any locale.
        return Encoding.UTF8.GetBytes(string.Join('\n', ["PELDEDEX-DIAGNOSTIC/1", purpose, accountId.ToString(CultureInfo.InvariantCulture), installationId, challengeId, nonce,
            expiresAt.ToString(CultureInfo.InvariantCulture), clientVersion, submissionId, reportId.ToString(CultureInfo.InvariantCulture), sha256,
            bytes.ToString(CultureInfo.InvariantCulture), extension, consent ? "1" : "0", ""]));
    }

    public static void ValidateReports(FeedbackDiagnosticReportsResponse response)
    {
        // A null report list is rejected rather than read as empty, and more than 20 reports
        // fails.
        if (response.ProtocolVersion != 1 || !FeedbackProtocol.IsUnixTime(response.ServerTime) || response.Reports is null || response.Reports.Count > 20)
            throw Invalid();
        var ids = new HashSet<long>();
        foreach (var report in response.Reports)
        {
            // HashSet.Add returns false on a repeated id, so duplicates fail. AttachmentPresent
            // must match whether an expiry exists, so true with a null expiry fails.
            if (report is null || !IsId(report.Id) || !ids.Add(report.Id) || !IsTitle(report.Title) || !IsStatus(report.Status) ||
                !FeedbackProtocol.IsUnixTime(report.CreatedAt) || report.AttachmentPresent != report.AttachmentExpiresAt.HasValue ||
                (report.AttachmentExpiresAt is not null && !FeedbackProtocol.IsUnixTime(report.AttachmentExpiresAt.Value))) throw Invalid();
        }
    }

    public static void ValidateReceipt(FeedbackDiagnosticReceiptResponse response, string submissionId)
    {
        if (response.ProtocolVersion != 1 || !FeedbackProtocol.IsUuid(response.SubmissionId) || response.SubmissionId != submissionId ||
            !IsId(response.ReportId) || !FeedbackProtocol.IsUnixTime(response.ServerTime)) throw Invalid();
        // Removed or expired receipts pass only without an attachment, and they skip the checks
        // below.
        if (response.State is "removed" or "expired")
        {
            if (response.Attachment is not null) throw Invalid();
            return;
        }
        var attachment = response.Attachment;
        // Any state but "attached" fails here. The expiry must be after ServerTime and at most
        // 604,800 seconds beyond it, so ServerTime 1,000 allows ExpiresAt up to 605,800.
        if (response.State != "attached" || attachment is null || !IsId(attachment.Id) || !IsDigest(attachment.Sha256) ||
            attachment.Bytes is <= 0 or > MaximumUploadBytes || attachment.Extension is not ("zip" or "txt" or "log") ||
            !FeedbackProtocol.IsUnixTime(attachment.ExpiresAt) || attachment.ExpiresAt <= response.ServerTime ||
            attachment.ExpiresAt - response.ServerTime > ReceiptLifetimeSeconds) throw Invalid();
    }

    public static void ValidateUploadReceipt(FeedbackDiagnosticReceiptResponse response, string submissionId, long reportId, string sha256, long bytes)
    {
        ValidateReceipt(response, submissionId);
        // ValidateReceipt has already required an attachment for attached receipts, and the State
        // test short-circuits before the dereference. Only "zip" passes here, though txt and log
        // pass ValidateReceipt.
        if (response.State != "attached" || response.ReportId != reportId || response.Attachment!.Sha256 != sha256 ||
            response.Attachment.Bytes != bytes || response.Attachment.Extension != "zip") throw Invalid();
    }

    private static bool IsTitle(string? title)
    {
        if (string.IsNullOrEmpty(title) || title.Length > 320) return false;
        var span = title.AsSpan();
        int count = 0;
        while (!span.IsEmpty)
        {
            // A lone surrogate stops decoding and fails the title, and so does a 161st scalar
            // value.
            if (Rune.DecodeFromUtf16(span, out _, out int consumed) != OperationStatus.Done || ++count > 160) return false;
            span = span[consumed..];
        }
        // A title within 160 scalar values must still fit in 640 UTF-8 bytes.
        return Encoding.UTF8.GetByteCount(title) <= 640;
    }

    /// <summary>
    /// Accepts 1 to 48 characters, each a lowercase ASCII letter or a space.
    /// </summary>
    private static bool IsStatus(string? status) =>
        status is { Length: >= 1 and <= 48 } && status.All(c => c is >= 'a' and <= 'z' or ' ');

    private static InvalidDataException Invalid() => new("The private diagnostic protocol response or signature input is invalid.");
}
