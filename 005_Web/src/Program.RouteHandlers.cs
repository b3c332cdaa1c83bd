/*
 * Turns HTTP requests into requests to the background service and turns the replies into JSON or
 * file responses. Most handlers follow one path: check the request shape, build a payload, await
 * service.SendAsync with a PipeOperation, and wrap the reply in an anonymous object or a
 * WebApiPresentation or view projection. Any exception the Handled filter accepts becomes a
 * Problem result, and every other exception propagates to the pipeline. Upload handlers first
 * write the body to a WorldUploadStore file, send only its path to the service, and delete the
 * file in a finally block after the call. The mod endpoints pass their service call as a delegate
 * to ModResult, which produces the response.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Localization;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Core.Reliability;
using Peldedex.Web;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json;

public partial class Program
{
    /// <summary>
    /// Asks the service to restore the chosen groups from one settings backup and returns its
    /// result under "restore". A missing source or an empty group list is rejected with 400 before
    /// any service call. A non-blank phrase is accepted only from a local address.
    /// </summary>
    private static async Task<IResult> RestoreSettingsPlan(
        HttpContext context,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        // Runs before the try block, so anything this check throws is not caught by the catch
        // clauses below.
        RejectCrossSiteRequest(context.Request);
        try
        {
            // A null body deserializes to a null dto, and dto?.Source then yields null, so a
            // "null" body gets the same 400 as a missing source.
            PeldedexSettingsRestoreRequest? dto = await context.Request.ReadFromJsonAsync<
                PeldedexSettingsRestoreRequest
            >(token);
            // The source is checked first, so a body with neither source nor groups reports the
            // missing backup rather than the missing groups.
            if (dto?.Source is null)
            {
                return Results.Json(
                    new { success = false, message = "Choose one Peldedex settings backup." },
                    statusCode: 400
                );
            }
            // A null list and a zero-length list are rejected the same way, so at least one group
            // name always reaches the service.
            IReadOnlyList<string>? groups = dto.Groups;
            if (groups is null || groups.Count <= 0)
            {
                return Results.Json(
                    new { success = false, message = "Choose at least one group of settings to restore." },
                    statusCode: 400
                );
            }
            // Blank or whitespace-only phrases become null, so "   " is treated like no phrase at
            // all and skips the local-address check below.
            string? phrase = string.IsNullOrWhiteSpace(dto.Phrase)
                ? null
                : dto.Phrase;
            // A phrase is honored only when WebAccessGate.IsLocal accepts the caller's address. A
            // non-blank phrase from any other address is refused before the service sees it. A
            // restore without a phrase is not gated by address here.
            if (phrase is not null && !WebAccessGate.IsLocal(context.Connection.RemoteIpAddress))
            {
                return AdminAccessDeniedProblem();
            }
            // Sends dto.Groups, which the check above has already proved non-null and non-empty.
            // The operation id is passed through the OperationId helper rather than sent as it
            // came in.
            PeldedexSettings.RestorePeldedexSettingsResult payload = await service.SendAsync<
                PeldedexSettings.RestorePeldedexSettingsPayload,
                PeldedexSettings.RestorePeldedexSettingsResult
            >(
                PipeOperation.RestorePeldedexSettingsBackup,
                new PeldedexSettings.RestorePeldedexSettingsPayload(
                    dto.Source,
                    phrase,
                    dto.Groups
                ),
                OperationId(dto.OperationId),
                token
            );
            return Results.Ok(new { success = true, restore = payload });
        }
        catch (JsonException)
        {
            // Malformed JSON in the body gets the same message as a body with no source.
            return Results.Json(
                new { success = false, message = "Choose one Peldedex settings backup." },
                statusCode: 400
            );
        }
        catch (BadHttpRequestException)
        {
            // BadHttpRequestException from reading the body gets its own message, separate from
            // the JSON parse failure above.
            return Results.Json(
                new { success = false, message = "This is not a Peldedex settings backup." },
                statusCode: 400
            );
        }
        catch (Exception request) when (Handled(request))
        {
            // Only exceptions that Handled accepts reach here, and everything else propagates out
            // of the handler.
            return Problem(request);
        }
    }

    /// <summary>
    /// Returns the service's progress record for one operation id, converted by
    /// WebOperationProgressView.From.
    /// </summary>
    private static async Task<IResult> OperationProgress(
        Guid operationId,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        // The all-zero Guid is refused with 400 locally and never sent to the service.
        if (operationId == Guid.Empty)
        {
            return Results.BadRequest(
                new { success = false, message = "Unknown progress topic." }
            );
        }
        try
        {
            return Results.Ok(
                WebOperationProgressView.From(
                    await service.ReadOperationProgressAsync(operationId, token)
                )
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Spools an uploaded world ZIP to a temporary file and asks the service to import it into the
    /// profile, together with the settings phrase and groups that SettingsSelection reads from the
    /// request. The temporary file is removed whatever the outcome.
    /// </summary>
    private static async Task<IResult> ImportWorld(
        Guid profileId,
        HttpRequest request,
        WorldUploadStore uploads,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        // Runs outside the try block, so anything it throws bypasses the Handled filter and the
        // finally cleanup, which has nothing to clean yet.
        RejectCrossSite(request);
        // Stays null until SaveAsync returns, so the finally block deletes only a file that was
        // actually written.
        string? uploadPath = null;
        // SettingsSelection runs before the content-type check, so an exception from it is routed
        // through the Handled filter even when the body is not a ZIP.
        try
        {
            (string phrase, IReadOnlyList<string> groups) = SettingsSelection(request);
            // Keeps only the media type before any parameters: "application/zip; charset=binary"
            // becomes "application/zip". A missing header gives null, which fails the comparison
            // below and returns 400.
            string? contentType = request.ContentType?
                .Split(';', 2)[0]
                .Trim();
            if (!string.Equals(
                    contentType,
                    "application/zip",
                    StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(
                    new { success = false, message = "World upload requires an application/zip request body." }
                );
            }
            // The request's declared ContentLength is handed to the store along with the body
            // stream, and the returned path is what the service receives.
            uploadPath = await uploads.SaveAsync(
                request.Body,
                request.ContentLength,
                token
            );
            // The service gets the file path and not the bytes, so the file must still exist when
            // this call runs. That is why the delete waits for the finally block.
            WorldArchiveImportResult result = await service.SendAsync<
                ImportWorldArchivePayload,
                WorldArchiveImportResult
            >(
                PipeOperation.ImportWorldArchive,
                new ImportWorldArchivePayload(
                    profileId,
                    uploadPath,
                    phrase,
                    groups
                ),
                token
            );
            // The raw import result is shaped by WebApiPresentation.CreateWorldImport before it is
            // returned.
            return Results.Ok(WebApiPresentation.CreateWorldImport(result));
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
        finally
        {
            // Runs after a success, a handled failure, or an exception that propagates, so the
            // temporary upload is not left behind in any of those cases.
            if (uploadPath is not null)
            {
                uploads.Delete(uploadPath);
            }
        }
    }

    /// <summary>
    /// Follows the same upload, send and delete sequence as ImportWorld, but sends only the profile
    /// id and path for a preview and reads no settings selection.
    /// </summary>
    private static async Task<IResult> PreviewWorld(
        Guid profileId,
        HttpRequest request,
        WorldUploadStore uploads,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        RejectCrossSite(request);
        string? uploadPath = null;
        try
        {
            // Applies the same media-type parsing and application/zip rule as the import path,
            // with a preview-specific message.
            string? contentType = request.ContentType?
                .Split(';', 2)[0]
                .Trim();
            if (!string.Equals(
                    contentType,
                    "application/zip",
                    StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(
                    new { success = false, message = "World preview requires an application/zip request body." }
                );
            }
            uploadPath = await uploads.SaveAsync(
                request.Body,
                request.ContentLength,
                token
            );
            // The preview payload carries no phrase or groups, unlike the import payload.
            WorldArchivePreviewResult result = await service.SendAsync<
                PreviewWorldArchivePayload,
                WorldArchivePreviewResult
            >(
                PipeOperation.PreviewWorldArchive,
                new PreviewWorldArchivePayload(profileId, uploadPath),
                token
            );
            // The result is shaped by CreateWorldPreview instead of CreateWorldImport.
            return Results.Ok(WebApiPresentation.CreateWorldPreview(result));
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
        finally
        {
            // Deletes the spooled archive after the preview call, in the same way as the import
            // path.
            if (uploadPath is not null)
            {
                uploads.Delete(uploadPath);
            }
        }
    }

    /// <summary>
    /// Fetches the profile's server mod state. Like the other ModResult handlers, it builds no
    /// response itself and leaves that to ModResult.
    /// </summary>
    private static Task<IResult> ModActions(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            ServerIdPayload,
            ServerModsResult
        >(
            PipeOperation.GetServerMods,
            new ServerIdPayload(profileId),
            token
        ));

    /// <summary>
    /// Normalizes the query before sending it. A null q becomes an empty trimmed string, kind
    /// "packs" in any letter case selects modpacks, and any other kind, including null, selects
    /// mods. The sort value is lowercased, so "Trending" maps to Follows, "popular" to Downloads
    /// and "updated" to Updated. Any other value, or none, falls back to Relevance.
    /// </summary>
    private static Task<IResult> ModSearch(
        Guid profileId,
        string? q,
        string? kind,
        string? sort,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            SearchServerModsPayload,
            ServerModSearchResult
        >(
            PipeOperation.SearchServerMods,
            new SearchServerModsPayload(
                profileId,
                (q ?? string.Empty).Trim(),
                string.Equals(
                        kind,
                        "packs",
                        StringComparison.OrdinalIgnoreCase
                    )
                    ? ServerModSearchKind.Modpacks
                    : ServerModSearchKind.Mods,
                sort?.ToLowerInvariant() switch
                {
                    "popular" => Peldedex.Core.Mods.ModSearchSort.Downloads,
                    "trending" => Peldedex.Core.Mods.ModSearchSort.Follows,
                    "updated" => Peldedex.Core.Mods.ModSearchSort.Updated,
                    _ => Peldedex.Core.Mods.ModSearchSort.Relevance
                }
            ),
            token
        ));

    /// <summary>
    /// The profile id from the route replaces whatever ProfileId the JSON body carried, through the
    /// record's with expression. The body cannot target another profile.
    /// </summary>
    private static Task<IResult> ModPrepare(
        Guid profileId,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            PrepareServerModPayload,
            ServerModsResult
        >(
            PipeOperation.PrepareServerMod,
            await request.ReadFromJsonAsync<PrepareServerModPayload>(
                token
            ) with
            {
                ProfileId = profileId
            },
            token
        ));

    /// <summary>
    /// Sends only the profile id for the restart-pause resolution. Any choice involved is not taken
    /// from the request.
    /// </summary>
    private static Task<IResult> ModRestartPause(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            ServerIdPayload,
            ServerModsResult
        >(
            PipeOperation.ResolveServerModRestartPause,
            new ServerIdPayload(profileId),
            token
        ));

    /// <summary>
    /// Carries only the profile id, with the same ServerModsResult reply type as the other mod
    /// operations.
    /// </summary>
    private static Task<IResult> ModPayback(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            ServerIdPayload,
            ServerModsResult
        >(PipeOperation.ApplyServerModPayback, new ServerIdPayload(profileId), token));

    /// <summary>
    /// Reads the timing and expected generation from the body and sends them with the route's
    /// profile id.
    /// </summary>
    private static Task<IResult> ModApply(
        Guid profileId,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () =>
        {
            // A JSON null body throws inside the delegate given to ModResult, so what the client
            // sees for it depends on how ModResult handles that exception.
            ModApplyRequest dto = await request.ReadFromJsonAsync<ModApplyRequest>(token)
            ?? throw new ArgumentException("Choose when to apply the change.");
            return await service.SendAsync<
                ApplyServerModsPayload,
                ServerModsResult
            >(
                PipeOperation.ApplyServerMods,
                new ApplyServerModsPayload(
                    profileId,
                    dto.Timing,
                    dto.ExpectedGeneration
                ),
                token
            );
        });

    /// <summary>
    /// Rolls the profile's mods back to a chosen restore point. The body decides whether the world
    /// is restored too and when the change applies.
    /// </summary>
    private static Task<IResult> ModRollback(
        Guid profileId,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () =>
        {
            // A null body raises an ArgumentException with the restore-point message inside the
            // ModResult delegate.
            ModRollbackRequest dto = await request.ReadFromJsonAsync<ModRollbackRequest>(token) ?? throw new ArgumentException("Choose a restore point.");
            return await service.SendAsync<
                RollbackServerModsPayload,
                ServerModsResult
            >(
                PipeOperation.RollbackServerMods,
                new RollbackServerModsPayload(
                    profileId,
                    dto.RestorePointId,
                    dto.RestoreWorld,
                    dto.Timing
                ),
                token
            );
        });

    /// <summary>
    /// Passes the single action chosen in the body to the service's file resolution for this
    /// profile.
    /// </summary>
    private static Task<IResult> ModFiles(
        Guid profileId,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () =>
        {
            // A null body raises an ArgumentException asking the user to choose what to do with
            // the files.
            ModFilesRequest dto = await request.ReadFromJsonAsync<ModFilesRequest>(token) ?? throw new ArgumentException("Choose what to do with the files.");
            return await service.SendAsync<
                ResolveServerModFilesPayload,
                ServerModsResult
            >(
                PipeOperation.ResolveServerModFiles,
                new ResolveServerModFilesPayload(profileId, dto.Action),
                token
            );
        });

    /// <summary>
    /// Sends only the profile id for the reconciliation step and returns the updated mod state
    /// through ModResult.
    /// </summary>
    private static Task<IResult> ModReconcile(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () => await service.SendAsync<
            ServerIdPayload,
            ServerModsResult
        >(
            PipeOperation.ResolveServerModReconciliation,
            new ServerIdPayload(profileId),
            token
        ));

    /// <summary>
    /// Asks the service to build a client modpack and streams its bytes back as a download. It does
    /// not go through ModResult, because the reply is a file rather than JSON.
    /// </summary>
    private static async Task<IResult> DownloadModPack(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            ServerModClientPackResult file = await service.SendAsync<
                ServerIdPayload,
                ServerModClientPackResult
            >(
                PipeOperation.CreateServerModClientPack,
                new ServerIdPayload(profileId),
                token
            );
            // Sends the Modrinth modpack media type with the service-chosen file name, so the
            // browser saves the content as an attachment under that name.
            return Results.File(
                file.Content,
                "application/x-modrinth-modpack+zip",
                file.FileName
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Turns the players' share page on or off and forwards the body's NewLink flag to the service.
    /// </summary>
    private static Task<IResult> SaveModPlayerShare(
        Guid profileId,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
        ModResult(async () =>
        {
            // A null body raises an ArgumentException about the players' page inside the ModResult
            // delegate.
            ModPlayerShareRequest dto = await request.ReadFromJsonAsync<ModPlayerShareRequest>(token) ?? throw new ArgumentException("Choose whether the players' page is on.");
            return await service.SendAsync<
                SaveServerModPlayerSharePayload,
                ServerModsResult
            >(
                PipeOperation.SaveServerModPlayerShare,
                new SaveServerModPlayerSharePayload(
                    profileId,
                    dto.Enabled,
                    dto.NewLink
                ),
                token
            );
        });

    /// <summary>
    /// Spools an uploaded server pack to a temporary file and asks the service to import it. The
    /// optional name is reduced to a bare file name or dropped.
    /// </summary>
    private static async Task<IResult> ImportModPack(
        Guid profileId,
        string? name,
        HttpRequest request,
        WorldUploadStore uploads,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        RejectCrossSite(request);
        string? uploadPath = null;
        try
        {
            // Only the media type counts here, so a .mrpack upload must also be sent as
            // application/zip to be accepted.
            string? contentType = request.ContentType?
                .Split(';', 2)[0]
                .Trim();
            if (!string.Equals(
                    contentType,
                    "application/zip",
                    StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(
                    new { success = false, message = "A server pack upload must be a ZIP or .mrpack file." }
                );
            }
            // Path.GetFileName strips any directory part, so "../packs/pack.mrpack" becomes
            // "pack.mrpack". A missing name becomes an empty string.
            string fileName = Path.GetFileName(name ?? string.Empty);
            // Names longer than 200 characters or containing control characters are discarded
            // instead of rejected, and the upload continues with no name.
            if (fileName.Length > 200 ||
                fileName.Any(char.IsControl))
            {
                fileName = string.Empty;
            }
            // The path is first held in a local and then copied into uploadPath, which the finally
            // block and the delegate below both read.
            string savedPath = await uploads.SaveAsync(
                request.Body,
                request.ContentLength,
                token
            );
            uploadPath = savedPath;
            // ModResult's response is returned as-is. An empty name is sent as null, so the
            // service sees either a cleaned name or none at all.
            return await ModResult(async () => await service.SendAsync<
                ImportServerModPackPayload,
                ServerModsResult
            >(
                PipeOperation.ImportServerModPack,
                new ImportServerModPackPayload(
                    profileId,
                    uploadPath,
                    fileName.Length == 0 ? null : fileName
                ),
                token
            ));
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
        finally
        {
            // Deletes the spooled pack only after the awaited ModResult call has finished.
            if (uploadPath is not null)
            {
                uploads.Delete(uploadPath);
            }
        }
    }

    /// <summary>
    /// Builds the remote-portal status response by copying chosen members of the service result
    /// into a new object instead of returning the result as a whole.
    /// </summary>
    private static async Task<IResult> RemotePortalStatus(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.RemotePortal.RemotePortalStatusResult result = await service.SendAsync<
                Peldedex.Core.RemotePortal.RemotePortalStatusResult
            >(
                PipeOperation.GetRemotePortalStatus,
                token
            );
            // Only Enabled, PortalUrl and SiteId are copied from the configuration. The LAN
            // address is found in the web process, and the connectivity block is passed through
            // AddExternalHint before it is sent.
            return Results.Ok(new
            {
                success = true,
                portal = new
                {
                    configuration = new
                    {
                        result.Configuration.Enabled,
                        result.Configuration.PortalUrl,
                        result.Configuration.SiteId
                    },
                    result.ConnectionState,
                    result.ConnectionDetail,
                    result.LastAttemptAtUtc,
                    result.LastSuccessAtUtc,
                    result.LastKnownPublicIpv4,
                    result.LastKnownPublicIpv4ObservedAtUtc,
                    result.PortalVersion,
                    result.ActiveViewers,
                    lanIpv4 = LocalLanIpv4Resolver.TryDiscover(null),
                    externalConnectivity = AddExternalHint(result.ExternalConnectivity),
                    result.ExternalPortTests,
                    result.ExternalTestRoute,
                    result.LastManualExternalTestAtUtc,
                    result.BridgeSession
                }
            });
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Returns the service's Discord status unchanged under the "discord" key.
    /// </summary>
    private static async Task<IResult> DiscordStatus(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Discord.DiscordStatusResult result = await service.SendAsync<
                Peldedex.Core.Discord.DiscordStatusResult
            >(
                PipeOperation.GetDiscordStatus,
                token
            );
            return Results.Ok(new { success = true, discord = result });
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Reads the weekly digest status and returns it through WebDigestView.From, the same view that
    /// SaveDigestSettings returns.
    /// </summary>
    private static async Task<IResult> DigestStatus(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Notifications.WeeklyDigestStatusResult result = await service.SendAsync<
                Peldedex.Core.Notifications.WeeklyDigestStatusResult
            >(
                PipeOperation.GetWeeklyDigestStatus,
                token
            );
            return Results.Ok(
                new { success = true, digest = WebDigestView.From(result) }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Validates the raw JSON with WebDigestView.TryReadSettings before any service call. A failure
    /// returns that method's problem text with 400.
    /// </summary>
    private static async Task<IResult> SaveDigestSettings(
        JsonElement body,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        if (!WebDigestView.TryReadSettings(
                body,
                out Peldedex.Core.Notifications.WeeklyDigestSettings? settings,
                out string problem))
        {
            return Results.Json(
                new { success = false, message = problem },
                statusCode: 400
            );
        }
        try
        {
            // The settings sent here are the ones TryReadSettings produced, and the service's
            // updated status is returned through the same view as DigestStatus.
            Peldedex.Core.Notifications.WeeklyDigestStatusResult result = await service.SendAsync<
                Peldedex.Core.Notifications.WeeklyDigestSettings,
                Peldedex.Core.Notifications.WeeklyDigestStatusResult
            >(
                PipeOperation.SaveWeeklyDigestSettings,
                settings,
                token
            );
            return Results.Ok(
                new
                {
                    success = true,
                    message = "Weekly digest settings saved.",
                    digest = WebDigestView.From(result)
                }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Returns the service's in-game warning status unchanged under the "warnings" key.
    /// </summary>
    private static async Task<IResult> PlayerWarningStatus(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Notifications.PlayerWarningStatusResult result =
                await service.SendAsync<
                    Peldedex.Core.Notifications.PlayerWarningStatusResult
                >(
                    PipeOperation.GetPlayerWarningStatus,
                    token
                );
            return Results.Ok(new { success = true, warnings = result });
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Validates the warning settings by hand from the raw JSON. There must be an object, a boolean
    /// "enabled" and an integer "leadMinutes" from 1 to 30.
    /// </summary>
    private static async Task<IResult> SavePlayerWarningSettings(
        JsonElement body,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        // The checks short-circuit in order. "enabled" must be a JSON true or false, so the string
        // "true" fails. "leadMinutes" must be a number that fits in Int32, so 5.5 or 1e10 fail
        // here and never reach the range check.
        if (body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("enabled", out JsonElement enabled) ||
            enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !body.TryGetProperty("leadMinutes", out JsonElement lead) ||
            lead.ValueKind != JsonValueKind.Number ||
            !lead.TryGetInt32(out int leadMinutes))
        {
            return Results.Json(
                new { success = false, message = "The in-game warning settings are invalid." },
                statusCode: 400
            );
        }
        // The bounds are inclusive: 1 and 30 pass, while 0 and 31 get the range message.
        if (leadMinutes is < 1 or > 30)
        {
            return Results.Json(
                new { success = false, message = "Choose a warning time from 1 to 30 minutes." },
                statusCode: 400
            );
        }
        // Builds the settings only after all checks pass, so GetBoolean cannot meet a non-boolean
        // value.
        Peldedex.Core.Notifications.PlayerWarningSettings settings = new()
        {
            Enabled = enabled.GetBoolean(),
            LeadMinutes = leadMinutes
        };
        try
        {
            Peldedex.Core.Notifications.PlayerWarningStatusResult result =
                await service.SendAsync<
                    Peldedex.Core.Notifications.PlayerWarningSettings,
                    Peldedex.Core.Notifications.PlayerWarningStatusResult
                >(
                    PipeOperation.SavePlayerWarningSettings,
                    settings,
                    token
                );
            // The message follows the submitted Enabled value, not anything in the service's
            // reply.
            return Results.Ok(
                new
                {
                    success = true,
                    message = settings.Enabled
                        ? "In-game warnings are on. Saved automatically."
                        : "In-game warnings are off. Saved automatically.",
                    warnings = result
                }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Triggers an immediate digest send and appends the service's Detail text to the fixed "Digest
    /// sent. " prefix.
    /// </summary>
    private static async Task<IResult> SendDigestNow(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Notifications.WeeklyDigestSendResult result = await service.SendAsync<
                Peldedex.Core.Notifications.WeeklyDigestSendResult
            >(
                PipeOperation.SendWeeklyDigestNow,
                token
            );
            return Results.Ok(
                new { success = true, message = "Digest sent. " + result.Detail }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Returns only the preview text, not the whole preview result.
    /// </summary>
    private static async Task<IResult> PreviewDigest(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Notifications.WeeklyDigestPreviewResult preview = await service.SendAsync<
                Peldedex.Core.Notifications.WeeklyDigestPreviewResult
            >(
                PipeOperation.PreviewWeeklyDigest,
                token
            );
            return Results.Ok(new { success = true, text = preview.Text });
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Sends a test email through the service. The EmailStatusResult reply is discarded, and
    /// success is reported whenever the call returns without an exception.
    /// </summary>
    private static async Task<IResult> SendTestEmail(
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            await service.SendAsync<
                Peldedex.Core.Notifications.EmailStatusResult
            >(
                PipeOperation.TestEmailSettings,
                token
            );
            return Results.Ok(
                new { success = true, message = "The test email was accepted by the mail server. Check the recipients' inboxes (and spam folders)." }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Asks the service to re-run the external port test for one profile. It returns the test and
    /// the connectivity block with the hint added by AddExternalHint.
    /// </summary>
    private static async Task<IResult> TestExternalPort(
        Guid profileId,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            Peldedex.Core.Ipc.ServerExternalPortTestResult result = await service.SendAsync<
                TestServerExternalPortPayload,
                Peldedex.Core.Ipc.ServerExternalPortTestResult
            >(PipeOperation.TestServerExternalPort, new TestServerExternalPortPayload(profileId), token);
            return Results.Ok(
                new
                {
                    success = true,
                    message = "This server's exact package-defined external-port evidence was refreshed.",
                    test = result.Test,
                    externalConnectivity = AddExternalHint(result.ExternalConnectivity)
                }
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }

    /// <summary>
    /// Has the service create a diagnostic bundle and then serves the artifact it names from local
    /// storage through DownloadLocalArtifact.
    /// </summary>
    private static async Task<IResult> CreateDiagnosticBundle(
        PeldedexPaths paths,
        PeldedexServiceClient service,
        CancellationToken token)
    {
        try
        {
            CreateDiagnosticBundleResult result = await service.SendAsync<
                CreateDiagnosticBundleResult
            >(
                PipeOperation.CreateDiagnosticBundle,
                token
            );
            // This download is awaited inside the same try block, so exceptions from serving the
            // file go through the same Handled filter as the service call.
            return await DownloadLocalArtifact(
                paths,
                result.Download,
                token
            );
        }
        catch (Exception exception) when (Handled(exception))
        {
            return Problem(exception);
        }
    }
}
