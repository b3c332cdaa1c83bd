/*
 * Immutable records describing how a running operation's progress is drawn: a list of labelled
 * steps, each with a state and an icon glyph, plus the bar's visibility, mode, value, maximum,
 * text and counter.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

internal sealed record OperationStepView(string Label, OperationStepState State)
{
    /// <summary>
    /// Done and Current each get their own glyph; Pending, and any other state, falls through to
    /// the last one.
    /// </summary>
    public string Glyph => State switch
    {
        OperationStepState.Done => "\uE73E",
        OperationStepState.Current => "\uE768",
        _ => "\uEA3A"
    };
}

internal sealed record OperationProgressView(
    bool IsVisible,
    bool IsIndeterminate,
    double Value,
    double Maximum,
    string Text,
    string Counter,
    IReadOnlyList<OperationStepView> Steps)
{
    /// <summary>
    /// Shared instance for when no operation is shown: everything hidden and empty, with Value 0
    /// against Maximum 1.
    /// </summary>
    public static OperationProgressView Hidden { get; } = new(
        false, false, 0, 1, string.Empty, string.Empty, []);
}
