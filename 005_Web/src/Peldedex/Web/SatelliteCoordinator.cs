/*
 * Moves a game server between this Host and one paired remote machine over plain HTTP. Pairing
 * code, bootstrap token, the paired node, and the staged and active profile ids live in one JSON
 * state file. Each operation reads that file at its start and rewrites it after a successful step,
 * so later calls see what earlier ones recorded. Pairing, packaging, staging, transfer, return and
 * remote lifecycle calls take _gate and run one at a time, while GetStatusAsync reads without it.
 * The expected order is pair, stage a profile, transfer it, then drive it remotely or return it;
 * local server actions, backups and port moves go through the service client's pipe operations.
 */
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Web;

internal sealed class SatelliteCoordinator
{
    internal const string PairingHeader = "X-Peldedex-Satellite-Pairing-Code";

    /// <summary>
    /// Static, so appends to the diagnostic log are serialized across every coordinator instance in
    /// the process, not only within one.
    /// </summary>
    private static readonly object SatelliteLogLock = new();

    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profiles;
    private readonly PeldedexWebServiceClient _service;
    private readonly ILogger<SatelliteCoordinator> _logger;
    /// <summary>
    /// One client serves every call to the remote machine. A zero Expect100ContinueTimeout sends
    /// request bodies at once instead of first waiting for a 100-Continue reply, which matters for
    /// the many file PUTs. The two-hour timeout bounds single long requests such as a large file
    /// upload; the health probe uses its own three-second limit.
    /// </summary>
    private readonly HttpClient _httpClient = new(new SocketsHttpHandler { Expect100ContinueTimeout = TimeSpan.Zero }) { Timeout = TimeSpan.FromHours(2) };
    /// <summary>
    /// Serializes the long-running operations. It is held across whole network copies, so a second
    /// operation waits until the first finishes or is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept apart from _gate because GetStatusAsync reads the state file without holding _gate.
    /// This lock keeps reads and writes of that file from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _stateFileLock = new(1, 1);
    private readonly string _statePath;
    private readonly string _diagnosticLogPath;
    /// <summary>
    /// Progress text set while a sync runs and cleared in the finally block of each operation that
    /// copies files. GetStatusAsync prefers it over the remote-reported status, so callers polling
    /// status see per-file progress.
    /// </summary>
    private string? _activeStageStatus;

    public SatelliteCoordinator(PeldedexPaths paths, ServerProfileStore profiles, PeldedexWebServiceClient service, ILogger<SatelliteCoordinator> logger)
    {
        _paths = paths;
        _profiles = profiles;
        _service = service;
        _logger = logger;
        // ReadStateAsync creates this file on first use. WriteStateFileAsync creates its
        // directory.
        _statePath = Path.Combine(paths.DataDirectory, "State", "Satellites", "satellites.json");
        _diagnosticLogPath = Path.Combine(paths.LogsDirectory, "Peldedex.Satellite.Host.log");
    }

    /// <summary>
    /// Builds the status without taking _gate, so it can answer while a stage or transfer holds the
    /// gate. A live health probe decides connectivity. The staged and running flags are true only
    /// when the remote machine itself lists the stored profile ids. Example: LastStageProfileId is
    /// set but the probe times out, so isConnected is false and isStaged is false, even though the
    /// stored state still names the staged profile.
    /// </summary>
    public async Task<SatelliteHostStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        Guid? stagedProfileId = state.Satellite?.LastStageProfileId;
        Guid? activeProfileId = state.Satellite?.ActiveProfileId;
        ServerProfile? stagedProfile = stagedProfileId is null ? null : await _profiles.GetAsync(stagedProfileId.Value, cancellationToken).ConfigureAwait(false);
        SatelliteHealth? health = await GetSatelliteHealthAsync(state.Satellite, cancellationToken).ConfigureAwait(false);
        bool isConnected = health is not null;
        // health is non-null here because isConnected is checked first. A null id list counts as
        // not staged.
        bool isStaged = isConnected && stagedProfileId is { } profileId && health!.StagedProfileIds?.Contains(profileId) == true;
        bool isRunning = isConnected && activeProfileId is { } runningProfileId && health!.RunningProfileIds?.Contains(runningProfileId) == true;
        // Live sync progress wins over the remote-reported status. Both may be null.
        return ToStatus(state, stagedProfile?.DisplayName, _activeStageStatus ?? health?.Status, isConnected, isStaged, isRunning);
    }

    /// <summary>
    /// Issues a fresh 24-hour bootstrap token, stores it, then writes a copy of the newest bundled
    /// remote-side zip. The copy gains a bootstrap JSON entry holding this host's LAN address, port
    /// 8080, the host id and the token. Each call replaces the stored token, so only the most
    /// recently produced package can pair through the bootstrap path.
    /// </summary>
    public async Task<SatelliteBootstrapPackage> CreateBootstrapPackageAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            // The host id is created once and reused afterward, so repeated packages identify the
            // same host.
            string hostId = string.IsNullOrWhiteSpace(state.HostId) ? Guid.NewGuid().ToString("N") : state.HostId!;
            // 24 random bytes become a 48-character hex token.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            DateTimeOffset expiresAtUtc = DateTimeOffset.UtcNow.AddHours(24);
            state = state with
            {
                HostId = hostId,
                Bootstrap = new SatelliteBootstrapToken(token, expiresAtUtc)
            };
            // The state is written before the zip is built. If packaging then fails, the new token
            // is still stored, and an earlier package's token no longer matches.
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);

            string packageDirectory = Path.Combine(_paths.RootDirectory, "App", "Satellite");
            // When several bundled zips match the pattern, the one with the latest last-write time
            // is used. Version text in the file names plays no part in the choice.
            string? source = Directory.Exists(packageDirectory) ? Directory.EnumerateFiles(packageDirectory, "Peldedex-Satellite-*-win-x64.zip", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
            if (source is null)
            {
                throw new InvalidOperationException("The Peldedex Satellite download is not bundled in this Peldedex build.");
            }

            // The output name is fixed, so each call overwrites the previous paired package.
            string destination = Path.Combine(packageDirectory, "Peldedex-Satellite-Host-Paired.zip");
            // The archive is built under a .new name and moved over the destination afterward. A
            // failure part-way through never leaves a truncated zip under the final name.
            string temporary = destination + ".new";
            try
            {
                using (ZipArchive input = ZipFile.OpenRead(source))
                using (ZipArchive output = ZipFile.Open(temporary, ZipArchiveMode.Create))
                {
                    foreach (ZipArchiveEntry entry in input.Entries)
                    {
                        // Any bootstrap entry already in the bundled zip is dropped,
                        // case-insensitively. The archive therefore ends with exactly one such
                        // entry, the one written below.
                        if (entry.FullName.Equals("satellite-bootstrap.json", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Entries are stored uncompressed. Content is copied byte for byte and
                        // each entry keeps its original timestamp.
                        ZipArchiveEntry copy = output.CreateEntry(entry.FullName, CompressionLevel.NoCompression);
                        copy.LastWriteTime = entry.LastWriteTime;
                        using Stream from = entry.Open();
                        using Stream to = copy.Open();
                        from.CopyTo(to);
                    }

                    // LocalLanIpv4 throws when no LAN IPv4 can be found. That abandons the package
                    // after the new token was already saved.
                    SatelliteBootstrapDocument document = new(LocalLanIpv4(), 8080, hostId, token, null);
                    using Stream stream = output.CreateEntry("satellite-bootstrap.json", CompressionLevel.NoCompression).Open();
                    System.Text.Json.JsonSerializer.Serialize(stream, document, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                }

                // Replaces any earlier paired package in one move.
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                // After a successful move the .new file no longer exists, and File.Delete does
                // nothing for a missing file. After a failure this removes the partial archive.
                TryDelete(temporary);
            }

            return new SatelliteBootstrapPackage(destination, Path.GetFileName(destination));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pairs with a remote machine at the given URL after checking a code. Either the unexpired
    /// bootstrap token or the standing pairing code is accepted; a bootstrap match also clears the
    /// stored token. The remote health endpoint must report Ready with a computer name before
    /// anything is saved.
    /// </summary>
    public async Task<SatellitePairResult> PairAsync(string? pairingCode, string? satelliteUrl, CancellationToken cancellationToken)
    {
        // Only absolute http URLs without user info and not pointing at a loopback host pass. For
        // example, an https URL, one with user@ or one naming localhost is rejected before any
        // network call. The check runs before _gate, so bad input never waits behind a running
        // transfer.
        if (!Uri.TryCreate(satelliteUrl?.Trim(), UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttp || !string.IsNullOrEmpty(url.UserInfo) || url.IsLoopback)
        {
            throw new InvalidOperationException("Enter the Satellite's LAN address shown in Peldedex Satellite.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            bool bootstrapAccepted = false;
            // The bootstrap path needs both an unexpired token and a matching code. An expired
            // token falls through to the pairing-code comparison instead.
            if (state.Bootstrap is { } bootstrap &&
                bootstrap.ExpiresAtUtc > DateTimeOffset.UtcNow &&
                FixedEquals(bootstrap.Token, pairingCode))
            {
                // The signed package proves first contact with its own contained pairing code.
                // After accepting it, retire that bootstrap code while retaining normal LAN pairing.
                bootstrapAccepted = true;
            }
            else if (!FixedEquals(state.PairingCode, pairingCode))
            {
                throw new InvalidOperationException("The Satellite pairing code does not match this Peldedex Host.");
            }

            // This probe uses the shared client's long timeout, not the three-second limit of
            // GetSatelliteHealthAsync. Its HTTP errors propagate to the caller, and nothing is
            // saved.
            SatelliteHealth health = await _httpClient.GetFromJsonAsync<SatelliteHealth>(new Uri(url, "/api/health"), cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The Satellite did not return a health response.");
            if (!health.Ready || string.IsNullOrWhiteSpace(health.ComputerName))
            {
                throw new InvalidOperationException("The Satellite is not ready to receive a staged game.");
            }

            SatelliteNode? previous = state.Satellite;
            // Stage and active-profile history carries over only when the same computer name
            // re-pairs at the same host and port. Pairing a different machine or address clears
            // LastStageProfileId, LastStageAtUtc and ActiveProfileId. Re-pairing the same machine
            // with an extra path in the URL keeps history, because only host and port are
            // compared.
            bool preservePrefix = previous is not null && string.Equals(previous.ComputerName, health.ComputerName.Trim(), StringComparison.OrdinalIgnoreCase) && Uri.Compare(new Uri(previous.Url), new Uri(url.GetLeftPart(UriPartial.Authority)), UriComponents.HostAndPort, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            state = state with
            {
                Satellite = new SatelliteNode(health.ComputerName.Trim(), url.GetLeftPart(UriPartial.Authority).TrimEnd('/'), health.Version ?? "unknown", DateTimeOffset.UtcNow, preservePrefix ? previous!.LastStageProfileId : null, preservePrefix ? previous!.LastStageAtUtc : null, preservePrefix ? previous!.ActiveProfileId : null),
                Bootstrap = bootstrapAccepted ? null : state.Bootstrap
            };
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Peldedex Satellite {SatelliteName} paired at {SatelliteUrl}", health.ComputerName, url.GetLeftPart(UriPartial.Authority));
            await RecordActivityAsync(SatelliteActivityKind.Connected, null, null, cancellationToken).ConfigureAwait(false);
            // No live probe runs here, so the returned flags all read false. GetStatusAsync gives
            // live flags.
            return new SatellitePairResult(Environment.MachineName, ToStatus(state, isConnected: false, isStaged: false, isRunning: false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies a profile's config, install directory, data directory and any known save directory to
    /// the paired machine, while the Host game may still be running. It then records the profile
    /// and time as the last stage, which TransferAsync requires for the same profile. On failure
    /// the error is logged, appended to the diagnostic log and rethrown, and the stored stage
    /// record is left unchanged.
    /// </summary>
    public async Task<SatelliteStageResult> StageAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            SatelliteNode satellite = state.Satellite ?? throw new InvalidOperationException("Pair a Peldedex Satellite before staging a game.");
            ServerProfile profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The requested game server no longer exists.");
            _logger.LogInformation("Preparing {ServerName} for staging to Peldedex Satellite {SatelliteName}", profile.DisplayName, satellite.ComputerName);
            // Set before the copy begins so GetStatusAsync shows progress at once.
            // SyncFilesToSatelliteAsync then updates it for each file.
            _activeStageStatus = $"Starting direct file sync for {profile.DisplayName}…";
            long bytes = await SyncFilesToSatelliteAsync(satellite, profile, includeGameFiles: true, cancellationToken).ConfigureAwait(false);
            // Builds on the node read at the start. With _gate held, no other operation could have
            // changed it in between.
            state = state with { Satellite = satellite with { LastStageProfileId = profileId, LastStageAtUtc = DateTimeOffset.UtcNow } };
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Direct-synced {ServerName} ({ByteCount} bytes) to Peldedex Satellite {SatelliteName}", profile.DisplayName, bytes, satellite.ComputerName);
            await RecordActivityAsync(SatelliteActivityKind.Staged, profileId, bytes, cancellationToken).ConfigureAwait(false);
            return new SatelliteStageResult(profileId, profile.DisplayName, bytes, ToStatus(state, isConnected: false, isStaged: false, isRunning: false));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Peldedex Satellite staging failed for profile {ProfileId}", profileId);
            WriteSatelliteDiagnostic(profileId, "sync", ex);
            throw;
        }
        finally
        {
            _activeStageStatus = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Moves a staged profile from this Host to the paired machine in a fixed order. It waits for
    /// players, checks the package's save evidence, stops the local game, backs it up, syncs
    /// config, data and saves, points managed ports at the remote address, then starts the game
    /// remotely. The final sync only reflects the finished save once the local game has stopped,
    /// and ports move only after that copy completes. The profile is marked active only after the
    /// remote start succeeds.
    /// </summary>
    public async Task<SatelliteTransferResult> TransferAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            SatelliteNode satellite = state.Satellite ?? throw new InvalidOperationException("The paired Satellite is unavailable.");
            // Requires the last stage to be this exact profile. Staging a different profile
            // afterward means this one must be staged again.
            if (satellite.LastStageProfileId != profileId || satellite.LastStageAtUtc is null)
            {
                throw new InvalidOperationException("Stage this game on the Satellite before starting its transfer.");
            }

            ServerProfile profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The requested game server no longer exists.");
            // The byte count is 0 because no full stage happens here; the result only carries the
            // name and a status.
            SatelliteStageResult stage = new(profileId, profile.DisplayName, 0, ToStatus(state, isConnected: false, isStaged: false, isRunning: false));
            _logger.LogInformation("Satellite transfer for {ServerName} is waiting for current players to leave", profile.DisplayName);
            await WaitForPlayersToLeaveAsync(profileId, cancellationToken).ConfigureAwait(false);
            await EnsureHostMigrationSafeAsync(profile, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Satellite transfer for {ServerName} is stopping the Host game", profile.DisplayName);
            ServerManagementStatusSummary stop = await _service.SendAsync<WebServerActionPayload, ServerManagementStatusSummary>(PipeOperation.WebChangeServerState, new WebServerActionPayload(profileId, WebServerActionKind.Stop), cancellationToken).ConfigureAwait(false);
            // Any state other than Offline aborts before the backup, the sync or any port change.
            if (stop.State != Peldedex.Core.Runtime.ServerState.Offline)
            {
                throw new InvalidOperationException("Peldedex Host could not stop the game before Satellite transfer.");
            }

            _logger.LogInformation("Satellite transfer for {ServerName} is creating its pre-transfer backup", profile.DisplayName);
            // The backup result is not inspected. Only an exception from SendAsync stops the
            // transfer here.
            await _service.SendAsync<ServerIdPayload, CreateServerBackupResult>(PipeOperation.WebCreateServerBackup, new ServerIdPayload(profileId), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Satellite transfer for {ServerName} is syncing its final world and settings", profile.DisplayName);
            // includeGameFiles false skips the install directory, which staging already copied.
            await SyncFilesToSatelliteAsync(satellite, profile, includeGameFiles: false, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Satellite transfer for {ServerName} is moving managed ports to {SatelliteAddress}", profile.DisplayName, new Uri(satellite.Url).Host);
            await MovePortsAsync(profileId, new Uri(satellite.Url).Host, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Satellite transfer for {ServerName} is starting the staged game on {SatelliteName}", profile.DisplayName, satellite.ComputerName);
            // Ports have already moved when this start is attempted. A failed start therefore
            // leaves ports pointed at the remote machine and the Host game stopped, as the error
            // text says.
            HttpResponseMessage startResponse = await _httpClient.PostAsync($"{satellite.Url}/api/games/{profileId:D}/start", null, cancellationToken).ConfigureAwait(false);
            if (!startResponse.IsSuccessStatusCode)
            {
                string detail = (await startResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
                throw new InvalidOperationException($"The game was staged, but the Satellite could not start it ({(int)startResponse.StatusCode}). {(detail.Length == 0 ? "The Host game remains stopped." : detail)}");
            }

            // Recording the profile as active is what TryLifecycleAsync and ReturnToHostAsync
            // later require.
            state = state with { Satellite = satellite with { ActiveProfileId = profileId } };
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Satellite transfer for {ServerName} completed to {SatelliteName}", profile.DisplayName, satellite.ComputerName);
            await RecordActivityAsync(SatelliteActivityKind.Transferred, profileId, null, cancellationToken).ConfigureAwait(false);
            return new SatelliteTransferResult(stage, "The game was staged, stopped on Peldedex Host, and started on the Satellite. Apply the DD-WRT destination change before players reconnect.");
        }
        catch (HttpRequestException exception)
        {
            // Network errors are rethrown wrapped in a message that tells the user to check the
            // remote machine, with the original exception kept as InnerException. Other failures
            // are logged and rethrown unchanged.
            _logger.LogError(exception, "Satellite transfer could not communicate with the paired Satellite for profile {ProfileId}", profileId);
            WriteSatelliteDiagnostic(profileId, "transfer", exception);
            throw new InvalidOperationException("Peldedex could not communicate with the paired Satellite during transfer. Confirm that Satellite is still running and use Refresh status there, then retry.", exception);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Satellite transfer failed for profile {ProfileId}", profileId);
            WriteSatelliteDiagnostic(profileId, "transfer", ex);
            throw;
        }
        finally
        {
            _activeStageStatus = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends start, stop and restart requests to the paired machine when the profile is the one
    /// active there. It returns null when the profile is not active there or the feature is off,
    /// leaving the caller to handle the action locally. Start posts only when the game is not
    /// running, and Stop only when it is. Restart stops first if the game is running, then always
    /// starts. Any other action kind posts nothing but still yields a message and an activity
    /// record.
    /// </summary>
    public async Task<SatelliteLifecycleResult?> TryLifecycleAsync(Guid profileId, WebServerActionKind action, CancellationToken cancellationToken)
    {
        // This check runs before _gate, so a disabled feature never waits behind other operations.
        if (!ParkedSatelliteFeature.Enabled)
        {
            // A transferred game has no Host-local process or listener until a justified Satellite REST lifecycle exists.
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteNode? satellite = (await ReadStateAsync(cancellationToken).ConfigureAwait(false)).Satellite;
            if (satellite?.ActiveProfileId != profileId)
            {
                return null;
            }

            // An offline or mismatched remote machine throws rather than returning null. The
            // caller therefore does not fall back to local handling for a game recorded as active
            // remotely.
            SatelliteHealth? health = await GetSatelliteHealthAsync(satellite, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The transferred game is assigned to a Satellite that is currently offline.");
            bool wasRunning = health.RunningProfileIds?.Contains(profileId) == true;
            switch (action)
            {
                case WebServerActionKind.Start when !wasRunning:
                    await PostSatelliteLifecycleAsync(satellite, profileId, "start", cancellationToken).ConfigureAwait(false);
                    break;
                case WebServerActionKind.Stop when wasRunning:
                    await PostSatelliteLifecycleAsync(satellite, profileId, "stop", cancellationToken).ConfigureAwait(false);
                    break;
                case WebServerActionKind.Restart:
                    if (wasRunning)
                    {
                        await PostSatelliteLifecycleAsync(satellite, profileId, "stop", cancellationToken).ConfigureAwait(false);
                    }

                    await PostSatelliteLifecycleAsync(satellite, profileId, "start", cancellationToken).ConfigureAwait(false);
                    break;
            }

            // The profile may be gone by now; the message then uses a generic name.
            ServerProfile? profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            string name = profile?.DisplayName ?? "The game";
            string verb = action switch
            {
                WebServerActionKind.Start => "started",
                WebServerActionKind.Stop => "stopped",
                _ => "restarted"
            };
            // Every lifecycle action is recorded with the Transferred activity kind.
            await RecordActivityAsync(SatelliteActivityKind.Transferred, profileId, null, cancellationToken).ConfigureAwait(false);
            return new SatelliteLifecycleResult($"{name} {verb} on Peldedex Satellite {satellite.ComputerName}.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Posts the action to the remote game endpoint. A non-success status becomes an
    /// InvalidOperationException carrying the status code and the trimmed response body. When the
    /// body is blank, the message points to the remote UI instead.
    /// </summary>
    private async Task PostSatelliteLifecycleAsync(SatelliteNode satellite, Guid profileId, string action, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.PostAsync($"{satellite.Url}/api/games/{profileId:D}/{action}", null, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string detail = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        throw new InvalidOperationException($"Peldedex Satellite could not {action} the transferred game ({(int)response.StatusCode}). {(string.IsNullOrWhiteSpace(detail) ? "Open Peldedex Satellite for details." : detail)}");
    }

    /// <summary>
    /// Brings an active remote game back. It confirms a remote stop, points managed ports back at
    /// this Host, downloads every file the remote lists into the Peldedex root, starts the game
    /// locally and clears ActiveProfileId. If any step fails, ActiveProfileId stays set and the
    /// state file is unchanged, so the return can be retried.
    /// </summary>
    public async Task<SatelliteTransferResult> ReturnToHostAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SatelliteHostState state = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
            SatelliteNode satellite = state.Satellite ?? throw new InvalidOperationException("No Peldedex Satellite is paired.");
            if (satellite.ActiveProfileId != profileId)
            {
                throw new InvalidOperationException("This game is not the one currently running on the paired Satellite.");
            }

            ServerProfile profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The requested game server no longer exists.");

            // The bytes are authoritative only after the remote owner has released files via its confirmed stop path.
            using (HttpResponseMessage stop = await _httpClient.PostAsync($"{satellite.Url}/api/games/{profileId:D}/stop", null, cancellationToken).ConfigureAwait(false))
            {
                // A rejected stop throws before ports or files are touched.
                if (!stop.IsSuccessStatusCode)
                {
                    string detail = (await stop.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
                    throw new InvalidOperationException($"Peldedex Satellite did not confirm a safe stop before return ({(int)stop.StatusCode}). {(string.IsNullOrWhiteSpace(detail) ? "The Satellite server was left running." : detail)}");
                }
            }

            // Ports move back before the download. LocalLanIpv4 throws when no address is found,
            // and that happens before any file is written.
            await MovePortsAsync(profileId, LocalLanIpv4(), cancellationToken).ConfigureAwait(false);
            long bytes = await SyncFilesFromSatelliteAsync(satellite, profile, cancellationToken).ConfigureAwait(false);
            ServerManagementStatusSummary start = await _service.SendAsync<WebServerActionPayload, ServerManagementStatusSummary>(PipeOperation.WebChangeServerState, new WebServerActionPayload(profileId, WebServerActionKind.Start), cancellationToken).ConfigureAwait(false);
            // Only Failed aborts. Any other state, such as a start still in progress, counts as
            // success.
            if (start.State == Peldedex.Core.Runtime.ServerState.Failed)
            {
                throw new InvalidOperationException("The Satellite data returned, but Peldedex Host could not start the game.");
            }

            // Clearing the active profile ends remote lifecycle redirection for this game.
            state = state with { Satellite = satellite with { ActiveProfileId = null } };
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            await RecordActivityAsync(SatelliteActivityKind.Returned, profileId, null, cancellationToken).ConfigureAwait(false);
            return new SatelliteTransferResult(new SatelliteStageResult(profileId, profile.DisplayName, bytes, ToStatus(state, isConnected: false, isStaged: false, isRunning: false)), "Satellite game data was copied back and Peldedex Host started the game. Apply the DD-WRT destination change back to the Host before players reconnect.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Satellite return failed for profile {ProfileId}", profileId);
            WriteSatelliteDiagnostic(profileId, "return", ex);
            throw;
        }
        finally
        {
            _activeStageStatus = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Polls local telemetry every five seconds for up to one minute and returns once the online
    /// count is exactly 0; a null count keeps it waiting. After the deadline it only logs a warning
    /// and returns, so the transfer proceeds even with players still connected. Example: players
    /// online at the 0, 5 and 10 second checks and none at the 15 second check returns after about
    /// 15 seconds.
    /// </summary>
    private async Task WaitForPlayersToLeaveAsync(Guid profileId, CancellationToken cancellationToken)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMinutes(1);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ServerTelemetryResult telemetry = await _service.SendAsync<ServerIdPayload, ServerTelemetryResult>(PipeOperation.WebServerTelemetry, new ServerIdPayload(profileId), cancellationToken).ConfigureAwait(false);
            if (telemetry.PlayerActivity.OnlineCount is 0)
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }

        _logger.LogWarning("Satellite transfer for {ProfileId} is forcing the planned stop after the one-minute player exit wait", profileId);
    }

    /// <summary>
    /// Package metadata decides what evidence is needed before the local game is stopped. Provider
    /// None needs nothing. The lobby-return provider needs both relative paths and a delay of 1 to
    /// 60 seconds. Any other provider, or an incomplete declaration, throws, which aborts the
    /// transfer while the game is still running.
    /// </summary>
    private async Task EnsureHostMigrationSafeAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        Peldedex.Core.Configuration.GamePackageSatelliteTransferSafetyMetadata safety = profile.Package.SatelliteTransferSafety;
        if (safety.Provider == GameAdapterSatelliteTransferSafetyProviderKind.None)
        {
            return;
        }

        bool validCustomEvidence = safety.Provider == GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyReturn
            && !string.IsNullOrWhiteSpace(safety.LobbyLogRelativePath)
            && !string.IsNullOrWhiteSpace(safety.SaveDataRelativePath)
            && safety.EmptyServerDelaySeconds is >= 1 and <= 60;
        if (validCustomEvidence)
        {
            _logger.LogInformation("{ServerName} is empty; waiting for its package-declared final save window", profile.DisplayName);
            // The declared delay comes first, so a final save after the last player left has time
            // to land before the log and saves are checked.
            await Task.Delay(TimeSpan.FromSeconds(safety.EmptyServerDelaySeconds), cancellationToken).ConfigureAwait(false);
            // Lobby evidence is checked before save stability, and either check throws to stop the
            // transfer.
            await VerifyIcarusLobbyTailAsync(_paths.ResolveRootRelative(safety.LobbyLogRelativePath!), cancellationToken).ConfigureAwait(false);
            await VerifyIcarusSaveSetAsync(_paths.ResolveRootRelative(safety.SaveDataRelativePath!), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("{ServerName} reached its package-declared safe-to-migrate save state", profile.DisplayName);
            return;
        }

        throw new InvalidOperationException("The signed game package has an unsupported Satellite transfer-safety declaration.");
    }

    /// <summary>
    /// Requires at least one JSON file under the save tree, and that none changes size or timestamp
    /// over a three-second window. Each file is then parsed to confirm it is well-formed JSON. A
    /// missing, changed or unparsable file throws.
    /// </summary>
    internal static async Task VerifyIcarusSaveSetAsync(string savedRoot, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(savedRoot))
        {
            throw new InvalidOperationException("Icarus has not produced its Saved directory yet, so Peldedex cannot safely move the prospect.");
        }

        // Icarus persists these as ordinary JSON save files; any temporary construct is ignored.
        string[] candidates = Directory.EnumerateFiles(savedRoot, "*.json", SearchOption.AllDirectories)
            .Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (candidates.Length == 0)
        {
            throw new InvalidOperationException("Icarus has no readable JSON save files yet, so Peldedex cannot safely move the prospect.");
        }

        // Refresh snapshots length and write time now. FileInfo otherwise loads them lazily on
        // first access, which would come after the delay and make the comparison meaningless.
        Dictionary<string, FileInfo> before = candidates.ToDictionary(path => path, path => { FileInfo info = new(path); info.Refresh(); return info; }, StringComparer.OrdinalIgnoreCase);
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        foreach (string path in candidates)
        {
            FileInfo expected = before[path];
            FileInfo current = new(path);
            // A file deleted, resized or rewritten during the window fails the check, even if its
            // new contents are valid.
            if (!current.Exists || current.Length != expected.Length || current.LastWriteTimeUtc != expected.LastWriteTimeUtc)
            {
                throw new InvalidOperationException("Icarus is still writing its prospect save. Wait briefly, then retry Satellite Transfer.");
            }

            // FileShare.ReadWrite lets the file open while the game still holds it for writing.
            // ParseAsync throws JsonException on malformed content, and the parsed document is
            // discarded.
            await using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using JsonDocument _ = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads only the last 512 KiB of the log and requires a lobby-return marker after the last
    /// active-prospect marker. Example: an active marker at offset 100 and a return marker at 900
    /// pass. A return marker at 100 followed by an active marker at 900 fails, and so does a log
    /// with no return marker at all.
    /// </summary>
    internal static async Task VerifyIcarusLobbyTailAsync(string logPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(logPath))
        {
            throw new InvalidOperationException("Icarus has not written lobby-transition evidence yet. Peldedex will not stop an active prospect.");
        }

        await using FileStream stream = new(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Seeks to the length minus 524,288 bytes, or to 0 for a shorter file, so long logs stay
        // cheap to read. Markers older than that window are not seen. The seek may land
        // mid-character, which affects only the first decoded characters.
        stream.Seek(Math.Max(0, stream.Length - 512 * 1024), SeekOrigin.Begin);
        using StreamReader reader = new(stream);
        string text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        // The later of the two return markers is the one that counts.
        int returned = Math.Max(text.LastIndexOf("WorldMapName: DedicatedServerEntry", StringComparison.Ordinal), text.LastIndexOf("ResetActiveProspect - ProspectID: NULL", StringComparison.Ordinal));
        int activeProspect = text.LastIndexOf("SetActiveProspectInfo - ProspectID:", StringComparison.Ordinal);
        if (returned < 0 || returned <= activeProspect)
        {
            throw new InvalidOperationException("Icarus has not confirmed that the prospect returned to its lobby. Peldedex will not stop it for a Satellite move.");
        }
    }

    /// <summary>
    /// Asks the service to point the profile's managed ports at the given IPv4. The returned port
    /// status is discarded.
    /// </summary>
    private Task MovePortsAsync(Guid profileId, string targetIpv4, CancellationToken cancellationToken)
        => _service.SendAsync<MoveManagedPortsTargetPayload, Peldedex.Core.ManagedPorts.ManagedPortsStatus>(PipeOperation.WebMoveManagedPortsTarget, new MoveManagedPortsTargetPayload(profileId, targetIpv4), cancellationToken);

    /// <summary>
    /// Any exception here, including cancellation, is logged as a warning and swallowed. A
    /// completed pair, stage, transfer or return is therefore not reported as failed because its
    /// activity could not be recorded.
    /// </summary>
    private async Task RecordActivityAsync(SatelliteActivityKind kind, Guid? profileId, long? byteCount, CancellationToken cancellationToken)
    {
        try
        {
            await _service.SendAsync<RecordSatelliteActivityPayload, bool>(PipeOperation.WebRecordSatelliteActivity, new RecordSatelliteActivityPayload(kind, profileId, byteCount), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not record Satellite {SatelliteActivityKind} activity", kind);
        }
    }

    private static string LocalLanIpv4()
        => Peldedex.Core.Networking.LocalLanIpv4Resolver.TryDiscover() ?? throw new InvalidOperationException("Peldedex Host could not determine its LAN IPv4 address for DD-WRT return routing.");

    /// <summary>
    /// Runs begin, one PUT per file, then complete against the remote stage endpoints, and returns
    /// the total bytes sent. A file counts toward the total only after the remote accepts it. Any
    /// error other than the filtered log-file ones aborts before complete is sent.
    /// </summary>
    private async Task<long> SyncFilesToSatelliteAsync(SatelliteNode satellite, ServerProfile profile, bool includeGameFiles, CancellationToken cancellationToken)
    {
        using (HttpResponseMessage begin = await _httpClient.PostAsync($"{satellite.Url}/api/stage/{profile.Id:D}/begin", null, cancellationToken).ConfigureAwait(false))
        {
            if (!begin.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"The Satellite could not begin direct file sync ({(int)begin.StatusCode}).");
            }
        }

        long bytes = 0;
        int files = 0;
        int skipped = 0;
        foreach (TransferSourceFile file in EnumerateTransferFiles(profile, includeGameFiles))
        {
            try
            {
                // The length is taken before the file is opened and declared as Content-Length, so
                // the request body size is fixed up front.
                long length = new FileInfo(file.Source).Length;
                // files + 1 is the 1-based index of the file being sent, and the byte figure
                // covers only files already accepted.
                _activeStageStatus = $"Syncing {profile.DisplayName}: {Path.GetFileName(file.Source)} ({files + 1:N0} files, {FormatByteCount(bytes)} copied)…";
                // FileShare.ReadWrite and Delete allow reading files the running game still has
                // open, which matters during staging while the Host game runs.
                await using FileStream input = new(file.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using StreamContent content = new(input);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Headers.ContentLength = length;
                using HttpResponseMessage response = await _httpClient.PutAsync($"{satellite.Url}/api/stage/{profile.Id:D}/file?path={Uri.EscapeDataString(file.RelativePath)}", content, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    string detail = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
                    throw new InvalidOperationException($"The Satellite rejected {file.RelativePath} ({(int)response.StatusCode}). {(string.IsNullOrWhiteSpace(detail) ? string.Empty : detail)}");
                }

                bytes += length;
                files++;
            }
            catch (IOException exception) when (IsLiveLogFile(file.Source))
            {
                skipped++;
                _logger.LogInformation(exception, "Skipped active diagnostic file {TransferFile} during Satellite sync", file.Source);
            }
            catch (UnauthorizedAccessException exception) when (IsLiveLogFile(file.Source))
            {
                skipped++;
                _logger.LogInformation(exception, "Skipped unreadable diagnostic file {TransferFile} during Satellite sync", file.Source);
            }
        }

        using (HttpResponseMessage complete = await _httpClient.PostAsync($"{satellite.Url}/api/stage/{profile.Id:D}/complete", null, cancellationToken).ConfigureAwait(false))
        {
            if (!complete.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"The Satellite did not confirm direct file sync ({(int)complete.StatusCode}).");
            }
        }

        // Skipped files do not fail the sync and are reported once as a count.
        if (skipped > 0)
        {
            _logger.LogInformation("Skipped {SkippedTransferFiles} live diagnostic file(s) during direct Satellite sync for {ServerName}", skipped, profile.DisplayName);
        }

        return bytes;
    }

    /// <summary>
    /// Fetches the remote manifest, then downloads each listed file to the path
    /// ResolveTransferDestination gives, creating folders and overwriting existing files. The byte
    /// total is the sum of the manifest lengths, not a count of bytes actually received. Local
    /// files that are absent from the manifest are left untouched.
    /// </summary>
    private async Task<long> SyncFilesFromSatelliteAsync(SatelliteNode satellite, ServerProfile profile, CancellationToken cancellationToken)
    {
        IReadOnlyList<SatelliteTransferFile> files = await _httpClient.GetFromJsonAsync<IReadOnlyList<SatelliteTransferFile>>($"{satellite.Url}/api/games/{profile.Id:D}/return/files", cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Peldedex Satellite did not return its direct-file manifest.");
        long bytes = 0;
        int copied = 0;
        foreach (SatelliteTransferFile file in files)
        {
            // Each path is validated before any directory is created for it.
            string destination = ResolveTransferDestination(file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            _activeStageStatus = $"Returning {profile.DisplayName}: {Path.GetFileName(destination)} ({copied + 1:N0} files, {FormatByteCount(bytes)} copied)…";
            await using Stream input = await _httpClient.GetStreamAsync($"{satellite.Url}/api/games/{profile.Id:D}/return/file?path={Uri.EscapeDataString(file.RelativePath)}", cancellationToken).ConfigureAwait(false);
            // FileMode.Create truncates an existing file before the download is written into it.
            await using FileStream output = new(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            bytes += file.Length;
            copied++;
        }

        return bytes;
    }
    /// <summary>
    /// Lists each file to send as a source path and a forward-slash path relative to the Peldedex
    /// root. Roots come in order: the profile JSON as a single file, the install directory when
    /// includeGameFiles is set, the profile's data directory, then any known save directory. The
    /// seen set keeps the first occurrence of each relative path, so a file under overlapping roots
    /// is sent once; a save root nested inside Data/Servers/{id} repeats files from the data root,
    /// and those repeats are skipped.
    /// </summary>
    private IEnumerable<TransferSourceFile> EnumerateTransferFiles(ServerProfile profile, bool includeGameFiles)
    {
        // The profile file always travels under the fixed relative name Config/Servers/{id}.json,
        // whatever its local path.
        List<(string Source, string Relative)> roots = [(_paths.GetProfilePath(profile.Id), $"Config/Servers/{profile.Id:D}.json")];
        if (includeGameFiles)
        {
            roots.Add((_paths.ResolveRootRelative(profile.Package.Distribution.InstallDirectoryRelativePath), profile.Package.Distribution.InstallDirectoryRelativePath));
        }

        roots.Add((_paths.ResolveRootRelative($"Data/Servers/{profile.Id:D}"), $"Data/Servers/{profile.Id:D}"));
        roots.AddRange(GetGameSaveDirectories(profile));

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string source, string relativeRoot) in roots)
        {
            // A root that is a single file is yielded under its relative root itself. A root that
            // is neither a file nor a directory yields nothing.
            if (File.Exists(source) && seen.Add(relativeRoot))
            {
                yield return new TransferSourceFile(source, relativeRoot);
            }

            if (!Directory.Exists(source))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                if (IsLiveLogFile(file))
                {
                    // SteamCMD and native servers legitimately hold their logs across the stop boundary.
                    // Copying them cannot preserve a reliable live handle or improve backup/save correctness.
                    continue;
                }

                // Example: root Data/Servers/{id} with a file Saved\World.sav below it gives
                // Data/Servers/{id}/Saved/World.sav.
                string relative = relativeRoot.TrimEnd('/', '\\') + "/" + Path.GetRelativePath(source, file).Replace('\\', '/');
                if (seen.Add(relative))
                {
                    yield return new TransferSourceFile(file, relative);
                }
            }
        }
    }

    /// <summary>
    /// Maps three package ids to extra save roots; any other package adds none. Both parts of each
    /// tuple name the same root-relative path.
    /// </summary>
    private IEnumerable<(string Source, string Relative)> GetGameSaveDirectories(ServerProfile profile) => profile.Package.PackageId switch
    {
        "icarus" => [(_paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved"), "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved")],
        "windrose" => [(_paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved"), "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved")],
        "valheim" => [(_paths.ResolveRootRelative($@"Data/Servers/{profile.Id:D}/Valheim"), $@"Data/Servers/{profile.Id:D}/Valheim")],
        _ => []
    };

    private string ResolveTransferDestination(string relativePath)
    {
        // Rejects empty or rooted paths and any "." or ".." segment. Returned files can then only
        // land under the Peldedex root.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new System.IO.InvalidDataException("Peldedex Satellite returned an invalid direct-transfer file path.");
        }

        // Forward slashes from the manifest become the local separator before splitting. Empty
        // segments, such as from a doubled slash, are not rejected.
        string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        string[] parts = normalized.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        if (parts.Any(part => part is "." or ".."))
        {
            throw new System.IO.InvalidDataException("Peldedex Satellite returned a path outside the Peldedex root.");
        }

        return _paths.ResolveRootRelative(normalized);
    }

    /// <summary>
    /// Example: 1,610,612,736 bytes shows as 1.50 GiB, 5,242,880 as 5.0 MiB, and 1,000 as 1,000
    /// bytes. Digit grouping and the decimal mark follow the current culture.
    /// </summary>
    private static string FormatByteCount(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:N2} GiB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:N1} MiB",
        _ => $"{bytes:N0} bytes"
    };

    /// <summary>
    /// Any path with a "logs" directory segment, or ending in .log, counts as a log. This matches
    /// anywhere in the full path, including above the Peldedex root.
    /// </summary>
    private static bool IsLiveLogFile(string path) => Path.GetExtension(path).Equals(".log", StringComparison.OrdinalIgnoreCase)
        || Path.GetRelativePath(Path.GetPathRoot(path)!, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(segment => segment.Equals("logs", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the stored state. When the file does not exist, it creates and saves a new state
    /// with a random pairing code and host id. A file holding JSON null yields a fresh state that
    /// is not saved, so its pairing code differs on each read until something writes the file.
    /// Malformed JSON throws from DeserializeAsync.
    /// </summary>
    private async Task<SatelliteHostState> ReadStateAsync(CancellationToken cancellationToken)
    {
        await _stateFileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_statePath))
            {
                string code = CreatePairingCode();
                Guid hostId = Guid.NewGuid();
                var created = new SatelliteHostState(code, null, hostId.ToString("N"));
                // Calls WriteStateFileAsync rather than WriteStateAsync because _stateFileLock is
                // already held. SemaphoreSlim is not reentrant, so taking it again here would wait
                // forever.
                await WriteStateFileAsync(created, cancellationToken).ConfigureAwait(false);
                return created;
            }

            await using Stream stream = File.OpenRead(_statePath);
            SatelliteHostState? state = await System.Text.Json.JsonSerializer.DeserializeAsync<SatelliteHostState>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return state ?? new SatelliteHostState(CreatePairingCode(), null, Guid.NewGuid().ToString("N"));
        }
        finally
        {
            _stateFileLock.Release();
        }
    }

    /// <summary>
    /// Probes the remote health endpoint with a three-second limit. It returns the reply only when
    /// it is Ready and reports the paired computer name, so a different machine answering at the
    /// stored address counts as offline. HTTP errors and the probe's own timeout return null, while
    /// cancellation through the caller's token still propagates.
    /// </summary>
    private async Task<SatelliteHealth?> GetSatelliteHealthAsync(SatelliteNode? satellite, CancellationToken cancellationToken)
    {
        if (satellite is null || !Uri.TryCreate(satellite.Url, UriKind.Absolute, out Uri? satelliteUrl))
        {
            return null;
        }

        try
        {
            using CancellationTokenSource healthProbe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the probe after three seconds or when the caller cancels,
            // whichever comes first.
            healthProbe.CancelAfter(TimeSpan.FromSeconds(3));
            SatelliteHealth? health = await _httpClient.GetFromJsonAsync<SatelliteHealth>(new Uri(satelliteUrl, "/api/health"), healthProbe.Token).ConfigureAwait(false);
            // The reply's name is trimmed, matching how PairAsync stored it, and compared
            // case-insensitively.
            return health is { Ready: true } && string.Equals(health.ComputerName?.Trim(), satellite.ComputerName, StringComparison.OrdinalIgnoreCase) ? health : null;
        }
        catch (HttpRequestException exception)
        {
            _logger.LogDebug(exception, "Peldedex Satellite {SatelliteName} is offline at {SatelliteUrl}", satellite.ComputerName, satellite.Url);
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("Peldedex Satellite {SatelliteName} did not answer its live health probe.", satellite.ComputerName);
            return null;
        }
    }

    /// <summary>
    /// Takes _stateFileLock so this write cannot overlap a read of the same file.
    /// </summary>
    private async Task WriteStateAsync(SatelliteHostState state, CancellationToken cancellationToken)
    {
        await _stateFileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteStateFileAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateFileLock.Release();
        }
    }

    /// <summary>
    /// Serializes to a .new file and moves it over the state file, so a reader does not see a
    /// half-written file. Callers must hold _stateFileLock, because the temporary name and the
    /// target are shared by every write.
    /// </summary>
    private async Task WriteStateFileAsync(SatelliteHostState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        string temporary = _statePath + ".new";
        await using (Stream stream = File.Create(temporary))
        {
            await System.Text.Json.JsonSerializer.SerializeAsync(stream, state, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporary, _statePath, overwrite: true);
    }

    /// <summary>
    /// Flattens the stored state and the live flags into the public status. Every node field is
    /// null when nothing is paired. The defaults let callers without a live probe pass only the
    /// state.
    /// </summary>
    private static SatelliteHostStatus ToStatus(SatelliteHostState state, string? lastStagedServerName = null, string? currentStatus = null, bool isConnected = false, bool isStaged = false, bool isRunning = false)
        => new(state.PairingCode, state.Satellite?.ComputerName, state.Satellite?.Version, state.Satellite?.Url, isConnected, isStaged, isRunning, state.Satellite?.LastStageProfileId, state.Satellite?.LastStageAtUtc, lastStagedServerName, currentStatus, state.Satellite?.ActiveProfileId);

    /// <summary>
    /// A null or blank candidate returns false before any comparison. FixedTimeEquals compares
    /// UTF-8 bytes in time that does not depend on where they differ, and byte arrays of different
    /// lengths compare unequal. Only the candidate is trimmed, not the stored value.
    /// </summary>
    private static bool FixedEquals(string expected, string? actual) => !string.IsNullOrWhiteSpace(actual) && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(actual.Trim()));
    /// <summary>
    /// Five random bytes give a 10-character uppercase hex code. The byte comparison is
    /// case-sensitive, so a lowercase entry does not match.
    /// </summary>
    private static string CreatePairingCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(5));

    /// <summary>
    /// Appends a timestamped block with the operation, the profile id and the full exception text.
    /// IO and access errors are swallowed, so a failed log write cannot replace the exception the
    /// caller rethrows.
    /// </summary>
    private void WriteSatelliteDiagnostic(Guid profileId, string operation, Exception exception)
    {
        try
        {
            lock (SatelliteLogLock)
            {
                Directory.CreateDirectory(_paths.LogsDirectory);
                File.AppendAllText(_diagnosticLogPath, $"{DateTimeOffset.Now:O} Satellite {operation} failed for {profileId:D}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// File.Delete does nothing for a missing file. Only an IOException is swallowed here.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { }
    }

    /// <summary>
    /// Shape of the remote health reply, matched case-insensitively by GetFromJsonAsync's web
    /// defaults. Absent id lists stay null, and callers treat them as empty.
    /// </summary>
    private sealed record SatelliteHealth(bool Ready, string ComputerName, string Version, string Status, Guid[]? RunningProfileIds, Guid[]? StagedProfileIds);
    /// <summary>
    /// Serialized with default JsonSerializer options, which match property names case-sensitively,
    /// so renaming a property drops its value from existing state files on read.
    /// </summary>
    private sealed record SatelliteHostState(string PairingCode, SatelliteNode? Satellite, string? HostId = null, SatelliteBootstrapToken? Bootstrap = null);
    /// <summary>
    /// The paired machine plus its stage and active markers. Url holds scheme, host and port only.
    /// </summary>
    private sealed record SatelliteNode(string ComputerName, string Url, string Version, DateTimeOffset ConnectedAtUtc, Guid? LastStageProfileId, DateTimeOffset? LastStageAtUtc, Guid? ActiveProfileId = null);
    /// <summary>
    /// One-use token carried inside the paired package; PairAsync clears it after a successful
    /// match.
    /// </summary>
    private sealed record SatelliteBootstrapToken(string Token, DateTimeOffset ExpiresAtUtc);
}
