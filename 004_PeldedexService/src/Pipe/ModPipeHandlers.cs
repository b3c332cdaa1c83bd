/*
 * Turns each server-mod pipe call into a ServerModCoordinator call and returns the coordinator's
 * result in a success response tagged with the call's request id. Every entry in the static
 * Operations table allows PipeClients.All. Building the player client pack is the only stage run
 * through WithProgressAsync, under a topic tied to the server's profile id. Apply and rollback
 * also pass a requester label derived from the calling client's kind.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;
using Peldedex.Service.Mods;

namespace Peldedex.Service.Pipe;

/* The mods stages: one server's tracked mods, searching, workshop maps, the player pack and
   share, importing a pack, and the stage-apply-rollback sequence. Every stage goes through the
   ServerModCoordinator the host wired in: no coordinator, no ServerMods. */
internal sealed class ModPipeHandlers
{
    /// <summary>
    /// Shared handler context through which every handler reaches the mods coordinator.
    /// </summary>
    private readonly PipeHandlerContext context;

    public ModPipeHandlers(PipeHandlerContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Resolved anew on each handler call rather than cached in the constructor.
    /// </summary>
    private ServerModCoordinator RequireServerMods()
    {
        return this.context.RequireServerMods();
    }

    /* Who asked for these mods to change, passed along with an apply or rollback. A label,
       not a permission. */
    private static string ModRequester(PipeClientKind clientKind)
    {
        // Every client kind other than Desktop and Web, including any added later, maps to
        // "Peldedex", so the switch has no throwing arm.
        return clientKind switch
        {
            PipeClientKind.Desktop => "Desktop",
            PipeClientKind.Web => "Local Web",
            _ => "Peldedex",
        };
    }

    /// <summary>
    /// Only ProfileId is read from the ServerIdPayload; the same payload type also serves update
    /// checks, the client pack and cancelling pending changes.
    /// </summary>
    private async Task<PipeResponse> GetServerModsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ServerModsResult mods = await this.RequireServerMods().GetAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> FindWorkshopMapsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        WorkshopMapSearchResult match = await this.RequireServerMods().FindWorkshopMapsAsync(call.Payload<FindWorkshopMapsPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, match);
    }

    private async Task<PipeResponse> SearchServerModsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ServerModSearchResult result = await this.RequireServerMods().SearchAsync(call.Payload<SearchServerModsPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> BuildServerModClientPackAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // The static ClientPackChange is copied with `with`, and only its Topic is replaced by one
        // built from "mods-client-pack" and the profile id, so progress is keyed per server. The
        // payload is read twice: once here for the topic and once inside the lambda.
        ServerModClientPackResult pack = await this.context.WithProgressAsync(
            call.Request, call.ClientKind,
            ServerModCoordinator.ClientPackChange with { Topic = OperationProgressTopics.ForServer("mods-client-pack", call.Payload<ServerIdPayload>().ProfileId) },
            steps => this.RequireServerMods().BuildClientPackAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken, steps));
        return PipeResponse.Succeeded(requestId, pack);
    }

    private async Task<PipeResponse> SaveServerModPlayerShareAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ServerModsResult mods = await this.RequireServerMods().SavePlayerShareAsync(call.Payload<SaveServerModPlayerSharePayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> ImportServerModPackAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Receives the whole import payload; what the pack contains is decided in the coordinator,
        // and this handler returns the updated mod list.
        ServerModsResult mods = await this.RequireServerMods().ImportServerPackAsync(call.Payload<ImportServerModPackPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> StageServerModChangeAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Staging passes no requester label; ModRequester is attached only to apply and rollback.
        ServerModsResult mods = await this.RequireServerMods().StageAsync(call.Payload<StageServerModChangePayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> CheckServerModUpdatesAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ServerModsResult mods = await this.RequireServerMods().CheckUpdatesAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> ApplyServerModsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // For example, a Desktop call passes "Desktop", a Web call passes "Local Web", and any
        // other kind passes "Peldedex".
        ServerModsResult mods = await this.RequireServerMods().ApplyAsync(call.Payload<ApplyServerModsPayload>(), ModRequester(call.ClientKind), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> RollbackServerModsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Uses the same requester mapping as apply, so an apply and a rollback from one client
        // carry the same label.
        ServerModsResult mods = await this.RequireServerMods().RollbackAsync(call.Payload<RollbackServerModsPayload>(), ModRequester(call.ClientKind), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> ResolveServerModFilesAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ServerModsResult mods = await this.RequireServerMods().ResolveFilesAsync(call.Payload<ResolveServerModFilesPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    private async Task<PipeResponse> CancelPendingServerModsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Takes only the profile id, so cancelling covers that server's pending changes as a
        // whole, with no selection in the payload.
        ServerModsResult mods = await this.RequireServerMods().CancelPendingAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, mods);
    }

    /// <summary>
    /// All twelve entries allow PipeClients.All, so none sets a DeniedMessage.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new PipeOperationEntry(PipeOperation.GetServerMods, PipeClients.All, static (h, call) => h.Mods.GetServerModsAsync(call)),
        new PipeOperationEntry(PipeOperation.SearchServerMods, PipeClients.All, static (h, call) => h.Mods.SearchServerModsAsync(call)),
        new PipeOperationEntry(PipeOperation.FindWorkshopMaps, PipeClients.All, static (h, call) => h.Mods.FindWorkshopMapsAsync(call)),
        new PipeOperationEntry(PipeOperation.BuildServerModClientPack, PipeClients.All, static (h, call) => h.Mods.BuildServerModClientPackAsync(call)),
        new PipeOperationEntry(PipeOperation.SaveServerModPlayerShare, PipeClients.All, static (h, call) => h.Mods.SaveServerModPlayerShareAsync(call)),
        new PipeOperationEntry(PipeOperation.ImportServerModPack, PipeClients.All, static (h, call) => h.Mods.ImportServerModPackAsync(call)),
        new PipeOperationEntry(PipeOperation.StageServerModChange, PipeClients.All, static (h, call) => h.Mods.StageServerModChangeAsync(call)),
        new PipeOperationEntry(PipeOperation.CheckServerModUpdates, PipeClients.All, static (h, call) => h.Mods.CheckServerModUpdatesAsync(call)),
        new PipeOperationEntry(PipeOperation.ApplyServerMods, PipeClients.All, static (h, call) => h.Mods.ApplyServerModsAsync(call)),
        new PipeOperationEntry(PipeOperation.RollbackServerMods, PipeClients.All, static (h, call) => h.Mods.RollbackServerModsAsync(call)),
        new PipeOperationEntry(PipeOperation.ResolveServerModFiles, PipeClients.All, static (h, call) => h.Mods.ResolveServerModFilesAsync(call)),
        new PipeOperationEntry(PipeOperation.CancelPendingServerMods, PipeClients.All, static (h, call) => h.Mods.CancelPendingServerModsAsync(call)),
    ];
}
