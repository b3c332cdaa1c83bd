using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Power;

namespace Peldedex.Tests.Service.Pipe;

/// <summary>
/// The test assembly's entry point, run as its own process by <see cref="ServiceStartTests"/>: a
/// pipe client through Core's PeldedexServiceClient, started from inside the Service's root as the
/// Desktop and the Web are. It prints one line per answer.
/// </summary>
internal static class PipeClientProgram
{
    public static async Task<int> Main(string[] args)
    {
        if (args is ["web-client", var home])
        {
            return await Peldedex.Tests.Web.WebClientProgram.RunAsync(home);
        }

        if (args is not [("pipe-client" or "schedule-client" or "performance-client") and var mode, var root])
        {
            return 2;
        }

        var client = new PeldedexServiceClient(root);
        PingResult ping = null;
        // The Service is starting next to this client; its pipe opens after its hosted services.
        for (var attempt = 0; ping is null; attempt++)
        {
            try
            {
                ping = await client.PingAsync();
            }
            catch (Exception) when (attempt < 240)
            {
                await Task.Delay(250);
            }
        }

        Console.WriteLine("ping " + ping.ServiceVersion);
        if (mode == "schedule-client")
        {
            return await ScheduleAsync(client);
        }

        if (mode == "performance-client")
        {
            return await PerformanceAsync(client);
        }

        // The compatibility query travels bare, never wrapped; the client checks the answer's
        // schema, contract range and portable root against its own.
        await client.VerifyCurrentServiceIdentityAsync();
        Console.WriteLine("compatible");
        var servers = await client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
        Console.WriteLine("servers " + servers.Count);
        try
        {
            await client.SendAsync<DuplicateGameServerPayload, DuplicateGameServerResult>(
                PipeOperation.DuplicateGameServer, new DuplicateGameServerPayload(Guid.NewGuid(), "Copy"));
            Console.WriteLine("duplicate admitted");
        }
        catch (InvalidOperationException exception)
        {
            Console.WriteLine("refused " + exception.Message);
        }

        await client.SendAsync(PipeOperation.ShutdownServiceAndGames);
        Console.WriteLine("shutdown");
        return 0;
    }

    /// <summary>
    /// A timed Schedule Override turns All Day off; after the next scheduler tick, which holds the
    /// host awake, the Service still answers. Then a wake-timer schedule is saved and the Managed
    /// Ports status read, whose answers come through PowerCfg, the wake timer and this PC's adapter.
    /// </summary>
    private static async Task<int> ScheduleAsync(PeldedexServiceClient client)
    {
        await client.SendAsync(PipeOperation.SetScheduleOverride, new SetScheduleOverridePayload(true, DurationHours: 2));
        await Task.Delay(Peldedex.Service.HostPower.HostSleepSchedulerService.PollInterval + TimeSpan.FromSeconds(3));
        await client.PingAsync();
        Console.WriteLine("answers");
        var schedule = await client.SendAsync<SetHostSchedulePayload, HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(false, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));
        Console.WriteLine("wake timers " + schedule.WakeTimers?.AcPolicy);
        var ports = await client.SendAsync<ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus);
        Console.WriteLine("ports " + ports.Detail);
        await client.SendAsync(PipeOperation.ShutdownServiceAndGames);
        return 0;
    }

    /// <summary>
    /// The dashboard's host history fills from the Service's own sampling: once a sample measures
    /// processor use (the second one), it prints that sample's processor use and memory.
    /// </summary>
    private static async Task<int> PerformanceAsync(PeldedexServiceClient client)
    {
        var dashboard = await client.SendAsync<PerformanceDashboardResult>(PipeOperation.GetPerformanceDashboard);
        for (var attempt = 0; dashboard.Host.Current?.CpuPercent is null && attempt < 60; attempt++)
        {
            await Task.Delay(500);
            dashboard = await client.SendAsync<PerformanceDashboardResult>(PipeOperation.GetPerformanceDashboard);
        }

        var current = dashboard.Host.Current;
        Console.WriteLine($"cpu {current?.CpuPercent is >= 0 and <= 100}");
        Console.WriteLine($"memory {current?.AvailablePhysicalMemoryBytes is > 0 && current.AvailablePhysicalMemoryBytes <= current.TotalPhysicalMemoryBytes}");
        await client.SendAsync(PipeOperation.ShutdownServiceAndGames);
        return 0;
    }
}
