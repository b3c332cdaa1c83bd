using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Hosting;

// Records which shutdown stage the process was in and, once the deadline
// passes, logs that stage and forces the exit.
internal sealed class ServiceExitWatchdog
{
    private const string Requested = "the shutdown request (background services not yet asked to stop)";
    private const string StoppingServices = "stopping Peldedex's background services";
    private const string ReleasingResources = "releasing Peldedex's resources after its background services stopped";

    /// <summary>
    /// Sixty seconds, counted from Start rather than from the stopping signal.
    /// </summary>
    internal static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(60);

    internal static Action? ProcessExit { get; set; }

    private readonly ILogger _logger;

    private string _stage = Requested;

    private ServiceExitWatchdog(ILogger logger) => _logger = logger;

    /// <summary>
    /// The volatile read pairs with the write in Enter, so the watchdog thread sees the latest
    /// stage set by a lifetime callback.
    /// </summary>
    internal string Stage => Volatile.Read(ref _stage);

    internal static ServiceExitWatchdog Start(
        IHostApplicationLifetime lifetime,
        ILogger logger,
        TimeSpan deadline,
        Action exit)
    {
        var watchdog = new ServiceExitWatchdog(logger);
        // If the host never signals stopping, the initial stage is what gets logged.
        lifetime.ApplicationStopping.Register(() => watchdog.Enter(StoppingServices));
        lifetime.ApplicationStopped.Register(() => watchdog.Enter(ReleasingResources));

        // Plain thread, so the deadline counts real time even when the hang is in
        // a pool thread's completion.
        new Thread(() =>
        {
            // The clock starts when Start is called, so call Start only once shutdown is
            // committed, as the warning text assumes.
            Thread.Sleep(deadline);
            watchdog.Expire(deadline, exit);
        })
        {
            // A background thread does not keep the process alive when shutdown finishes before
            // the deadline.
            IsBackground = true,
            Name = "Peldedex.Service exit watchdog",
        }.Start();

        return watchdog;
    }

    private void Enter(string stage)
    {
        Volatile.Write(ref _stage, stage);
        _logger.LogInformation("Peldedex.Service shutdown: {Stage}", stage);
    }

    // Internal so the boundary is testable without killing the test host.
    internal void Expire(TimeSpan deadline, Action exit)
    {
        _logger.LogWarning(
            "Peldedex.Service was still running {Seconds} seconds after its shutdown was committed, " +
            "stuck in {Stage}. It is exiting now; game servers were already stopped or handed off.",
            (int)deadline.TotalSeconds,
            Stage);
        exit();
    }
}
