namespace Peldedex.Web;

/// <summary>
/// The start's deadline. Without a timeout the token never fires; with one, it fires once the
/// seconds pass and the callback names what timed out.
/// </summary>
internal static class WebStartup
{
    /// <summary>The exit code of a start that did not finish before its deadline.</summary>
    internal const int TimeoutExitCode = 4;

    internal static CancellationTokenSource CreateTimeout(int? seconds, Action<string> onTimeout)
    {
        var cancellation = new CancellationTokenSource();
        if (seconds is { } limit)
        {
            cancellation.Token.Register(() => onTimeout($"Peldedex Web did not start within {limit} seconds."));
            cancellation.CancelAfter(TimeSpan.FromSeconds(limit));
        }
        return cancellation;
    }
}

internal sealed partial record WebCommandLine
{
    /// <summary>The version of the browser API that the dashboard reports.</summary>
    internal const string ApiVersion = "1";

    /// <summary>No command-line option sets it, so the start has no deadline.</summary>
    internal int? StartupTimeoutSeconds { get; init; }
}
