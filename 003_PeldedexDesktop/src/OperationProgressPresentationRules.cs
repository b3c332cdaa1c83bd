/*
 * Turns progress results into display views. Starting gives an indeterminate bar before any step
 * is known. Next gives a step-based view, or keeps the previous view when a result has nothing
 * usable.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

internal static class OperationProgressPresentationRules
{
    public static OperationProgressView Starting(string text = "Starting…") => new(
        true, true, 0, 1, text, string.Empty, []);

    public static OperationProgressView Next(
        OperationProgressView current,
        OperationProgressResult progress)
    {
        // An unknown result, one with no steps, or one with blank text keeps the previous view, so
        // an empty poll never blanks the display.
        if (!progress.Known ||
            progress.StepCount < 1 ||
            string.IsNullOrWhiteSpace(progress.StepText))
            return current;

        // A step outside 0..StepCount is pulled into range; step 0 means no step has begun.
        var step = Math.Clamp(progress.Step, 0, progress.StepCount);
        // Steps are 1-based and indexes 0-based. For step 2 of 3: index 0 is Done, index 1 is
        // Current, index 2 is Pending.
        var steps = progress.Steps.Select((label, index) => new OperationStepView(
            label,
            index + 1 < step
                ? OperationStepState.Done
                : index + 1 == step
                    ? OperationStepState.Current
                    : OperationStepState.Pending)).ToArray();
        // At step 0 the bar is indeterminate with no counter. Otherwise it sits halfway into the
        // current step: step 2 of 4 gives Value 1.5 against Maximum 4 and "Step 2 of 4".
        return step == 0
            ? new OperationProgressView(
                true, true, 0, 1, progress.StepText, string.Empty, steps)
            : new OperationProgressView(
                true, false, step - .5, progress.StepCount, progress.StepText,
                $"Step {step} of {progress.StepCount}", steps);
    }

    public static string RunningChip(string title) => $"{title}…";
}
