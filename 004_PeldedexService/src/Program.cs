using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Control;
using Peldedex.Service.Firewall;
using Peldedex.Service.Hosting;

namespace Peldedex.Service;

/// <summary>
/// The start of Peldedex.Service: one of the shapes ServiceCommandLine.Parse accepts.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returned when the command line is refused before any mode starts.
    /// </summary>
    internal const int CommandLineFailureExitCode = 2;

    public static async Task<int> Main(string[] args)
    {
        // Console-owner game mode is picked before Parse, so a refused command line still ends
        // with the game mode's own admission failure code.
        if (ServiceCommandLine.SelectsConsoleOwnerGame(args))
        {
            ServiceCommandLine gameCommand;
            try
            {
                gameCommand = ServiceCommandLine.Parse(args);
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return ConsoleOwnerGameEntry.AdmissionFailureExitCode;
            }

            return await ConsoleOwnerGameEntry.RunAsync(gameCommand, CancellationToken.None).ConfigureAwait(false);
        }

        ServiceCommandLine command;
        try
        {
            command = ServiceCommandLine.Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return CommandLineFailureExitCode;
        }

        if (command.ConsoleOwnerMode is ConsoleOwnerCommandMode.Status or ConsoleOwnerCommandMode.StatusCheck)
        {
            Console.Error.WriteLine("The console-owner status modes have no server side in this build.");
            return CommandLineFailureExitCode;
        }

        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, command.HomeDirectory);
        paths.EnsureDirectories();
        OfficialEndpointOptionsLoader.TryLoadForServiceApplication(AppContext.BaseDirectory, out var officialEndpoints);

        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ApplicationName = "Peldedex.Service",
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new PeldedexFileLoggerProvider(
            Path.Combine(paths.LogsDirectory, "Peldedex.Service.log"),
            paths.FullDebugLogsSettingsPath));
        PeldedexServiceHostComposition.AddRuntimeServices(builder.Services, paths, officialEndpoints);
        // The client identity comes from Windows kernel calls; elsewhere the stand-in in stubs/
        // reads the same facts from this machine.
        if (!OperatingSystem.IsWindows())
        {
            builder.Services.AddSingleton(new PipeClientProcessIdentityReader(
                paths,
                new Peldedex.Stubs.UnixKernelProcessIdentityReader(),
                Peldedex.Stubs.UnixSocketPeer.ReadProcessId));
            // So does the host's power; its stand-in holds nothing awake and refuses sleep.
            builder.Services.AddSingleton<Peldedex.Service.HostPower.IHostPowerController, Peldedex.Stubs.PlainHostPowerController>();
            // PowerCfg, the wake timer and the adapter's DHCP facts: stand-ins do their work with this machine.
            builder.Services.AddSingleton<Peldedex.Service.HostPower.IPowerCfgRunner, Peldedex.Stubs.PowerCfgStandIn>();
            builder.Services.AddSingleton<Peldedex.Service.HostPower.IScheduledWakeTimer, Peldedex.Stubs.WakeTimerStandIn>();
            builder.Services.AddSingleton<Peldedex.Service.RemotePortal.IWakeAdapterReader, Peldedex.Stubs.HostAdapterStandIn>();
            builder.Services.AddSingleton<Func<string, Peldedex.Core.ManagedPorts.ManagedPortsHostAdapter?>>(Peldedex.Stubs.HostAdapterStandIn.Describe);
            // So does performance sampling; its stand-in reads processor use and memory from /proc.
            builder.Services.AddSingleton<Peldedex.Service.Diagnostics.IHostPerformanceSampler, Peldedex.Stubs.ProcHostPerformanceSampler>();
            // So do the installation key's store and this PC's identifier; their stand-in keeps the key in a file.
            builder.Services.AddSingleton<Peldedex.Service.Licensing.IInstallationKeyStore, Peldedex.Stubs.FileInstallationKeyStore>();
            builder.Services.AddSingleton<Peldedex.Service.Licensing.IMachineIdentifier, Peldedex.Stubs.MachineIdFileIdentifier>();
        }

        // The broker and the temporary endpoint helper run one command on the same services and
        // never start the hosted ones.
        if (command.FirewallBroker || command.TemporaryEndpointPipeName is not null)
        {
            builder.Services.AddSingleton<IWindowsFirewallManager, WindowsFirewallManager>();
            builder.Services.AddSingleton<IElevatedBrokerTaskScheduler, WindowsElevatedBrokerTaskScheduler>();
            builder.Services.AddSingleton<FirewallCommand>();
            builder.Services.AddSingleton<TemporaryEndpointHelperCommand>();
            builder.Services.AddSingleton<FirewallBrokerCommand>();
        }

        using var host = builder.Build();
        if (command.FirewallBroker)
        {
            return await host.Services.GetRequiredService<FirewallBrokerCommand>()
                .ExecuteAsync(command.FirewallAuthorizationPipeName!, CancellationToken.None).ConfigureAwait(false);
        }

        if (command.TemporaryEndpointPipeName is not null)
        {
            return await host.Services.GetRequiredService<TemporaryEndpointHelperCommand>()
                .ExecuteAsync(command.TemporaryEndpointPipeName, CancellationToken.None).ConfigureAwait(false);
        }

        // Once a terminal shutdown is committed, the exit watchdog ends a process that still hangs.
        ServiceExitWatchdog.ProcessExit = () => Environment.Exit(1);
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }
}
