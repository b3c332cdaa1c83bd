/*
 * Drives the progress view model step by step. Starting gives an initial view, and Next folds one
 * progress result into it. Next returns either a new view with value, maximum, counter and
 * per-step states, or the same instance when the result carries nothing usable.
 */
using Peldedex.Core.Ipc;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class OperationProgressPresentationRulesTests
{
    /// <summary>
    /// Four step names, so Maximum is 4 in every view built from them.
    /// </summary>
    private static readonly string[] Steps = ["Download", "Install", "Start", "Check"];

    [Fact]
    public void Step_two_of_four_marks_the_first_done_and_shows_halfway_through_the_second()
    {
        var view = OperationProgressPresentationRules.Next(
            OperationProgressPresentationRules.Starting("Starting…"),
            new OperationProgressResult(true, true, 2, "Installing", Steps));

        Assert.False(view.IsIndeterminate);
        // Step 2 of 4 gives one finished step plus half of the current one: 1 + 0.5 = 1.5.
        Assert.Equal(1.5, view.Value);
        Assert.Equal(4, view.Maximum);
        Assert.Equal("Step 2 of 4", view.Counter);
        Assert.Equal(
            [OperationStepState.Done, OperationStepState.Current, OperationStepState.Pending, OperationStepState.Pending],
            view.Steps.Select(step => step.State));
    }

    [Fact]
    public void Unknown_or_empty_progress_keeps_the_current_view()
    {
        var current = OperationProgressPresentationRules.Starting("Starting…");

        // Assert.Same checks the instance. A first flag of false, blank text or an empty step list
        // each leave the view untouched.
        Assert.Same(current, OperationProgressPresentationRules.Next(current, new OperationProgressResult(false, true, 1, "x", Steps)));
        Assert.Same(current, OperationProgressPresentationRules.Next(current, new OperationProgressResult(true, true, 1, " ", Steps)));
        Assert.Same(current, OperationProgressPresentationRules.Next(current, new OperationProgressResult(true, true, 1, "x", [])));
    }

    [Fact]
    public void Step_zero_is_indeterminate_and_a_step_past_the_end_is_clamped()
    {
        var current = OperationProgressPresentationRules.Starting("Starting…");

        var notStarted = OperationProgressPresentationRules.Next(current, new OperationProgressResult(true, true, 0, "Queued", Steps));
        // Step 9 with four steps is clamped to 4, so the last step is current rather than all
        // steps being done.
        var past = OperationProgressPresentationRules.Next(current, new OperationProgressResult(true, true, 9, "Checking", Steps));

        Assert.True(notStarted.IsIndeterminate);
        Assert.All(notStarted.Steps, step => Assert.Equal(OperationStepState.Pending, step.State));
        Assert.Equal("Step 4 of 4", past.Counter);
        Assert.Equal(OperationStepState.Current, past.Steps[^1].State);
    }
}
