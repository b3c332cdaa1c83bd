/*
 * Carries diagnostic preview data and enforces the rules for signing input and server responses.
 * SigningBytes validates the common fields, then the per-purpose fields, and only then emits the
 * newline-joined text to sign. ValidateReports and ValidateReceipt reject malformed server
 * replies. ValidateUploadReceipt adds exact-match checks on top of ValidateReceipt. The private
 * helpers IsTitle and IsStatus bound report text, and every rejection throws the
 * InvalidDataException built by Invalid.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
namespace Peldedex.Core.Feedback;

/// <summary>
/// Groups a preview's id, SHA-256 string, size, expiry, entries, detail text and list of omissions.
/// </summary>
public sealed record FeedbackDiagnosticPreviewResult(
    Guid PreviewId,
    string Sha256,
    long Bytes,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<FeedbackDiagnosticPreviewEntry> Entries,
    string Detail,
    IReadOnlyList<string> Omissions);

/// <summary>
/// One page of preview text together with a nullable next offset.
/// </summary>
public sealed record FeedbackDiagnosticPreviewPage(string Text, int? NextOffset);

public static class FeedbackDiagnosticProtocol
{
    public const int MaximumUploadBytes = 2_097_152;
    public const int MaximumMetadataBytes = 2_048;
    /// <summary>
    /// Exceeds MaximumUploadBytes by 16,384 bytes.
    /// </summary>
    public const int MaximumMultipartBytes = 2_113_536;
    /// <summary>
    /// Equals 2^53 − 1.
    /// </summary>
    public const long MaximumId = 9_007_199_254_740_991;
    public const long ReceiptLifetimeSeconds = 7 * 24 * 60 * 60;
    public const string ReportsPurpose = "diag-reports";
    public const string UploadPurpose = "diag-upload";
    public const string StatusPurpose = "diag-status";

    public static bool IsId(long id) => id > 0 && id <= MaximumId;
    /// <summary>
    /// Lowercase only: a 64-character digest containing any 'A'–'F' is rejected.
    /// </summary>
    public static bool IsDigest(string? digest) =>
        digest is { Length: 64 } && digest.All(static character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');

    public static byte[] SigningBytes(
        string purpose,
        long accountId,
        string installationId,
        string challengeId,
        string nonce,
        long expiresAt,
        string clientVersion,
        string submissionId,
        long reportId,
        string sha256,
        long bytes,
        string extension,
        bool consent)
    {
        // These format checks apply to every purpose, before any purpose-specific rule.
        if (accountId <= 0 || !FeedbackProtocol.IsUuid(installationId) || !FeedbackProtocol.IsUuid(challengeId) ||
            !FeedbackProtocol.IsSecret(nonce) || !FeedbackProtocol.IsUnixTime(expiresAt) || !FeedbackProtocol.IsVersion(clientVersion))
            throw Invalid();
        // True only when every upload-only field holds its placeholder: report id 0, a "-" digest,
        // 0 bytes, a "-" extension, and no consent.
        var empty = reportId == 0 && sha256 == "-" && bytes == 0 && extension == "-" && !consent;
        // For reports and status, a wrong submission id throws inside the switch arm; otherwise
        // the placeholders decide. Unknown purposes yield false. An upload requires a valid id, a
        // lowercase digest, 1 to 2,097,152 bytes, a zip, txt or log extension, and consent.
        var valid = purpose switch
        {
            ReportsPurpose => submissionId == "-" ? empty : throw Invalid(),
            StatusPurpose => FeedbackProtocol.IsUuid(submissionId) ? empty : throw Invalid(),
            UploadPurpose => FeedbackProtocol.IsUuid(submissionId) && IsId(reportId) && IsDigest(sha256) &&
                bytes is > 0 and <= MaximumUploadBytes && extension is "zip" or "txt" or "log" && consent,
            _ => false
        };
        if (!valid) throw Invalid();
        // Fifteen elements joined by '\n' give fourteen separators, and the final empty element
        // leaves a trailing newline. Invariant culture keeps the numbers free of locale
        // formatting.
        return Encoding.UTF8.GetBytes(string.Join('\n',
        [
            "PELDEDEX-DIAGNOSTIC/1", purpose, accountId.ToString(CultureInfo.InvariantCulture), installationId,
            challengeId, nonce, expiresAt.ToString(CultureInfo.InvariantCulture), clientVersion, submissionId,
            reportId.ToString(CultureInfo.InvariantCulture), sha256, bytes.ToString(CultureInfo.InvariantCulture), extension,
            consent ? "1" : "0", ""
        ]));
    }

    public static void ValidateReports(FeedbackDiagnosticReportsResponse response)
    {
        // Accepts only version 1 and zero to 20 reports; a null list fails.
        if (response.ProtocolVersion != 1 || !FeedbackProtocol.IsUnixTime(response.ServerTime) ||
            response.Reports is null || response.Reports.Count > 20) throw Invalid();
        var identifiers = new HashSet<long>();
        foreach (var report in response.Reports)
        {
            // A duplicate id makes Add return false. A report claiming an attachment must carry an
            // expiry, and one without an attachment must carry none.
            if (report is null || !IsId(report.Id) || !identifiers.Add(report.Id) || !IsTitle(report.Title) || !IsStatus(report.Status) ||
                !FeedbackProtocol.IsUnixTime(report.CreatedAt) || report.AttachmentPresent != report.AttachmentExpiresAt.HasValue ||
                report.AttachmentExpiresAt is { } expiry && !FeedbackProtocol.IsUnixTime(expiry)) throw Invalid();
        }
    }

    public static void ValidateReceipt(FeedbackDiagnosticReceiptResponse response, string submissionId)
    {
        if (response.ProtocolVersion != 1 || !FeedbackProtocol.IsUuid(response.SubmissionId) || response.SubmissionId != submissionId ||
            !IsId(response.ReportId) || !FeedbackProtocol.IsUnixTime(response.ServerTime)) throw Invalid();
        // Removed and expired receipts are complete without an attachment, and one that has an
        // attachment is rejected.
        if (response.State is "removed" or "expired")
        {
            if (response.Attachment is not null) throw Invalid();
            return;
        }
        var attachment = response.Attachment;
        // The expiry must fall within (ServerTime, ServerTime + 604,800]. With ServerTime 5,000,
        // ExpiresAt 5,000 fails and 609,800 passes.
        if (response.State != "attached" || attachment is null || !IsId(attachment.Id) || !IsDigest(attachment.Sha256) ||
            attachment.Bytes is <= 0 or > MaximumUploadBytes || attachment.Extension is not ("zip" or "txt" or "log") ||
            !FeedbackProtocol.IsUnixTime(attachment.ExpiresAt) || attachment.ExpiresAt <= response.ServerTime ||
            attachment.ExpiresAt - response.ServerTime > ReceiptLifetimeSeconds) throw Invalid();
    }

    public static void ValidateUploadReceipt(FeedbackDiagnosticReceiptResponse response, string submissionId, long reportId, string sha256, long bytes)
    {
        ValidateReceipt(response, submissionId);
        // For an attached state, ValidateReceipt has already required a non-null attachment, and
        // the State test short-circuits first. The extension must be "zip".
        if (response.State != "attached" || response.ReportId != reportId || response.Attachment!.Sha256 != sha256 ||
            response.Attachment.Bytes != bytes || response.Attachment.Extension != "zip") throw Invalid();
    }

    private static bool IsTitle(string? title)
    {
        if (string.IsNullOrEmpty(title) || title.Length > 320) return false;
        var remaining = title.AsSpan();
        var characters = 0;
        while (!remaining.IsEmpty)
        {
            // Unpaired surrogates fail decoding and therefore fail the title.
            if (Rune.DecodeFromUtf16(remaining, out _, out var consumed) != OperationStatus.Done) return false;
            remaining = remaining[consumed..];
            // Counts scalar values, so a surrogate pair counts once.
            if (++characters > 160) return false;
        }
        // The UTF-8 byte count is a third bound.
        return Encoding.UTF8.GetByteCount(title) <= 640;
    }
    private static bool IsStatus(string? status) =>
        status is { Length: >= 1 and <= 48 } && status.All(static character => character is >= 'a' and <= 'z' or ' ');
    /// <summary>
    /// Returned rather than thrown, so call sites and switch arms use throw Invalid().
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The private diagnostic protocol response or signature input is invalid.");
}
