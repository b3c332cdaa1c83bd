// Routes of Program.Main.cs that no Service operation serves, checked against the Service's handler table
// (Pipe/PipeOperationTable.cs and the *PipeHandlers.cs families): clearing one staged mod change by its
// id or every staged change of every server (the Service discards only one server's staged set), reverting
// one staged mod file, uploading a mod file's bytes (the Service imports a pack from a path), the server
// whitelist, the server console session and command, and starting an update uninstall (the Service only
// checks for and prepares an update, Desktop only). Kept here, out of the build.

const int MaxAuxiliaryUploadBytes = 20 * 1024 * 1024;
// PUT and DELETE reach the same handler. The guid constraint means a segment that is not a GUID
// does not match this route.
app.MapMethods(
    "/api/servers/staged-mods/{change:guid}",
    [HttpMethods.Put, HttpMethods.Delete],
    async (Guid change, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        // Each route here uses the same pattern. Exceptions that IsServiceUnavailable accepts
        // become a JSON failure through WebApiPresentation.Failure, and any other exception leaves
        // the handler.
        try
        {
            // The Service's ServerModsResult is returned unchanged with status 200.
            return Results.Ok(await service.SendAsync<ClearStagedModChangePayload, ServerModsResult>(
                PipeOperation.ClearStagedModChange,
                new ClearStagedModChangePayload(change),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

// With no id in the path, this route covers every staged change rather than one.
app.MapMethods(
    "/api/servers/staged-mods",
    [HttpMethods.Put, HttpMethods.Delete],
    async (HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // This uses the SendAsync overload that sends no payload, only the operation.
            return Results.Ok(await service.SendAsync<ServerModsResult>(PipeOperation.ClearStagedModChanges, token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });
// The profile comes from the path and the file to revert comes from the JSON body.
app.MapPost(
    "/api/servers/{profileId:guid}/mods/revert",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // Malformed JSON throws JsonException and a non-JSON content type throws
            // InvalidOperationException; the filter turns both into a 400 answer.
            var body = await request.ReadFromJsonAsync<RevertModRequest>(token);
            return Results.Ok(await service.SendAsync<RevertStagedModPayload, ServerModsResult>(
                PipeOperation.RevertStagedMod,
                new RevertStagedModPayload(profileId, body!.Path),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

// The payload is built and checked completely before anything is sent to the Service.
app.MapPost(
    "/api/servers/{profileId:guid}/mods/upload",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // From ReadAuxiliaryUploadAsync, an ArgumentException gives 400, and an
            // EndOfStreamException gives 503 because it is an IOException.
            return Results.Ok(await service.SendAsync<UploadModPayload, ServerModsResult>(
                PipeOperation.UploadMod,
                await ReadAuxiliaryUploadAsync(profileId, request, token),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

// The profile id is wrapped in a ServerIdPayload, and the Service's whitelist comes back as the
// body.
app.MapGet(
    "/api/servers/{profileId:guid}/whitelist",
    async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            return Results.Ok(await service.SendAsync<ServerWhitelistResult>(PipeOperation.GetServerWhitelist, new ServerIdPayload(profileId), token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapPost(
    "/api/servers/{profileId:guid}/whitelist/enabled",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // The body is a bare JSON boolean, such as true, not an object.
            var enabled = await request.ReadFromJsonAsync<bool>(token);
            return Results.Ok(await service.SendAsync<SetServerWhitelistEnabledPayload, ServerWhitelistResult>(
                PipeOperation.SetServerWhitelistEnabled,
                new SetServerWhitelistEnabledPayload(profileId, enabled),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapPost(
    "/api/servers/{profileId:guid}/whitelist",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var body = await request.ReadFromJsonAsync<WhitelistPlayerRequest>(token);
            // The Name and Remove values from the body are passed through as they are.
            return Results.Ok(await service.SendAsync<SetServerWhitelistPlayerPayload, ServerWhitelistResult>(
                PipeOperation.SetServerWhitelistPlayer,
                new SetServerWhitelistPlayerPayload(profileId, body!.Name, body.Remove),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapGet(
    "/api/servers/{profileId:guid}/console-session",
    async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // Opens a console session for the profile and returns the token result the Service
            // gives.
            return Results.Ok(await service.SendAsync<ServerConsoleSessionTokenResult>(PipeOperation.OpenServerConsoleSession, new ServerIdPayload(profileId), token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapPost(
    "/api/servers/{profileId:guid}/console",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var body = await request.ReadFromJsonAsync<ConsoleCommandRequest>(token);
            // The wait allows at least 30 seconds. If MaximumSupportedWaitSeconds were 60, the
            // wait would be 70 seconds; if it were 10, it would be 30.
            return Results.Ok(await service.SendAsync<SendServerConsoleCommandPayload, ConsoleCommandResult>(
                PipeOperation.SendServerConsoleCommand,
                new SendServerConsoleCommandPayload(profileId, body!.Command),
                token,
                TimeSpan.FromSeconds(Math.Max(30, WebCommandLine.MaximumSupportedWaitSeconds + 10))));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });
app.MapPost("/api/update", async (PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var status = await service.SendAsync<UpdateStatusResult>(
            PipeOperation.StartUpdateUninstall,
            token);
        // FailureReason and Reference are copied to the top level next to Sent, and the whole
        // status is also nested under Status.
        return Results.Ok(new
        {
            Sent = true,
            status.FailureReason,
            status.Reference,
            Status = status
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// All header checks run before any body byte is read. The body is then read to exactly
// ContentLength bytes and compared with the SHA-256 the client declared.
static async Task<AuxiliaryFileUploadPayload> ReadAuxiliaryUploadAsync(Guid profileId, HttpRequest request, CancellationToken token)
{
    // A missing length, for example on a chunked body, a zero length, or more than 20,971,520
    // bytes is refused.
    if (request.ContentLength is not > 0 or > MaxAuxiliaryUploadBytes)
        throw new ArgumentException("Choose a JAR up to 20 MiB.");
    if (request.HasFormContentType)
        throw new ArgumentException("Send the mod file as raw bytes, not form data.");
    // The media type must equal the upload type, ignoring case. The normalized header must also
    // equal that type plus "; charset=utf-8", so a missing charset or an extra parameter fails.
    if (request.ContentType is not { } contentType ||
        !MediaTypeHeaderValue.TryParse(contentType, out var mediaType) ||
        !string.Equals(mediaType.MediaType.Value, PeldedexPipeProtocol.AuxiliaryFileUploadContentType, StringComparison.OrdinalIgnoreCase) ||
        mediaType.ToString() is not { } normalizedContentType ||
        !string.Equals(normalizedContentType, PeldedexPipeProtocol.AuxiliaryFileUploadContentType + "; charset=utf-8", StringComparison.OrdinalIgnoreCase))
    {
        throw new ArgumentException("Retry the browser upload from Peldedex.");
    }

    // The name header is percent-decoded before it is checked. A missing header throws.
    var filename = request.Headers.TryGetValue("X-Peldedex-File-Name", out var values)
        ? Uri.UnescapeDataString(values.ToString())
        : throw new ArgumentException("The uploaded file name is missing.");
    var bytes = Encoding.UTF8.GetBytes(filename);
    // The UTF-8 byte count must equal the char count, so only ASCII names pass. For example,
    // "mod.jar" is 7 and 7 and passes, while "é.jar" is 6 bytes against 5 chars and is refused.
    // Names are also limited to 1 to 255 bytes.
    if (bytes.Length is 0 or > 255 || bytes.Length != filename.Length)
        throw new ArgumentException("Choose a file name up to 255 bytes.");
    // Content-MD5 is optional. When it is sent, it must match a fixed value exactly.
    if (request.Headers.TryGetValue(HeaderNames.ContentMD5, out var digestValues) &&
        !string.Equals(digestValues.ToString(), "B4kubgseYTRJPluAQPP220Hg1YQ=", StringComparison.Ordinal))
        throw new ArgumentException("Retry the browser upload from Peldedex.");
    // The parsed revision is discarded, so only whether ParseRevision throws matters.
    if (request.Headers.TryGetValue(HeaderNames.IfMatch, out var ifMatchValues))
        _ = EditableManifestDocument.ParseRevision(ifMatchValues.ToString());

    // The value is trimmed and lowercased, so uppercase hex is accepted. A missing header throws.
    var expectedSha256 = request.Headers.TryGetValue("X-Peldedex-SHA256", out var sha256Values)
        ? sha256Values.ToString().Trim().ToLowerInvariant()
        : throw new ArgumentException("Retry the browser upload from Peldedex.");
    // The value must be exactly 64 hex digits, which is a 32-byte digest.
    if (expectedSha256.Length is not 64 ||
        expectedSha256.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        throw new ArgumentException("Retry the browser upload from Peldedex.");

    // The earlier cap keeps this buffer at 20 MiB or less.
    var content = new byte[request.ContentLength.Value];
    var offset = 0;
    // ReadAsync may return fewer bytes than asked, so reading repeats until the buffer is full.
    // Bytes beyond ContentLength are never read.
    while (offset < content.Length)
    {
        var received = await request.Body.ReadAsync(content.AsMemory(offset, content.Length - offset), token);
        // A read of zero bytes means the body ended before ContentLength.
        if (received is 0)
        {
            throw new EndOfStreamException("The -raw.jar upload ended early.");
        }
        offset += received;
    }

    // Both sides are lowercase hex, so an ordinal comparison is enough.
    var actualSha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
    if (!string.Equals(actualSha256, expectedSha256, StringComparison.Ordinal))
    {
        throw new InvalidDataException("The -raw.jar upload did not arrive intact. Retry the upload from Peldedex.");
    }

    // The payload carries the decoded file name and the full body.
    return new AuxiliaryFileUploadPayload(profileId, filename, content);
}

