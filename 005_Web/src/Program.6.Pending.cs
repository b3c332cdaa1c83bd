// Routes of Program.6.cs that call a Service operation but do not compile against today's Core and
// Service yet: the dashboard builds its tiles through WebApiPresentation.cs (out of the build: its
// model records and the Core members it reads stand otherwise), and reads ServerListItem.RetiredMessage,
// which Core's ServerListItem lacks though the Service sets it; the schedule override reads a
// SchedulerControlStatus that the Service's SetScheduleOverride (HostPowerStatus) does not return.
// Kept here, out of the build.

app.MapGet(
    "/api/dashboard",
    async (PeldedexServiceClient service, WebSnapshotCache<WebDashboardResponse> cache, CancellationToken token) =>
    {
        try
        {
            return Results.Ok(await cache.GetAsync(async cancellationToken =>
            {
                var servers = await service.SendAsync<IReadOnlyList<ServerListItem>>(
                    PipeOperation.ListServers,
                    cancellationToken);

                // At most 6 per-server summary requests are in flight at once, however many
                // servers are listed.
                using var gate = new SemaphoreSlim(6);
                // Cancelled by the first tile that fails, so the tiles still waiting on the gate
                // or the pipe stop early instead of finishing work whose result is discarded.
                using var failed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                async Task<WebServerTile> ReadTileAsync(ServerListItem server)
                {
                    // Retired servers are built from the list item alone. They never take a gate
                    // slot or make a pipe call.
                    if (server.RetiredMessage is not null)
                        return WebApiPresentation.CreateRetiredServerTile(server);

                    await gate.WaitAsync(failed.Token);
                    try
                    {
                        var id = new ServerIdPayload(server.ProfileId);
                        var management = await service.SendAsync<ServerIdPayload, ServerManagementSummaryResult>(
                            PipeOperation.GetServerManagementSummary,
                            id,
                            failed.Token);
                        ServerFirewallStatusResult? firewall = null;
                        string? firewallError = null;
                        // Firewall status is fetched only for servers that report Windows Firewall
                        // support.
                        if (management.Capabilities.SupportsWindowsFirewall)
                        {
                            try
                            {
                                firewall = await service.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                                    PipeOperation.GetServerFirewallStatus,
                                    id,
                                    failed.Token);
                            }
                            catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
                            {
                                // A service-unavailable firewall read degrades to a message on
                                // that one tile. It does not fail the whole dashboard.
                                firewallError = "Windows Firewall status is temporarily unavailable.";
                            }
                        }
                        return WebApiPresentation.CreateServerTile(management, firewall, true, firewallError);
                    }
                    catch
                    {
                        // Cancel before rethrowing so sibling tiles see the cancellation.
                        // Task.WhenAll then faults with this exception, and nothing is cached.
                        failed.Cancel();
                        throw;
                    }
                    finally
                    {
                        gate.Release();
                    }
                }

                // Tiles come back in the same order as the server list, regardless of which
                // finishes first.
                var tiles = await Task.WhenAll(servers.Select(ReadTileAsync));
                return new WebDashboardResponse(
                    WebCommandLine.ApiVersion,
                    DateTimeOffset.UtcNow,
                    tiles);
            }, token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapPatch("/api/schedule", async (HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var body = await request.ReadFromJsonAsync<ScheduleOverrideRequest>(token);
        var status = await service.SendAsync<ScheduleOverridePayload, SchedulerControlStatus>(
            PipeOperation.SetScheduleOverride,
            new ScheduleOverridePayload(body!.Enabled, body.DurationHours, body.AllNight),
            token);
        return Results.Ok(new
        {
            Sent = true,
            status.Enabled,
            status.DurationHours,
            status.AllNight,
            status.RemainingSeconds,
            Status = status.Summary
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

sealed record ScheduleOverrideRequest(bool Enabled, int? DurationHours = null, bool AllNight = false);
