/*
 * Hands NamedStepTracker a fixed, ordered list of seven shutdown phase names, with "Preparing to
 * close" as the text shown before the first step and an optional clock passed through unchanged.
 */
namespace Peldedex.Desktop;

/// <summary>Named shutdown phases for Web and embedded Service ownership.</summary>
internal sealed class ShutdownStepTracker : NamedStepTracker
{
    internal const string Title = "Closing Peldedex";
    internal const string SaveSettings = "Saving server settings";
    internal const string FinishRefresh = "Finishing dashboard refresh";
    internal const string StopWeb = "Stopping Local Web";
    internal const string StopServers = "Saving and stopping servers";
    internal const string HandOffServers = "Handing servers to update";
    internal const string StopService = "Stopping Peldedex Service";
    internal const string WaitForHelper = "Waiting for firewall helper";
    internal const string CloseDesktop = "Closing Desktop";

    /// <summary>
    /// forUpdate changes only the fourth step, handing servers to the update instead of stopping
    /// them. Title is not part of either step list.
    /// </summary>
    internal ShutdownStepTracker(bool forUpdate, Func<DateTime>? clock = null)
        : base(
        [
            SaveSettings,
            FinishRefresh,
            StopWeb,
            forUpdate ? HandOffServers : StopServers,
            StopService,
            WaitForHelper,
            CloseDesktop
        ],
        "Preparing to close",
        clock)
    {
    }
}
