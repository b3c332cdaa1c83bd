/*
 * Gives NamedStepTracker the five launch phase names in order: Service, Local Web, settings,
 * servers, then connections. "Preparing to start" is the initial text, and the optional clock is
 * passed through.
 */
namespace Peldedex.Desktop;

/// <summary>Named launch phases shown until the native Web/Service startup gate can render.</summary>
internal sealed class StartupStepTracker : NamedStepTracker
{
    internal const string StartService = "Starting Peldedex Service";
    internal const string StartWeb = "Starting Local Web";
    internal const string LoadSettings = "Loading settings";
    internal const string LoadServers = "Loading servers";
    internal const string LoadConnections = "Loading players and connections";

    internal StartupStepTracker(Func<DateTime>? clock = null)
        : base([StartService, StartWeb, LoadSettings, LoadServers, LoadConnections], "Preparing to start", clock)
    {
    }
}
