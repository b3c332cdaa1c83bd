using Peldedex.Core.Ipc;

namespace Peldedex.Web;

/// <summary>
/// Outcome of one read-only operation-progress lookup. Every field but <see cref="Success" />
/// comes from the desktop's own <c>OperationProgressResult</c>; <see cref="Success" /> records
/// whether the pipe call itself worked.
/// </summary>
/// <param name="Success">Whether the local Peldedex pipe call worked at all.</param>
/// <param name="Known">Whether the topic is one the desktop knows.</param>
/// <param name="InProgress">Whether the operation is running right now.</param>
/// <param name="Step">The current step index reported by the desktop.</param>
/// <param name="StepText">The current step label.</param>
/// <param name="Steps">Every step label, in operation order.</param>
/// <param name="Title">The banner headline, or <c>null</c>.</param>
/// <param name="Succeeded">How the last finished run ended, or <c>null</c> when unknown.</param>
/// <param name="FailureReason">The reason the last run failed, else <c>null</c>.</param>
internal sealed record WebOperationProgress(
    bool Success,
    bool Known,
    bool InProgress,
    int Step,
    string StepText,
    IReadOnlyList<string> Steps,
    string? Title,
    bool? Succeeded,
    string? FailureReason);

/// <summary>
/// Pure rules for turning the desktop's operation-progress result into what the browser shows.
/// </summary>
internal static class WebOperationProgressView
{
    /// <summary>
    /// Whether this host may ask the desktop about an operation at all. The desktop's
    /// <c>OperationProgressTopics.IsKnown</c> is the single source of truth.
    /// </summary>
    public static bool IsAllowedTopic(string topic) =>
        OperationProgressTopics.IsKnown(topic);

    /// <summary>
    /// Maps a successful pipe result into the web model, surfacing the desktop's own
    /// <c>Title</c>/<c>StepText</c>/<c>Step</c>/<c>Steps</c> verbatim.
    /// </summary>
    public static WebOperationProgress From(OperationProgressResult progress) =>
        new(
            Success: true,
            Known: progress.Known,
            InProgress: progress.InProgress,
            Step: progress.Step,
            StepText: progress.StepText,
            Steps: progress.Steps,
            Title: progress.Title,
            Succeeded: progress.Succeeded,
            FailureReason: progress.FailureReason);
}
