using Peldedex.Service.Activity;

namespace Peldedex.Service.SaveFolders;

/// <summary>What linking did to one save folder, with the line the Activity row shows for it.</summary>
internal sealed record SaveFolderLinkReport(string LinkId, SaveFolderLinkOutcome Outcome, string Detail);

/// <summary>
/// The save-folder link lines of the operation running on this async flow. A pipe handler begins
/// a scope around the operation; the supervisor's linking reports into it and takes its step sink,
/// and the handler reads the lines back when it completes the Activity row. Outside a scope,
/// reports go nowhere and there is no step sink.
/// </summary>
internal sealed class SaveFolderLinkScope : IDisposable
{
    private static readonly AsyncLocal<SaveFolderLinkScope?> Current = new();
    private readonly SaveFolderLinkScope? _outer;
    private readonly IOperationSteps? _steps;
    private readonly List<string> _lines = [];

    private SaveFolderLinkScope(IOperationSteps? steps)
    {
        _outer = Current.Value;
        _steps = steps;
    }

    internal static IOperationSteps? Steps => Current.Value?._steps;

    internal static SaveFolderLinkScope Begin(IOperationSteps? steps)
    {
        var scope = new SaveFolderLinkScope(steps);
        Current.Value = scope;
        return scope;
    }

    internal static void Record(SaveFolderLinkReport report)
    {
        var scope = Current.Value;
        if (scope is null) return;
        lock (scope._lines) scope._lines.Add(report.Detail);
    }

    internal IReadOnlyList<string> Lines()
    {
        lock (_lines) return _lines.ToArray();
    }

    public void Dispose() => Current.Value = _outer;
}
