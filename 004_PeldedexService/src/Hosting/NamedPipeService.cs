using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Control;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Edition;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.Licensing;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Mods;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.PeldedexSettings;
using Peldedex.Service.Pipe;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Updates;
using Peldedex.Service.UsageStatistics;

namespace Peldedex.Service.Hosting;

/// <summary>
/// Serves the JSON named pipe "Peldedex.Service.v1": one request and one response per connection,
/// each checked against its entry in <see cref="PipeOperationTable" />.
/// </summary>
internal sealed class NamedPipeService : BackgroundService
{
    /// <summary>
    /// How the terminal shutdown operations end this process.
    /// </summary>
    internal enum TerminalShutdownMode
    {
        StopGames,
        LeaveGamesRunningForUpdate,
        ReplaceStoppedService
    }

    /// <summary>
    /// Connections served at once; a further client is told to retry with the text the client
    /// matches.
    /// </summary>
    internal const int MaximumConcurrentClients = 32;

    private readonly PeldedexPaths _paths;
    private readonly PipeClientProcessIdentityReader _identityReader;
    private readonly ILogger<NamedPipeService> _logger;
    private readonly CompatibleOperationAdmissionGate _admission = new();
    private readonly SemaphoreSlim _clients = new(MaximumConcurrentClients);
    private readonly PipeHandlerSet _handlers;

    public NamedPipeService(
        IServiceProvider provider,
        PeldedexPaths paths,
        IHostApplicationLifetime applicationLifetime,
        ILogger<NamedPipeService> logger)
    {
        _paths = paths;
        _logger = logger;
        _identityReader = provider.GetService<PipeClientProcessIdentityReader>()
            ?? new PipeClientProcessIdentityReader(paths);
        // Coordinators the composition registers for every host are required; the others stay
        // null when this host has none, and the context's Require helpers say so.
        var context = new PipeHandlerContext(
            paths,
            provider.GetRequiredService<GameServerSupervisor>(),
            provider.GetRequiredService<CoreKeeperMigrationCoordinator>(),
            provider.GetRequiredService<CoreKeeperBackupCoordinator>(),
            provider.GetRequiredService<CoreKeeperConnectionDiagnostics>(),
            provider.GetRequiredService<BuiltInGamePackageRegistry>(),
            provider.GetRequiredService<SteamCmdInstallationCoordinator>(),
            provider.GetRequiredService<HostPowerCoordinator>(),
            provider.GetRequiredService<PerformanceHistoryCoordinator>(),
            provider.GetRequiredService<ServerManagementCoordinator>(),
            provider.GetRequiredService<PeldedexActivityStore>(),
            provider.GetRequiredService<PeldedexActivityRecorder>(),
            provider.GetRequiredService<IPeldedexUpdateChecker>(),
            applicationLifetime,
            logger)
        {
            GameMaintenance = provider.GetService<GamePackageMaintenanceCoordinator>(),
            ServerFirewall = provider.GetService<ServerFirewallCoordinator>(),
            RemotePortal = provider.GetService<RemotePortalCoordinator>(),
            Discord = provider.GetService<DiscordCoordinator>(),
            ManagedPorts = provider.GetService<ManagedPortsCoordinator>(),
            Feedback = provider.GetService<FeedbackCoordinator>(),
            FeedbackDiagnostics = provider.GetService<FeedbackDiagnosticsCoordinator>(),
            ElevationApproval = provider.GetService<ElevationApprovalCoordinator>(),
            OffsiteBackups = provider.GetService<OffsiteBackupCoordinator>(),
            PeldedexSettings = provider.GetService<PeldedexSettingsBackupCoordinator>(),
            WeeklyDigest = provider.GetService<WeeklyDigestCoordinator>(),
            EmailChannel = provider.GetService<EmailNotificationChannel>(),
            ServerMods = provider.GetService<ServerModCoordinator>(),
            Stops = provider.GetService<ActivityStopRegistry>(),
            SteamConsoles = provider.GetService<SteamConsoleStore>(),
            PlayerWarnings = provider.GetService<PlayerWarningCoordinator>(),
            ServerDuplication = provider.GetService<ServerDuplicationCoordinator>(),
            WorldRollback = provider.GetService<WorldRollbackCoordinator>(),
            UsageStatistics = provider.GetService<UsageStatisticsCoordinator>(),
            DeveloperLog = provider.GetService<DeveloperLogCoordinator>(),
            Edition = provider.GetService<PeldedexEditionCoordinator>(),
            LicenceActivator = provider.GetService<ILicenceCodeActivator>(),
        };
        var service = new ServicePipeHandlers(context, _admission, Guid.NewGuid(), ExecuteCompatibleAsync);
        _handlers = new PipeHandlerSet(context, service);
    }

    internal NamedPipeService(
        PeldedexPaths paths,
        PipeClientProcessIdentityReader identityReader,
        CompatibleOperationAdmissionGate admission,
        Func<NamedPipeService, PipeHandlerSet> handlers,
        ILogger<NamedPipeService> logger)
    {
        _paths = paths;
        _identityReader = identityReader;
        _admission = admission;
        _logger = logger;
        _handlers = handlers(this);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // CurrentUserOnly keeps the pipe to this user, as the client asks for.
            var pipe = new NamedPipeServerStream(
                PipeEndpoint.ServicePipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }

            _ = ServeConnectionAsync(pipe, stoppingToken);
        }
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using var _ = pipe.ConfigureAwait(false);
        var busy = !_clients.Wait(0);
        try
        {
            var request = await PipeJsonProtocol.ReadRequestAsync(pipe, stoppingToken).ConfigureAwait(false);
            var flushed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            PipeResponse response;
            if (busy)
            {
                response = PipeResponse.Failed(request.RequestId, PipeErrorCode.Conflict, PeldedexServiceClient.ClientsBusyMessage);
            }
            else
            {
                response = await RespondAsync(pipe, request, flushed.Task, stoppingToken).ConfigureAwait(false);
            }

            try
            {
                await PipeJsonProtocol.WriteResponseAsync(pipe, response, stoppingToken).ConfigureAwait(false);
                flushed.TrySetResult();
            }
            catch
            {
                flushed.TrySetCanceled();
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
        {
            // A client that left, sent a malformed frame or met the Service stopping gets no answer.
            _logger.LogDebug("A pipe connection ended without an answer: {Reason}", exception.Message);
        }
        finally
        {
            if (!busy)
            {
                _clients.Release();
            }
        }
    }

    private async Task<PipeResponse> RespondAsync(
        NamedPipeServerStream pipe,
        PipeRequest request,
        Task responseFlushed,
        CancellationToken stoppingToken)
    {
        PipeClientProcessIdentity identity;
        try
        {
            identity = _identityReader.Read(pipe);
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning("A pipe client was refused: {Reason}", exception.Message);
            return PipeResponse.Failed(request.RequestId, PipeErrorCode.AccessDenied, exception.Message);
        }

        return await DispatchAsync(new PipeCall(request, identity.Kind, stoppingToken, responseFlushed)).ConfigureAwait(false);
    }

    /// <summary>
    /// A request sent on its own runs in the Direct session.
    /// </summary>
    internal Task<PipeResponse> DispatchAsync(PipeCall call)
    {
        var entry = PipeOperationTable.Find(call.Request.Operation);
        if (entry is null)
        {
            return Task.FromResult(UnknownOperation(call.Request));
        }

        if (entry.Session == PipeSession.Compatible)
        {
            return Task.FromResult(PipeResponse.Failed(call.RequestId, PipeErrorCode.InvalidRequest,
                $"Pipe operation {call.Request.Operation} must be sent through ExecuteCompatible."));
        }

        if (entry.AccessCheck == PipeAccessCheck.BeforeCompatibility && !entry.Allows(call.ClientKind))
        {
            return Task.FromResult(Denied(entry, call));
        }

        return RunAsync(entry, call);
    }

    /// <summary>
    /// The delegate ServicePipeHandlers runs for ExecuteCompatible: it checks the client's
    /// version, contract revision and portable root, then runs the inner operation in the
    /// Compatible session.
    /// </summary>
    internal Task<PipeResponse> ExecuteCompatibleAsync(PipeCall call)
    {
        var payload = call.Payload<ExecuteCompatiblePayload>();
        var inner = call with
        {
            Request = new PipeRequest
            {
                RequestId = call.RequestId,
                Operation = payload.InnerOperation,
                Payload = payload.InnerPayload
            }
        };
        var entry = PipeOperationTable.Find(payload.InnerOperation);
        if (entry is null)
        {
            return Task.FromResult(UnknownOperation(inner.Request));
        }

        if (entry.Session == PipeSession.Direct)
        {
            return Task.FromResult(PipeResponse.Failed(call.RequestId, PipeErrorCode.InvalidRequest,
                $"Pipe operation {payload.InnerOperation} must be sent on its own, not through ExecuteCompatible."));
        }

        if (entry.AccessCheck == PipeAccessCheck.BeforeCompatibility && !entry.Allows(call.ClientKind))
        {
            return Task.FromResult(Denied(entry, call));
        }

        var incompatible = ServicePipeHandlers.DescribeIncompatibleClient(
            payload, PipeHandlerContext.GetServiceVersion(), _paths.RootDirectory);
        if (incompatible is not null)
        {
            return Task.FromResult(PipeResponse.Failed(call.RequestId, PipeErrorCode.IncompatibleClient, incompatible));
        }

        return RunAsync(entry, inner);
    }

    private async Task<PipeResponse> RunAsync(PipeOperationEntry entry, PipeCall call)
    {
        // The shutdown guard admits the operation only while no terminal shutdown has begun, and
        // the shutdown waits for every admitted operation.
        var lease = entry.UsesShutdownGuard ? _admission.TryEnter() : null;
        if (entry.UsesShutdownGuard && lease is null)
        {
            return PipeResponse.Failed(call.RequestId, PipeErrorCode.Conflict, PipeCompatibility.TerminalAdmissionClosedMessage);
        }

        using (lease)
        {
            if (entry.AccessCheck == PipeAccessCheck.AfterAdmission && !entry.Allows(call.ClientKind))
            {
                return Denied(entry, call);
            }

            if (entry.MayElevate)
            {
                _logger.LogInformation("Pipe operation {Operation} from a {Client} client may ask for administrator approval",
                    call.Request.Operation, call.ClientKind);
            }

            try
            {
                return await entry.Handler(_handlers, call).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !call.CancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "Pipe operation {Operation} failed", call.Request.Operation);
                return exception switch
                {
                    UnauthorizedAccessException => PipeResponse.Failed(call.RequestId, PipeErrorCode.AccessDenied, exception.Message),
                    KeyNotFoundException or FileNotFoundException => PipeResponse.Failed(call.RequestId, PipeErrorCode.NotFound, exception.Message),
                    ArgumentException or InvalidDataException => PipeResponse.Failed(call.RequestId, PipeErrorCode.InvalidRequest, exception.Message),
                    InvalidOperationException or NotSupportedException => PipeResponse.Failed(call.RequestId, PipeErrorCode.OperationFailed, exception.Message),
                    _ => PipeResponse.Failed(call.RequestId, PipeErrorCode.OperationFailed,
                        "The operation failed. See the local Peldedex service log for details.")
                };
            }
        }
    }

    private PipeResponse Denied(PipeOperationEntry entry, PipeCall call)
    {
        _logger.LogWarning("Pipe operation {Operation} was refused to a {Client} client", call.Request.Operation, call.ClientKind);
        return PipeResponse.Failed(call.RequestId, PipeErrorCode.AccessDenied, entry.DeniedMessage);
    }

    private static PipeResponse UnknownOperation(PipeRequest request) =>
        PipeResponse.Failed(request.RequestId, PipeErrorCode.UnknownOperation,
            $"Peldedex.Service does not serve pipe operation {request.Operation}.");
}
