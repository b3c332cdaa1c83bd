namespace Peldedex.Desktop;

/// <summary>
/// A fixed list of named steps, one of them current. Steps before the current one are done; the
/// view shows how long the current step has been running.
/// </summary>
internal abstract class NamedStepTracker
{
    private readonly IReadOnlyList<string> _steps;
    private readonly string _preparingText;
    private readonly Func<DateTime> _clock;
    private int _current = -1;
    private string? _waitingOn;
    private DateTime _currentSinceUtc;

    protected NamedStepTracker(IReadOnlyList<string> steps, string preparingText, Func<DateTime>? clock)
    {
        _steps = steps;
        _preparingText = preparingText;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Makes the named step current; a name not in the list leaves the current step as it is.
    /// </summary>
    internal void Begin(string label, string? waitingOn = null)
    {
        var index = _steps.ToList().IndexOf(label);
        if (index < 0)
            return;
        _current = index;
        _waitingOn = waitingOn;
        _currentSinceUtc = _clock();
    }

    /// <summary>
    /// Puts the step that was running in front of the failure's message, so the report says where
    /// it stopped; before any step began the failure comes back unchanged.
    /// </summary>
    internal Exception NameFailure(Exception exception) =>
        _current < 0
            ? exception
            : new InvalidOperationException($"{_steps[_current]} failed: {exception.Message}", exception);

    internal OperationProgressView View()
    {
        var steps = _steps.Select((label, index) => new OperationStepView(
            label,
            index < _current ? OperationStepState.Done
                : index == _current ? OperationStepState.Current
                : OperationStepState.Pending)).ToArray();
        if (_current < 0)
            return new OperationProgressView(true, true, 0, 1, _preparingText, string.Empty, steps);
        var seconds = Math.Max(0, (int)(_clock() - _currentSinceUtc).TotalSeconds);
        var text = _waitingOn is null
            ? $"{_steps[_current]}… {seconds}s"
            : $"{_steps[_current]}… waiting for {_waitingOn}, {seconds}s";
        return new OperationProgressView(
            true, false, _current + .5, _steps.Count, text,
            $"Step {_current + 1} of {_steps.Count}", steps);
    }
}
