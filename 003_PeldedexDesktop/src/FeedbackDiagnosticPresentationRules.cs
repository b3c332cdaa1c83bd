/*
 * Picks which bug report the privacy-preview dialog works on, words the guidance for that pick,
 * and decides whether the reviewed log may be uploaded. CanUpload compares the result's report id
 * with the selected one, so the upload stays tied to the report the dialog shows.
 */
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Feedback;

namespace Peldedex.Desktop;

/// <summary>Pure presentation rules for the privacy-preview dialog.</summary>
internal static class FeedbackDiagnosticPresentationRules {
    /// <summary>
    /// Tries priorId first, then operationId, then the first report. For example, with priorId 7
    /// absent and operationId 3 present, report 3 is chosen. An empty list gives null.
    /// </summary>
    internal static FeedbackDiagnosticReport? SelectReport(
        IReadOnlyList<FeedbackDiagnosticReport> reports,
        long? priorId,
        long? operationId) =>
        reports.FirstOrDefault(r => r.Id == priorId)
        ?? reports.FirstOrDefault(r => r.Id == operationId)
        ?? reports.FirstOrDefault();

    /// <summary>
    /// Null, as SelectReport gives for an empty list, asks for a report.
    /// </summary>
    internal static string ReportGuidance(FeedbackDiagnosticReport? selected) =>
        selected is null
            ? "No bug reports found. Create a bug report on the website first."
            : selected.AttachmentPresent
                ? "The selected report already has a private attachment. It cannot be replaced here; " +
                  "delete its attachment on the website first or select another report."
                : "Selected report is ready for a local log preview. Nothing is uploaded until you " +
                  "review and approve it.";

    /// <summary>
    /// Every condition must hold. A preview built for one report cannot be sent after the user
    /// selects another, because the ids must match.
    /// </summary>
    internal static bool CanUpload(
        FeedbackDiagnosticsResult result,
        bool linked,
        bool consent,
        long? selectedReportId) =>
        linked && consent
        && result.State == FeedbackDiagnosticsState.PreviewReady
        && result.Preview is not null
        && result.SubmissionId is null
        && result.ReportId is > 0
        && result.ReportId == selectedReportId;
}
