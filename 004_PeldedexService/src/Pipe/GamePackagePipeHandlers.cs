/*
 * Serves the pipe operations that list the built-in game package catalogue, fetch package artwork,
 * add game servers, and query, start, update or pause SteamCMD installations. Each handler reads
 * the request id and any payload from the PipeCall and hands the work to the package registry,
 * installation coordinator or game maintenance service held by the shared PipeHandlerContext. It
 * then wraps the result in a succeeded PipeResponse. The static Operations list binds each
 * PipeOperation to its handler through h.GamePackages, and every entry here admits all client
 * kinds.
 */
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Pipe;

/// <summary>
/// Game-server package catalogue and installation (SteamCMD) handlers, extracted
/// from <see cref="PipeHandlerSet"/>. <see cref="AddGameServerAsync"/> adds a game
/// server; when no installation is queued, it records that the server was added
/// with its existing server package.
/// </summary>
internal sealed class GamePackagePipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Both accessors are expression-bodied, so they read the context on every use instead of
    /// keeping their own copy.
    /// </summary>
    private BuiltInGamePackageRegistry PackageRegistry => context.PackageRegistry;
    private SteamCmdInstallationCoordinator InstallationCoordinator => context.InstallationCoordinator;

    /// <summary>
    /// All handlers go through this one mapping, so a given client kind always produces the same
    /// activity origin in installs, updates and added servers.
    /// </summary>
    private static PeldedexActivityOrigin OriginFor(PipeClientKind clientKind) => PipeHandlerContext.OriginFor(clientKind);

    private async Task<PipeResponse> ListGamePackagesAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // The catalogue goes back to the caller unchanged as the response payload.
        var payload = await PackageRegistry.GetCatalogAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, payload);
    }
    private async Task<PipeResponse> GetGamePackageArtworkAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var payload = call.Payload<GamePackageArtworkPayload>();
        // Only the package ids from the payload are sent to the registry; the artwork result
        // becomes the response body as is.
        var result = await PackageRegistry.GetGalleryArtworkAsync(
            payload.PackageIds,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }
    private async Task<PipeResponse> GetGamePackageInstallationAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var payload = call.Payload<ServerIdPayload>();
        var result = await InstallationCoordinator.GetAsync(
            payload.ProfileId,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }
    private async Task<PipeResponse> InstallGamePackageAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var payload = call.Payload<InstallGamePackagePayload>();
        // The result can be an update of an installed package or a newly started installation, as
        // decided by InstallOrUpdateGamePackageAsync.
        var result = await InstallOrUpdateGamePackageAsync(
            payload.ProfileId,
            call.ClientKind,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }
    private async Task<PipeResponse> PauseGamePackageInstallationAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var payload = call.Payload<ServerIdPayload>();
        var result = await InstallationCoordinator.PauseAsync(
            payload.ProfileId,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    /// <summary>
    /// Adds a server with the fixed package id "core-keeper" and no activity context, unlike
    /// AddGameServerAsync. Only the created profile is returned, not the full add result.
    /// </summary>
    private async Task<PipeResponse> AddDefaultCoreKeeperAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var result = await PackageRegistry.AddAsync(
            new AddGameServerPayload("core-keeper"),
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result.Profile);
    }

    /// <summary>
    /// Reads the current installation first. Only a state of Installed together with a non-null
    /// context.GameMaintenance leads to a maintenance update, whose Installation is wrapped in a
    /// new result. Every other case falls through to StartAsync: for example, a package that is
    /// Installed while GameMaintenance is null gets a fresh installation start.
    /// </summary>
    private async Task<GamePackageInstallationResult> InstallOrUpdateGamePackageAsync(Guid profileId, PipeClientKind clientKind, CancellationToken cancellationToken)
    {
        var installation = await InstallationCoordinator.GetAsync(
                profileId,
                cancellationToken)
            .ConfigureAwait(false);
        if (installation.Status.State == GamePackageInstallationState.Installed)
        {
            var maintenance = context.GameMaintenance;
            if (maintenance is not null)
            {
                var updated = await maintenance.UpdateAsync(
                        profileId,
                        cancellationToken,
                        OriginFor(clientKind))
                    .ConfigureAwait(false);
                return new GamePackageInstallationResult(updated.Installation);
            }
        }
        return await InstallationCoordinator.StartAsync(
                profileId,
                cancellationToken,
                new InstallationActivityContext(OriginFor(clientKind)))
            .ConfigureAwait(false);
    }

    private async Task<PipeResponse> AddGameServerAsync(PipeCall call)
    {
        // The call deconstructs into request, client kind, token and a fourth element that this
        // handler does not use.
        var (request, clientKind, cancellationToken, _) = call;

        var payload = request.GetRequiredPayload<AddGameServerPayload>();
        var result = await PackageRegistry.AddAsync(
                payload,
                cancellationToken,
                new InstallationActivityContext(OriginFor(clientKind)))
            .ConfigureAwait(false);
        // When the registry queued an installation, the response goes back at once and no
        // CreateServer activity is recorded here.
        if (result.InstallationQueued)
        {
            return PipeResponse.Succeeded(request.RequestId, result);
        }

        // Otherwise the server was added over files already on disk. A CreateServer operation is
        // begun and then immediately completed as Succeeded. BeginAsync must run first because
        // CompleteOperationAsync needs the operation it returns.
        var operation = await context.ActivityRecorder.BeginAsync(
                result.Profile,
                PeldedexActivityOperation.CreateServer,
                cancellationToken,
                OriginFor(clientKind))
            .ConfigureAwait(false);
        await context.ActivityRecorder.CompleteOperationAsync(
                operation,
                $"Added {result.Profile.DisplayName} to Peldedex with its existing server package.",
                PeldedexActivityStatus.Succeeded,
                ActivityDetailText.Lines(
                    $"Server: {ActivityDetailText.Label(result.Profile.DisplayName, "the server")}",
                    $"Game: {ActivityDetailText.Label(result.Profile.Package.DisplayName, "the game")}",
                    $"Asked by: {ActivityDetailText.RequestedBy(OriginFor(clientKind))}",
                    "Game files: already installed, so nothing was downloaded",
                    "Next: review its settings, then start it from its tile."))
            .ConfigureAwait(false);
        return PipeResponse.Succeeded(request.RequestId, result);
    }

    /// <summary>
    /// Game-server package catalogue and installation handlers'
    /// <see cref="PipeOperationEntry"/> registrations.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.ListGamePackages, PipeClients.All, (h, call) => h.GamePackages.ListGamePackagesAsync(call)),
        new(PipeOperation.GetGamePackageArtwork, PipeClients.All, (h, call) => h.GamePackages.GetGamePackageArtworkAsync(call)),
        new(PipeOperation.AddGameServer, PipeClients.All, (h, call) => h.GamePackages.AddGameServerAsync(call)),
        new(PipeOperation.AddDefaultCoreKeeperServer, PipeClients.All, (h, call) => h.GamePackages.AddDefaultCoreKeeperAsync(call)),
        new(PipeOperation.GetGamePackageInstallation, PipeClients.All, (h, call) => h.GamePackages.GetGamePackageInstallationAsync(call)),
        new(PipeOperation.InstallGamePackage, PipeClients.All, (h, call) => h.GamePackages.InstallGamePackageAsync(call)),
        new(PipeOperation.PauseGamePackageInstallation, PipeClients.All, (h, call) => h.GamePackages.PauseGamePackageInstallationAsync(call)),
    ];
}
