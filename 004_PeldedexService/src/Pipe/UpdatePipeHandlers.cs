/*
 * Serves the update pipe operations: checking for and preparing an application update, refreshing
 * the game catalog, preparing a game package, applying a catalog update and updating a server's
 * adapter package. Each handler reads its payload, calls the update checker or the package
 * registry on the shared context, and wraps the result in a success response. In the Operations
 * table, only the update check is open to all clients. The rest are Desktop-only, with access
 * checked after admission. The two Can* helpers read that same table, so their answers follow its
 * permissions.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Updates;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;

namespace Peldedex.Service.Pipe;

internal sealed class UpdatePipeHandlers
{
    private const string ApplyGamePackageUpdateDenied = "Only the verified Peldedex Desktop process may apply a checked signed game-package update.";
    internal const string PrepareGamePackageDenied = "Only the verified Peldedex Desktop process may download a game package from gamepackages.example.";

    /// <summary>
    /// Describes the progress-tracked change for downloading a game package, with its steps taken
    /// from the orchestrator's PrepareSteps. PrepareGamePackageAsync hands it to WithProgressAsync.
    /// </summary>
    internal static readonly ProgressedChange PrepareGamePackageChange = new(
        "Getting game package", GameAdapterGalleryRepositoryV2Orchestrator.PrepareSteps,
        null, PeldedexActivityOperation.PackageInstall,
        "Get a game package", "The game package was downloaded and checked.");

    private readonly PipeHandlerContext context;

    public UpdatePipeHandlers(PipeHandlerContext context) => this.context = context;

    /// <summary>
    /// Reads the permission from PipeOperationTable instead of repeating it, so editing the table
    /// entry changes this answer as well.
    /// </summary>
    internal static bool CanRefreshGamePackages(PipeClientKind clientKind) =>
        PipeOperationTable.Entries[PipeOperation.RefreshGamePackages].Allows(clientKind);

    internal static bool CanApplyGamePackageCatalogUpdate(PipeClientKind clientKind) =>
        PipeOperationTable.Entries[PipeOperation.ApplyGamePackageCatalogUpdate].Allows(clientKind);

    private async Task<PipeResponse> CheckForPeldedexUpdateAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var result = await context.UpdateChecker.CheckAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> PreparePeldedexUpdateAsync(PipeCall call)
    {
        // The fourth value of the call deconstruction is discarded.
        var (request, clientKind, cancellationToken, _) = call;
        // RecordSystemActivityAsync wraps the prepare call in an activity record. The payload's
        // ExpectedApplyToken is read only when the work delegate runs. The summary and detail text
        // are built from the prepared result's version, next to the running version.
        return await context.RecordSystemActivityAsync(request,
            PeldedexActivityOperation.PeldedexUpdate,
            "Peldedex application update",
            "Downloading and verifying the selected signed Peldedex update.",
            PipeHandlerContext.OriginFor(clientKind),
            () => context.UpdateChecker.PrepareAsync(
                request.GetRequiredPayload<PreparePeldedexUpdatePayload>().ExpectedApplyToken,
                cancellationToken),
            result => $"Peldedex {PipeHandlerContext.RunningPeldedexVersion()} → {result.Version} was downloaded, verified and prepared for installation.",
            detail: result => ActivityDetailText.Lines(
                $"Running now: Peldedex {PipeHandlerContext.RunningPeldedexVersion()}",
                $"Prepared: Peldedex {ActivityDetailText.Label(result.Version, "update")}, downloaded and its signature checked",
                "Nothing is installed yet: the update is applied when you choose to install it, which restarts Peldedex.",
                "Your servers, worlds, backups and settings are kept apart from the application and are not changed by the update."),
            cancellationToken: cancellationToken);
    }

    private async Task<PipeResponse> RefreshGamePackagesAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var result = await context.PackageRegistry.RefreshCatalogAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> PrepareGamePackageAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // WithProgressAsync supplies the step reporter, and the delegate passes it into the
        // registry's prepare call. The package id is read from the payload inside that delegate.
        var result = await context.WithProgressAsync(call.Request, call.ClientKind,
            PrepareGamePackageChange,
            steps => context.PackageRegistry.PrepareGamePackageAsync(
                call.Payload<PrepareGamePackagePayload>().PackageId,
                call.CancellationToken,
                steps));
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> ApplyGamePackageCatalogUpdateAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var payload = call.Payload<ApplyGamePackageCatalogUpdatePayload>();
        // The expected update token from the payload goes to the registry unchanged. No check is
        // made on it here.
        var result = await context.PackageRegistry.ApplyCatalogUpdateAsync(
            payload.ExpectedUpdateToken,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> UpdateServerAdapterPackageAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // The ProfileId from the payload names the server profile whose adapter package is
        // updated.
        var result = await context.PackageRegistry.UpdateServerAdapterPackageAsync(
            call.Payload<ServerIdPayload>().ProfileId,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    /// <summary>
    /// Every entry except the update check is Desktop-only with an after-admission access check.
    /// UpdateServerAdapterPackage reuses the denial message of the catalog-update apply.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.CheckForPeldedexUpdate, PipeClients.All,
            static (h, call) => h.Updates.CheckForPeldedexUpdateAsync(call)),

        new(PipeOperation.PreparePeldedexUpdate, PipeClients.DesktopOnly,
            static (h, call) => h.Updates.PreparePeldedexUpdateAsync(call))
        {
            DeniedMessage = "Only the verified Peldedex Desktop process may prepare a checked signed Peldedex update.",
            AccessCheck = PipeAccessCheck.AfterAdmission
        },

        new(PipeOperation.RefreshGamePackages, PipeClients.DesktopOnly,
            static (h, call) => h.Updates.RefreshGamePackagesAsync(call))
        {
            DeniedMessage = "Only the verified Peldedex Desktop process may refresh the signed online game catalog.",
            AccessCheck = PipeAccessCheck.AfterAdmission
        },

        new(PipeOperation.PrepareGamePackage, PipeClients.DesktopOnly,
            static (h, call) => h.Updates.PrepareGamePackageAsync(call))
        {
            DeniedMessage = PrepareGamePackageDenied,
            AccessCheck = PipeAccessCheck.AfterAdmission
        },

        new(PipeOperation.ApplyGamePackageCatalogUpdate, PipeClients.DesktopOnly,
            static (h, call) => h.Updates.ApplyGamePackageCatalogUpdateAsync(call))
        {
            DeniedMessage = ApplyGamePackageUpdateDenied,
            AccessCheck = PipeAccessCheck.AfterAdmission
        },

        new(PipeOperation.UpdateServerAdapterPackage, PipeClients.DesktopOnly,
            static (h, call) => h.Updates.UpdateServerAdapterPackageAsync(call))
        {
            DeniedMessage = ApplyGamePackageUpdateDenied,
            AccessCheck = PipeAccessCheck.AfterAdmission
        }
    ];
}
