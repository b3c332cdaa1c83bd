/*
 * Runs a small HTTP server on a fixed port that lets a Host push a game's files here, start and
 * stop the game, and pull the files back. A transfer goes begin, then one PUT per file, then
 * complete, which writes a per-profile ".ready" marker; the return endpoints refuse any profile
 * without that marker. Every endpoint except health first takes the single-slot gate, so staging,
 * starting, stopping and returning never overlap. Started processes live in games, which has its
 * own lock because the health endpoint and disposal read it without the gate. Stopping a profile
 * whose package declares the IcarusLobbyAndSaveSet provider first checks its log and save files,
 * and answers 409 while they look unsettled.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Peldedex.Satellite;

/// <summary>Receives staged game files from Host, runs the staged game, and returns its files to Host.</summary>
internal sealed class SatelliteReceiver : IAsyncDisposable
{
    private const int Port = 48177;
    /// <summary>
    /// Per-file ceiling of 100 GiB (107,374,182,400 / 1,073,741,824). It is enforced three times:
    /// as Kestrel's request body limit, against Content-Length, and against the running byte count
    /// in CopyFileAsync.
    /// </summary>
    private const long MaximumTransferFileBytes = 107_374_182_400L;
    /// <summary>
    /// The copy buffer is 1 MiB. CopyFileAsync also uses it as the progress unit when the body
    /// length is unknown.
    /// </summary>
    private const int CopyBufferBytes = 1_048_576;
    /// <summary>
    /// Single-slot semaphore that serializes every staging, game and return endpoint. Each handler
    /// awaits it before its try block, so the finally only releases a slot the handler actually
    /// holds.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Processes started by StartGameAsync, keyed by profile id. The map is always accessed under
    /// lock(games) because the health endpoint and DisposeAsync read it outside the gate.
    /// </summary>
    private readonly Dictionary<Guid, Process> games = [];
    private string applicationDirectory;
    /// <summary>
    /// Callback that receives every status string that is also stored in Status.
    /// </summary>
    private Action<string> statusSink;
    /// <summary>
    /// Set once by StartAsync; a non-null value makes any later StartAsync call return immediately.
    /// </summary>
    private WebApplication? application;
    /// <summary>
    /// Null until StartAsync runs; after that it holds the runtime folder under
    /// applicationDirectory that Paths resolves against.
    /// </summary>
    private string? rootDirectory;

    public SatelliteReceiver(string applicationDirectory, Action<string> statusSink)
    {
        this.applicationDirectory = applicationDirectory;
        this.statusSink = statusSink;
        // Status is what the health endpoint reports; handlers replace it as their work proceeds.
        Status = "Satellite receiver is not started.";
    }

    /// <summary>
    /// Recomputed on every read, so the advertised address follows changes in the machine's
    /// adapters. The server itself listens on all interfaces.
    /// </summary>
    public string BaseAddress => "http://" + LocalIpv4() + ":" + Port;
    public string Status { get; private set; }

    public async Task StartAsync()
    {
        // The installed Satellite is intentionally persistent: never use an executable-local temp folder.
        if (this.application is not null)
        {
            // The server already exists, so a repeated call leaves it untouched.
            return;
        }

        rootDirectory = Path.Combine(applicationDirectory, "Peldedex Satellite Runtime");
        Directory.CreateDirectory(rootDirectory);
        // Writes the .peldedex-root marker into the runtime folder, overwriting it on each start.
        File.WriteAllText(Path.Combine(rootDirectory, ".peldedex-root"), "Peldedex Satellite runtime\n");
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://0.0.0.0:" + Port);
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Matches the per-file limit, so Kestrel does not reject a large single-file upload
            // before ReceiveStageFileAsync sees it.
            options.Limits.MaxRequestBodySize = MaximumTransferFileBytes;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
        });
        WebApplication application = builder.Build();
        // Health is the only route that skips the gate, so the Host can poll it while a long
        // upload or stop check holds the slot. ToString(3) cuts the version to three components.
        application.MapGet("/api/health", () => Results.Ok(new
        {
            engine = true,
            machineName = Environment.MachineName,
            applicationVersion = typeof(SatelliteReceiver).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            status = Status,
            runningProfileIds = RunningProfileIds(),
            stagedProfileIds = StagedProfileIds()
        }));
        // Routes in the order the Host uses them: begin, file (repeated), complete; then start,
        // stop or migration-ready; then return/files and return/file.
        application.MapPost("/api/stage/{profileId:guid}/begin", BeginStageAsync);
        application.MapPut("/api/stage/{profileId:guid}/file", ReceiveStageFileAsync);
        application.MapPost("/api/stage/{profileId:guid}/complete", CompleteStageAsync);
        application.MapPost("/api/games/{profileId:guid}/start", StartGameAsync);
        application.MapPost("/api/games/{profileId:guid}/stop", StopGameAsync);
        application.MapGet("/api/games/{profileId:guid}/migration-ready", MigrationReadyAsync);
        application.MapGet("/api/games/{profileId:guid}/return/files", ReturnFilesAsync);
        application.MapGet("/api/games/{profileId:guid}/return/file", ReturnFileAsync);
        // Stored before the server starts, so a repeated call sees it as already created.
        this.application = application;
        await application.StartAsync().ConfigureAwait(false);
        Status = "Satellite receiver is ready at " + BaseAddress + ". Connect it to Peldedex Host to stage a game.";
        statusSink(Status);
        WriteLog(Status);
    }

    private async Task<IResult> BeginStageAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The directory must exist because File.Delete throws on a missing directory; a
            // missing marker file is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(StageMarkerPath(profileId))!);
            // With the marker removed, a profile being restaged is reported as not staged, and
            // none of its files can be returned, until CompleteStageAsync writes the marker again.
            File.Delete(StageMarkerPath(profileId));
            PublishStatus("Preparing to receive direct game files from Peldedex Host…");
            WriteLog($"Direct file sync started for server {profileId:D}.");
            return Results.Ok(new { ok = true, profileId });
        }
        catch (Exception exception)
        {
            PublishStatus("Satellite staging failed: " + exception.Message);
            WriteLog($"Satellite staging failed for {profileId:D}: {exception}");
            // The response carries only a generic message; the exception text goes to Status and
            // the log.
            return Results.BadRequest(new { ok = false, message = "The Satellite could not prepare for direct file sync." });
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> ReceiveStageFileAsync(Guid profileId, HttpRequest request, CancellationToken cancellationToken)
    {
        // The path comes from the query string before the gate is taken. It is validated only
        // inside the try, so a bad path becomes a 400.
        string relativePath = request.Query["path"].ToString();
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Rejects the upload early when its declared length is over the limit. Uploads without
            // a Content-Length are bounded instead by the running count in CopyFileAsync.
            if (request.ContentLength is > MaximumTransferFileBytes)
            {
                throw new InvalidDataException($"A staged file exceeds Peldedex Satellite's {MaximumTransferFileBytes / 1_073_741_824L:N0} GiB transfer limit.");
            }
            // Throws InvalidDataException for a rooted path or any "." or ".." segment, which the
            // catch below turns into a 400.
            string target = ResolveTransferPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            PublishStatus("Receiving " + Path.GetFileName(target) + FormatLength(request.ContentLength) + "…");
            // File.Create truncates an existing file, so resending the same path replaces the file
            // rather than appending to it.
            await using FileStream output = File.Create(target);
            long copied = await CopyFileAsync(request.Body, output, request.ContentLength, cancellationToken);
            WriteLog($"Received direct file {relativePath} ({copied:N0} bytes) for server {profileId:D}.");
            return Results.Ok(new { ok = true, bytes = copied });
        }
        catch (Exception exception)
        {
            PublishStatus("Satellite file sync failed: " + exception.Message);
            WriteLog($"Direct file sync failed for {profileId:D}: {exception}");
            return Results.BadRequest(new { ok = false, message = "The Satellite could not receive the staged file." });
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> CompleteStageAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StageMarkerPath(profileId))!);
            // The marker holds the completion time as a round-trip UTC string, but other code only
            // checks whether the file exists.
            await File.WriteAllTextAsync(StageMarkerPath(profileId), DateTimeOffset.UtcNow.ToString("O"), cancellationToken);
            // Falls back to "the staged game" when the profile is missing or has no display name.
            string name = await GetServerNameAsync(profileId, cancellationToken);
            PublishStatus("Direct file sync for " + name + " is complete. The Satellite is ready for transfer.");
            WriteLog($"Direct file sync completed for server {profileId:D}.");
            return Results.Ok(new { ok = true, profileId });
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> StartGameAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Process? existing;
            lock (games)
            {
                games.TryGetValue(profileId, out existing);
            }
            // The entry is copied out under the lock and HasExited is checked outside it. A
            // profile whose process has exited is started again, and its entry is replaced.
            if (existing is not null && !existing.HasExited)
            {
                // A start request for a game that is still running succeeds without launching a
                // second process.
                return Results.Ok(new { ok = true, alreadyRunning = true });
            }

            // The profile, executable, working directory and arguments are all resolved against
            // this Satellite's own runtime root.
            ServerProfileStore store = new(Paths);
            ServerProfile profile = await store.GetAsync(profileId, cancellationToken)
                ?? throw new InvalidDataException("The staged server profile is missing.");
            string executable = ProfileResolution.ResolveExecutable(profile, Paths);
            if (!File.Exists(executable))
            {
                throw new FileNotFoundException("The staged game executable is missing.", executable);
            }
            ProcessStartInfo start = new(executable)
            {
                WorkingDirectory = ProfileResolution.ResolveWorkingDirectory(profile, Paths),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            List<string> arguments = ProfileResolution.ResolveArguments(profile, Paths).ToList();
            // Special case for the core-keeper package: when the resolved arguments begin with
            // -batchmode -logfile -, the third argument is replaced with
            // Logs/Servers/{id}/CoreKeeperServer.log under the root. For example,
            // ["-batchmode","-logfile","-","x"] becomes
            // ["-batchmode","-logfile","<root>/Logs/Servers/<id>/CoreKeeperServer.log","x"].
            if (string.Equals(profile.Package.PackageId, "core-keeper", StringComparison.Ordinal)
                && arguments.Count >= 3
                && string.Equals(arguments[0], "-batchmode", StringComparison.Ordinal)
                && string.Equals(arguments[1], "-logfile", StringComparison.Ordinal)
                && string.Equals(arguments[2], "-", StringComparison.Ordinal))
            {
                arguments[2] = Paths.ResolveRootRelative($"Logs/Servers/{profile.Id:D}/CoreKeeperServer.log");
            }
            // ArgumentList passes each argument separately, so values containing spaces need no
            // manual quoting.
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            // Process.Start returns null when no new process was started; that case becomes an
            // InvalidOperationException, which the catch below handles.
            Process process = Process.Start(start) ?? throw new InvalidOperationException("Windows could not start the staged game.");
            lock (games)
            {
                // Assigning through the indexer replaces any entry left by an earlier process that
                // has exited.
                games[profileId] = process;
            }
            Status = profile.DisplayName + " started on this Satellite (process " + process.Id + ").";
            statusSink(Status);
            WriteLog($"Started {profile.DisplayName} for Host transfer as process {process.Id}.");
            return Results.Ok(new { ok = true, processId = process.Id });
        }
        catch (Exception exception)
        {
            // Any failure, including a missing profile or executable, ends here as a 400 with a
            // generic message; the details go to Status and the log.
            Status = "Satellite start failed: " + exception.Message;
            statusSink(Status);
            WriteLog($"Satellite start failed for {profileId:D}: {exception}");
            return Results.BadRequest(new { ok = false, message = "The Satellite could not start the staged game." });
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> StopGameAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            ServerProfileStore store = new(Paths);
            ServerProfile? profile = await store.GetAsync(profileId, cancellationToken);
            // Only packages with the IcarusLobbyAndSaveSet provider are checked before stopping;
            // every other package is stopped at once.
            if (profile is not null && profile.Package.SatelliteTransferSafety.Provider == GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyAndSaveSet)
            {
                try
                {
                    // Waits the package's EmptyServerDelaySeconds first, then requires the lobby
                    // log state and then stable, parseable save files, in that order.
                    await Task.Delay(TimeSpan.FromSeconds(profile.Package.SatelliteTransferSafety.EmptyServerDelaySeconds), cancellationToken).ConfigureAwait(false);
                    await VerifyIcarusLobbyAsync(profile.Package.SatelliteTransferSafety, cancellationToken).ConfigureAwait(false);
                    await VerifyIcarusMigrationReadyAsync(profile.Package.SatelliteTransferSafety, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
                {
                    // Returning here leaves the process running and its games entry in place, so
                    // the Host can retry the stop later.
                    return Results.Conflict(new { ok = false, message = "Icarus has not reached Peldedex's safe-to-migrate lobby/save state. Wait for its final save, then retry return." });
                }
            }
            Process? active;
            lock (games)
            {
                // The entry is removed even if its process has already exited, so the profile no
                // longer counts as running.
                games.Remove(profileId, out active);
            }
            if (active is not null && !active.HasExited)
            {
                // Kills the whole process tree and waits for it to exit before the game is
                // reported as stopped; Dispose then frees the handle.
                active.Kill(entireProcessTree: true);
                await active.WaitForExitAsync(cancellationToken);
                active.Dispose();
            }
            string name = await GetServerNameAsync(profileId, cancellationToken);
            PublishStatus(name + " is stopped and ready to return to Peldedex Host.");
            WriteLog($"Stopped staged server {profileId:D} for return to Peldedex Host.");
            return Results.Ok(new { ok = true });
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> MigrationReadyAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            ServerProfile profile = await new ServerProfileStore(Paths).GetAsync(profileId, cancellationToken)
                ?? throw new InvalidDataException("The staged server profile is missing.");
            // For any other provider there is nothing to check, and the game counts as ready
            // immediately.
            if (profile.Package.SatelliteTransferSafety.Provider == GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyAndSaveSet)
            {
                await VerifyIcarusMigrationReadyAsync(profile.Package.SatelliteTransferSafety, cancellationToken).ConfigureAwait(false);
            }
            return Results.Ok(new { ok = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // A missing profile also throws InvalidDataException, so it answers 409 here rather
            // than 404.
            return Results.Conflict(new { ok = false, message = "The game has not reached Peldedex's safe-to-migrate state." });
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Treats the saves as settled only when the save folder has at least one .json file (paths
    /// ending in .tmp excluded), no file changes size or last-write time over a 3-second window,
    /// and each file parses as JSON. Any failure throws one of the types that StopGameAsync and
    /// MigrationReadyAsync map to 409.
    /// </summary>
    private async Task VerifyIcarusMigrationReadyAsync(GamePackageSatelliteTransferSafetyMetadata safety, CancellationToken cancellationToken)
    {
        string saveDirectory = Paths.ResolveRootRelative(safety.SaveDataRelativePath);
        if (!Directory.Exists(saveDirectory))
        {
            throw new InvalidDataException("Icarus Saved directory is missing.");
        }
        string[] candidates = Directory.EnumerateFiles(saveDirectory, "*.json", SearchOption.AllDirectories)
            .Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (candidates.Length == 0)
        {
            throw new InvalidDataException("Icarus has no JSON save files.");
        }
        // Snapshot of each candidate's size and write time. Refresh loads the values now, before
        // the delay, rather than on first use.
        Dictionary<string, FileInfo> before = candidates.ToDictionary(path => path, path => { FileInfo info = new(path); info.Refresh(); return info; }, StringComparer.OrdinalIgnoreCase);
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        foreach (string path in candidates)
        {
            FileInfo beforeInfo = before[path];
            // A fresh FileInfo reads the state after the delay; a file deleted in the meantime
            // fails the Exists check.
            FileInfo info = new(path);
            if (!info.Exists || info.Length != beforeInfo.Length || info.LastWriteTimeUtc != beforeInfo.LastWriteTimeUtc)
            {
                throw new InvalidDataException("Icarus save file is still changing.");
            }
            // FileShare.ReadWrite lets the file open while another process holds it for writing.
            // The parsed document is discarded, because only a parse failure (JsonException)
            // matters.
            await using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using JsonDocument _ = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides from the tail of the lobby log whether the game is back in its lobby: the later of
    /// the two lobby markers must appear after the last SetActiveProspectInfo line.
    /// </summary>
    private async Task VerifyIcarusLobbyAsync(GamePackageSatelliteTransferSafetyMetadata safety, CancellationToken cancellationToken)
    {
        string logPath = Paths.ResolveRootRelative(safety.LobbyLogRelativePath);
        if (!File.Exists(logPath))
        {
            throw new InvalidDataException("Icarus lobby log is missing.");
        }
        await using FileStream stream = new(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Reads at most the final 512 KiB (524,288 bytes); Math.Max clamps the offset to 0, so a
        // shorter log is read from its start.
        stream.Seek(Math.Max(0, stream.Length - 512 * 1024), SeekOrigin.Begin);
        using StreamReader reader = new(stream);
        string text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        int lobby = Math.Max(text.LastIndexOf("WorldMapName: DedicatedServerEntry", StringComparison.Ordinal),
            text.LastIndexOf("ResetActiveProspect - ProspectID: NULL", StringComparison.Ordinal));
        int activeProspect = text.LastIndexOf("SetActiveProspectInfo - ProspectID:", StringComparison.Ordinal);
        // Example: a lobby marker at index 1200 with the last prospect line at 900 passes, while a
        // prospect line at 1500 fails. When neither string appears, both indexes are -1, and since
        // -1 <= -1 the check also fails.
        if (lobby < 0 || lobby <= activeProspect)
        {
            throw new InvalidDataException("Icarus has not returned to lobby.");
        }
    }
    /// <summary>
    /// Answers with the manifest of relative path and byte length for every return file; the Host
    /// then fetches each entry through return/file.
    /// </summary>
    private async Task<IResult> ReturnFilesAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Without the marker, staging never completed or was restarted, so nothing is offered.
            if (!File.Exists(StageMarkerPath(profileId)))
            {
                return Results.NotFound(new { message = "The selected game was not staged on this Satellite." });
            }
            // ToArray runs the lazy GetReturnFiles to the end while the gate is held, and reads
            // each file's length at that moment.
            SatelliteTransferFile[] files = GetReturnFiles(profileId)
                .Select(file => new SatelliteTransferFile(file.RelativePath, new FileInfo(file.Source).Length))
                .ToArray();
            string name = await GetServerNameAsync(profileId, cancellationToken);
            PublishStatus($"{name} is ready to return {files.Length:N0} direct files to Peldedex Host.");
            WriteLog($"Prepared {files.Length:N0} direct return files for server {profileId:D}.");
            return Results.Ok(files);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<IResult> ReturnFileAsync(Guid profileId, HttpRequest request, CancellationToken cancellationToken)
    {
        string relativePath = request.Query["path"].ToString();
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(StageMarkerPath(profileId)))
            {
                return Results.NotFound();
            }
            // Only paths in the return list can be fetched. The query path is compared
            // case-insensitively with those relative paths and is never resolved to a file path
            // itself.
            TransferSourceFile? file = GetReturnFiles(profileId)
                .FirstOrDefault(candidate => string.Equals(candidate.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
            // File.Exists rejects a listed file that disappeared after it was enumerated.
            if (file is null || !File.Exists(file.Source))
            {
                return Results.NotFound();
            }
            PublishStatus("Returning " + Path.GetFileName(file.Source) + " to Peldedex Host…");
            // The IResult writes the file after this handler returns, so the gate covers only the
            // lookup. Range processing lets a request with a Range header receive part of the
            // file.
            return Results.File(file.Source, "application/octet-stream", enableRangeProcessing: true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Rebuilt on every access from applicationDirectory and the current rootDirectory.
    /// </summary>
    private PeldedexPaths Paths => PeldedexPaths.Discover(applicationDirectory, rootDirectory);
    /// <summary>
    /// A completed stage is marked by Data/Satellite/Stages/{id}.ready under the data directory.
    /// </summary>
    private string StageMarkerPath(Guid profileId) => Path.Combine(Paths.DataDirectory, "Satellite", "Stages", profileId.ToString("D") + ".ready");

    private async Task<string> GetServerNameAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ServerProfile? profile = await new ServerProfileStore(Paths).GetAsync(profileId, cancellationToken);
        return string.IsNullOrWhiteSpace(profile?.DisplayName) ? "the staged game" : profile.DisplayName;
    }

    /// <summary>
    /// Copies the body in reads of up to 1 MiB, enforcing the limit and publishing progress, and
    /// returns the number of bytes written.
    /// </summary>
    private async Task<long> CopyFileAsync(Stream input, Stream output, long? totalBytes, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[CopyBufferBytes];
        long copied = 0;
        int lastProgress = -1;
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            copied += read;
            // Checked after each write, so at most one buffer beyond the limit is written before
            // the exception stops the copy.
            if (copied > MaximumTransferFileBytes)
            {
                throw new InvalidDataException($"The staged file exceeded Peldedex Satellite's {MaximumTransferFileBytes / 1_073_741_824L:N0} GiB transfer limit.");
            }
            // With a known length, progress is published when the percentage rises by at least 2
            // points or reaches 100. For a 100 MiB body read 1 MiB at a time, that gives 1%, 3%,
            // 5%, …, 99%, 100%.
            if (totalBytes is > 0)
            {
                int percent = (int)Math.Min(100, copied * 100 / totalBytes.Value);
                if (percent != lastProgress && (percent == 100 || percent >= lastProgress + 2))
                {
                    lastProgress = percent;
                    PublishStatus($"Receiving a direct game file — {percent}% ({FormatLength(copied)} of {FormatLength(totalBytes)}).");
                }
            }
            else if ((copied / CopyBufferBytes) % 32 == 0)
            {
                PublishStatus("Receiving direct game file — " + FormatLength(copied) + " received.");
            }
        }
        return copied;
    }

    private static string FormatLength(long? bytes) => bytes is null ? "an unknown size" : FormatLength(bytes.Value);
    /// <summary>
    /// Uses the largest unit reached: 1,610,612,736 bytes prints as "1.50 GiB", 5,242,880 as "5.0
    /// MiB", 1,000 as "1,000 bytes"; a null length prints as "an unknown size".
    /// </summary>
    private static string FormatLength(long bytes) => bytes >= 1_073_741_824L ? $"{bytes / 1024D / 1024 / 1024:N2} GiB" : bytes >= 1_048_576L ? $"{bytes / 1024D / 1024:N1} MiB" : $"{bytes:N0} bytes";

    /// <summary>
    /// Validate a transfer path without letting a local operating-system drive reference,
    /// UNC/device path, or parent traversal leave the Peldedex runtime root.
    /// </summary>
    private string ResolveTransferPath(string relativePath)
    {
        // Rooted input is refused outright, which covers drive and UNC forms.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("The direct-transfer file path is invalid.");
        }
        // Forward slashes become the platform separator before every segment is checked, so
        // "a/./b" and "a/../b" are refused even though they would stay inside the root.
        string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        if (normalized.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Any(part => part is "." or ".."))
        {
            throw new InvalidDataException("The direct-transfer file path escapes the Peldedex root.");
        }
        return Paths.ResolveRootRelative(normalized);
    }

    /// <summary>
    /// Return only the staged profile, game data, and known adapter-owned native transfer roots. Host verifies
    /// the returned manifest coverage; Satellite deliberately does not allow fetching an arbitrary host folder.
    /// </summary>
    private IEnumerable<TransferSourceFile> GetReturnFiles(Guid profileId)
    {
        // This is a lazy iterator, so the profile is loaded synchronously on first enumeration; a
        // missing profile throws then, not when GetReturnFiles is called.
        ServerProfile? profile = new ServerProfileStore(Paths).GetAsync(profileId).GetAwaiter().GetResult()
            ?? throw new InvalidDataException("The staged server profile is missing.");
        // Every profile returns its profile JSON (a single file) and its Data/Servers/{id} folder.
        // The second element of each pair is the relative path prefix the Host receives.
        List<(string Root, string Target)> roots =
        [
            (Paths.GetProfilePath(profileId), "Config/Servers/" + profileId.ToString("D") + ".json"),
            (Paths.ResolveRootRelative("Data/Servers/" + profileId.ToString("D")), "Data/Servers/" + profileId.ToString("D"))
        ];
        // Adds extra roots chosen by package id; an unknown id adds none.
        roots.AddRange(profile.Package.PackageId switch
        {
            "icarus" => [(Paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved"), "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved")],
            "windrose" => [(Paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved"), "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved")],
            "valheim" => [(Paths.ResolveRootRelative("Data/Servers/" + profileId.ToString("D") + "/Valheim"), "Data/Servers/" + profileId.ToString("D") + "/Valheim")],
            _ => Array.Empty<(string Root, string Target)>()
        });
        // Case-insensitive set of relative paths already yielded. The valheim root lies inside
        // Data/Servers/{id}, so its files are found twice but yielded only once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string root, string targetRoot) in roots)
        {
            // A root that is a single file is yielded under its target as is; the profile path
            // comes out as Config/Servers/{id}.json.
            if (File.Exists(root) && seen.Add(targetRoot))
            {
                yield return new TransferSourceFile(root, targetRoot);
            }
            // Missing roots are skipped, so a package folder that does not exist yet contributes
            // nothing.
            if (!Directory.Exists(root))
            {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Example: the root Data/Servers/{id} and the file …\world\a.db give
                // "Data/Servers/{id}/world/a.db", always with forward slashes.
                string relative = targetRoot.TrimEnd('/', '\\') + "/" + Path.GetRelativePath(root, file).Replace('\\', '/');
                if (seen.Add(relative))
                {
                    yield return new TransferSourceFile(file, relative);
                }
            }
        }
    }

    /// <summary>
    /// Updates Status and forwards it to the sink, without writing to the log.
    /// </summary>
    private void PublishStatus(string status)
    {
        Status = status;
        statusSink(status);
    }

    /// <summary>
    /// Lists only profiles whose processes are still alive. Exited entries stay in games until a
    /// stop or a restart, but they are not reported.
    /// </summary>
    private Guid[] RunningProfileIds()
    {
        lock (games)
        {
            return games.Where(pair => !pair.Value.HasExited).Select(pair => pair.Key).ToArray();
        }
    }

    /// <summary>
    /// Derives staged ids from .ready marker file names; names that do not parse as GUIDs map to
    /// Guid.Empty and are dropped.
    /// </summary>
    private Guid[] StagedProfileIds()
    {
        string stages = Path.Combine(Paths.DataDirectory, "Satellite", "Stages");
        if (!Directory.Exists(stages))
        {
            return [];
        }
        return Directory.EnumerateFiles(stages, "*.ready", SearchOption.TopDirectoryOnly)
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Select(name => Guid.TryParse(name, out Guid id) ? id : Guid.Empty)
            .Where(profileId => profileId != Guid.Empty)
            .ToArray();
    }

    /// <summary>
    /// Appends one line, a UTC round-trip timestamp followed by the message, to
    /// Logs/Peldedex.Satellite.log under the root. Every exception is swallowed, so a logging
    /// failure never changes a response.
    /// </summary>
    private void WriteLog(string message)
    {
        try
        {
            string file = Path.Combine(Paths.RootDirectory, "Logs", "Peldedex.Satellite.log");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    private static string LocalIpv4()
    {
        // Pick the IPv4 interface that has a NAT/Internet default route. Virtual or host-only adapters can
        // outrank it by metric, but advertising them makes it impossible to reach the Satellite on a standard
        // NAT network. This avoids third-party network-discovery services and still works on a static IP.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .Where(network => network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(network => new
            {
                Network = network,
                Properties = network.GetIPProperties()
            })
            .Select(candidate => new
            {
                candidate.Network,
                HasIpv4Gateway = candidate.Properties.GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(gateway.Address)),
                Addresses = candidate.Properties.UnicastAddresses
                    .Select(address => address.Address)
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(address)
                        && !IPAddress.Any.Equals(address))
                    .ToArray()
            })
            .Where(candidate => candidate.Addresses.Length > 0)
            .OrderByDescending(candidate => candidate.HasIpv4Gateway)
            .ThenBy(candidate => IsVirtualOrHostOnly(candidate.Network))
            .SelectMany(candidate => candidate.Addresses)
            .FirstOrDefault()?.ToString() ?? "127.0.0.1";
    }

    /// <summary>
    /// Flags an adapter by a case-insensitive substring match of its name and description against
    /// four fixed markers. It is used only as a tie-breaker after the gateway check.
    /// </summary>
    private static bool IsVirtualOrHostOnly(NetworkInterface adapter)
    {
        string identity = adapter.Name + " " + adapter.Description;
        return identity.Contains("virtualbox", StringComparison.OrdinalIgnoreCase)
            || identity.Contains("vmware", StringComparison.OrdinalIgnoreCase)
            || identity.Contains("host-only", StringComparison.OrdinalIgnoreCase)
            || identity.Contains("hyper-v", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empties games under the lock, disposes each Process handle, then disposes the gate, and
    /// finally stops and disposes the web application if StartAsync created one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Process[] active;
        lock (games)
        {
            active = games.Values.ToArray();
            games.Clear();
        }
        foreach (Process process in active)
        {
            process.Dispose();
        }
        gate.Dispose();
        if (application is not null)
        {
            await application.StopAsync().ConfigureAwait(false);
            await application.DisposeAsync().ConfigureAwait(false);
        }
    }
}
