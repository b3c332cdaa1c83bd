/*
 * Works out where each game server's log file lives, points Core Keeper's native log at a chosen
 * path, redacts password material from log lines and builds diagnostic bundles whose secret list
 * comes from saved settings and any secret providers. It also lists capped sets of log and crash
 * files and reads the tail of a server log to estimate player activity. The bundle methods share
 * `_recentDiagnosticBundle` and its timestamp under `_diagnosticBundleGate`. The activity reader
 * uses per-profile cursors from `_coreKeeperLogCursors`, `_windRoseLogCursors` and
 * `_valheimLogCursors` to skip log text from before the current run.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Core Keeper always maps to the capture log, and Valheim's per-profile path is returned even
    /// when the file is missing. The Wind Rose and Icarus native logs are used only when they
    /// already exist; otherwise the method falls back to the capture log.
    /// </summary>
    private string GetDisplayLogPath(ServerProfile profile)
    {
        if (TrustedServerProfile.IsCoreKeeper(profile)) return GetCaptureLogPath(profile);
        if (TrustedServerProfile.IsValheim(profile)) return ciu.ResolveRootRelative($"Logs/Servers/{profile.Id:D}/ValheimGame.log");
        if (TrustedServerProfile.IsWindRose(profile))
        {
            var nativeLogPath = ciu.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/Logs/R5.log");
            if (File.Exists(nativeLogPath)) return nativeLogPath;
        }
        if (TrustedServerProfile.IsIcarus(profile))
        {
            var nativeLogPath = ciu.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Logs/Icarus.log");
            if (File.Exists(nativeLogPath)) return nativeLogPath;
        }
        return GetCaptureLogPath(profile);
    }
    /// <summary>
    /// Prefers the manifest's primary log path, then the first file-system probe with a non-blank
    /// relative path. For example, "Logs/{profile-id}/game.log" becomes
    /// "Logs/3f2504e0-4f89-11d3-9a0c-0305e82c3301/game.log". With neither path, the capture log is
    /// used.
    /// </summary>
    private async Task<string> GetSchemaV2DisplayLogPathAsync(ServerProfile profile,CancellationToken cancellationToken)
    {
        var runtime=await ResolveSchemaV2RuntimeAsync(profile,cancellationToken).ConfigureAwait(false);
        var package=runtime.CompiledPackageV2??throw new InvalidDataException("The resolved schema-v2 game package is unavailable.");
        var logFileProbe=package.Manifest.Probes.FirstOrDefault(probe=>probe.SourceKind==GameAdapterProbeSourceKind.FileSystem&&!string.IsNullOrWhiteSpace(probe.SourceRelativePath));
        var template=package.Manifest.Presentation.PrimaryLogRelativePath??logFileProbe?.SourceRelativePath;
        if(template is null)return GetCaptureLogPath(profile);
        var relative=template.Replace("{profile-id}",profile.Id.ToString("D"),StringComparison.Ordinal);
        return ciu.ResolveRootRelative(relative);
    }
    /// <summary>
    /// Works on a copy, so the caller's list is left unchanged. Only the first exact,
    /// case-sensitive "-logfile" is rewritten: ["-batchmode","-logfile","x.log"] gets its third
    /// element replaced by the absolute log path. The loop stops one short of the end, so a
    /// trailing "-logfile" with no value is not matched and reaches the throw. Non-Core Keeper
    /// profiles get the same list instance back.
    /// </summary>
    internal static IReadOnlyList<string> ResolveNativeLogArguments(ServerProfile profile,IReadOnlyList<string> resolvedArguments,string coreKeeperLogPath)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(resolvedArguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(coreKeeperLogPath);
        if (!TrustedServerProfile.IsCoreKeeper(profile)) return resolvedArguments;
        var arguments = resolvedArguments.ToArray();
        for (var index = 0; index < arguments.Length - 1; index += 1)
        {
            if (!string.Equals(arguments[index],"-logfile",StringComparison.Ordinal)) continue;
            arguments[index+1] = Path.GetFullPath(coreKeeperLogPath);
            return arguments;
        }
        throw new InvalidDataException("The trusted Core Keeper launch definition has no native log destination.");
    }
    /// <summary>
    /// Every exception from the pump, including cancellation, is logged with the profile id and
    /// swallowed, so awaiting the pump never faults the caller.
    /// </summary>
    private async Task AwaitOutputPumpAsync(Task outputPump,Guid profileId)
    {
        try
        {
            await outputPump;
        }
        catch (Exception exception)
        {
            cix.LogError(exception,"Game-server output capture failed for profile {ProfileId}",profileId);
        }
    }

    private static void ValidateTransientStartSecret(ServerProfile profile,string? transientPassword)
    {
        // Unrecognized profiles skip the check entirely. Recognized ones accept only a null or
        // empty transient password.
        if (TrustedServerProfile.Validate(profile) == TrustedServerKind.Unrecognized) return;
        if (!string.IsNullOrEmpty(transientPassword))
        {
            throw new ArgumentException(profile.Package.DisplayName+" uses its saved package-specific game settings and does not accept a separate transient start password.");
        }
    }

    private static string? ResolveStartPassword(ServerProfile profile)
    {
        // Only Core Keeper reads its saved "password" game setting. A missing key yields null.
        if (!TrustedServerProfile.IsCoreKeeper(profile)) return null;
        return profile.GameSettings.GetValueOrDefault("password");
    }

    private static void RejectRetiredTransientPassword(string? supplied)
    {
        // Any non-null value is rejected, including an empty string.
        if (supplied is not null) throw new ArgumentException("The retired transient-password field must be null. Peldedex uses the saved local package setting.");
    }

    /// <summary>
    /// A null or empty password becomes an empty secret list. The case-insensitive "password" word
    /// check below still applies.
    /// </summary>
    internal static string SanitizeLogLine(string line,string? transientPassword = null)=>
        SanitizeLogLine(line,string.IsNullOrEmpty(transientPassword)?[]:[transientPassword]);

    /// <summary>
    /// The whole line is replaced if it contains any secret verbatim (ordinal) or the word
    /// "password" in any case, so "Server Password set" is redacted. Empty secrets must be kept out
    /// of the list, because every string contains the empty string and every line would then be
    /// redacted. Lines that are kept are cut to RunLogBoundaryFingerprintBytes UTF-16 characters.
    /// </summary>
    private static string SanitizeLogLine(string line,IReadOnlyCollection<string> secrets)
    {
        if(secrets.Any(secret=>line.Contains(secret,StringComparison.Ordinal))||
           line.Contains("password",StringComparison.OrdinalIgnoreCase))
        {
            return "[Peldedex redacted a log line containing password material]";
        }
        return line.Length>RunLogBoundaryFingerprintBytes?line[..RunLogBoundaryFingerprintBytes]:line;
    }

    private async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(IReadOnlyCollection<ServerProfile> profiles,CancellationToken cancellationToken)
    {
        // Ordinal set, so values differing only by case are both kept and exact duplicates across
        // profiles collapse.
        var values=new HashSet<string>(StringComparer.Ordinal);
        foreach(var profile in profiles)
        {
            foreach(var setting in profile.GameSettings)
            {
                if(setting.Key.Contains("password",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrEmpty(setting.Value))
                {
                    values.Add(setting.Value);
                }
            }
        }
        // Starts true, so with no providers at all the snapshot counts as complete and holds only
        // the saved settings' values.
        var complete=true;
        DiagnosticPreparationFailure? failure=null;
        var providers=cjh?.ToArray();
        // The `cjh` list is used when it has entries; otherwise `ciy` alone is used, or nothing
        // when that is null too.
        if(providers is null||providers.Length==0)providers=ciy is null?[]:[ciy];
        foreach(var provider in providers)
        {
            DiagnosticSecretSnapshot snapshot;
            try
            {
                snapshot=await DiagnosticSecretSnapshotReader.ReadAsync(provider,cancellationToken).ConfigureAwait(false);
            }
            catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch(Exception exception)
            {
                snapshot=new DiagnosticSecretSnapshot([],false,DiagnosticPreparationFailure.From(provider.Source,exception));
            }
            if(!snapshot.IsComplete)
            {
                // An incomplete snapshot without a recorded failure gets a synthesized
                // IncompleteSecretCollection entry. Every incomplete provider is logged, but only
                // the first failure is returned.
                var recordedFailure=snapshot.Failure??new DiagnosticPreparationFailure(provider.Source,DiagnosticFailureCategory.IncompleteSecretCollection,"InvalidDataException");
                failure??=recordedFailure;
                cix.LogWarning("Diagnostic bundle logs withheld: source {Source}; category {Category}; exception type {ExceptionType}",recordedFailure.Source,recordedFailure.Category,recordedFailure.ExceptionType);
            }
            // A single incomplete provider makes the combined result incomplete.
            complete&=snapshot.IsComplete;
            foreach(var value in snapshot.Values.Where(static value=>!string.IsNullOrEmpty(value)))
            {
                values.Add(value);
            }
        }
        return new DiagnosticSecretSnapshot(values.ToArray(),complete,failure);
    }
    /// <summary>
    /// Same password-key filter as the diagnostic collection, applied to one profile, with
    /// duplicates removed ordinally.
    /// </summary>
    private static IReadOnlyList<string> GetProfileGameSecrets(ServerProfile profile)=>
        [..profile.GameSettings
            .Where(static setting=>setting.Key.Contains("password",StringComparison.OrdinalIgnoreCase)&&
                                   !string.IsNullOrEmpty(setting.Value))
            .Select(static setting=>setting.Value)
            .Distinct(StringComparer.Ordinal)];

    public async Task<CreateDiagnosticBundleResult> CreateDiagnosticBundleAsync(CancellationToken cancellationToken)
    {
        using var maintenance=BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        // The gate serializes bundle creation. A caller waiting behind a build then usually gets
        // the just-built bundle back through the reuse check.
        await _diagnosticBundleGate.WaitAsync(cancellationToken);
        try
        {
            var now=DateTimeOffset.UtcNow;
            // Reuses the last bundle if it was started at most 30 seconds ago and its file still
            // exists. `now` is taken before the build, so the window counts from when the build
            // began.
            if(_recentDiagnosticBundle is not null&&
               _recentDiagnosticBundleCreatedAtUtc>=now-TimeSpan.FromSeconds(30)&&
               File.Exists(ciu.ResolveRootRelative(_recentDiagnosticBundle.PortableRelativePath)))
            {
                return new(_recentDiagnosticBundle);
            }
            var result=await CreateDiagnosticBundleCoreAsync(now,cancellationToken);
            _recentDiagnosticBundle=result.Download;
            _recentDiagnosticBundleCreatedAtUtc=now;
            return result;
        }
        finally
        {
            _diagnosticBundleGate.Release();
        }
    }

    private static async Task<string?> ReadSharedDiagnosticLogAsync(string path,int maximumBytes,CancellationToken cancellationToken)
    {
        try
        {
            // The share flags let the log be read while the server still writes to it or removes
            // it.
            await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
            // The initial check bounds the cast below. The loop check catches a file that grows
            // past the limit while it is being read; either case returns null rather than partial
            // text.
            if(input.Length>maximumBytes)return null;
            using var bytes=new MemoryStream((int)input.Length);
            var buffer=new byte[65536];
            while(true)
            {
                var read=await input.ReadAsync(buffer,cancellationToken);
                if(read==0)break;
                if(bytes.Length+read>maximumBytes)return null;
                await bytes.WriteAsync(buffer.AsMemory(0,read),cancellationToken);
            }
            return Encoding.UTF8.GetString(bytes.GetBuffer(),0,checked((int)bytes.Length));
        }
        catch(IOException){return null;}
        catch(UnauthorizedAccessException){return null;}
    }
    private static bool IsPathWithin(string directory,string candidate)
    {
        // A fully qualified result means a different root or drive. Under C:\A, "C:\A\b\c.log"
        // gives "b\c.log" and is inside, while "C:\B\x" gives "..\B\x" and is outside. A name such
        // as "..foo" is still inside, because only ".." followed by a separator is rejected.
        var relative=Path.GetRelativePath(Path.GetFullPath(directory),Path.GetFullPath(candidate));
        return !Path.IsPathFullyQualified(relative)&&!string.Equals(relative,"..",StringComparison.Ordinal)&&
            !relative.StartsWith($"..{Path.DirectorySeparatorChar}",StringComparison.Ordinal)&&
            !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}",StringComparison.Ordinal);
    }
    internal static async Task<FileDownloadDescriptor> DescribeDownloadAsync(
        string path,
        string portableRelativePath,
        string contentType,
        CancellationToken cancellationToken)
    {
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        // Hashes the whole file; the length is read afterwards from the same open stream. The hash
        // is upper-case hex, and the portable path uses forward slashes.
        var hash=await SHA256.HashDataAsync(stream,cancellationToken);
        return new(Path.GetFileName(path),
            portableRelativePath.Replace('\\','/'),
            stream.Length,
            Convert.ToHexString(hash),
            contentType);
    }
    private static void TryDeleteFile(string path)
    {
        // Only I/O and access errors are swallowed; any other exception propagates.
        try{File.Delete(path);}
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }
    private static void PruneDiagnosticBundles(string directory,DateTimeOffset cutoffUtc)
    {
        // Keeps at most 8 bundles and 128 MiB in total, walking newest first by write time, with
        // the name breaking ties.
        const long quotaBytes=128*1024*1024;
        const int maxFiles=8;
        long usedBytes=0;
        var count=0;
        foreach(var info in Directory.EnumerateFiles(directory,"Peldedex-diagnostics-*.zip",SearchOption.TopDirectoryOnly)
            .Select(path=>new FileInfo(path)).OrderByDescending(static info=>info.LastWriteTimeUtc)
            .ThenByDescending(static info=>info.Name,StringComparer.Ordinal))
        {
            try
            {
                // Reparse points, bundles older than the cutoff and those beyond the count are
                // deleted. So is any file larger than the remaining quota, though smaller older
                // files may still be kept. For example, newest-first sizes of 100, 40 and 20 MiB
                // keep 100, delete 40 (more than the 28 left) and keep 20.
                var remove=(info.Attributes&FileAttributes.ReparsePoint)!=0||info.LastWriteTimeUtc<cutoffUtc.UtcDateTime||
                    count>=maxFiles||info.Length>quotaBytes-usedBytes;
                if(remove)info.Delete();
                else {count++;usedBytes+=info.Length;}
            }
            catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){}
        }
    }
    private static IReadOnlyList<string> EnumerateDiagnosticLogFiles(string logsDirectory,int maximumFiles)
    {
        if(maximumFiles<=0||!Directory.Exists(logsDirectory))return[];
        try
        {
            // A root that is a reparse point yields nothing; nested reparse points are skipped
            // below.
            if((File.GetAttributes(logsDirectory)&FileAttributes.ReparsePoint)!=0)return [];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
        var paths=new List<string>(Math.Min(maximumFiles,MaximumTrackedPlayerIdentities));
        var directories=new Stack<DirectoryInfo>();
        directories.Push(new DirectoryInfo(logsDirectory));
        // Depth-first with a stack. Each directory's .log files are taken in case-insensitive name
        // order before its subdirectories, which are then visited in reverse name order. The walk
        // stops as soon as maximumFiles paths are collected.
        while(directories.TryPop(out var directory)&&paths.Count<maximumFiles)
        {
            FileSystemInfo[] entries;
            try
            {
                entries=[.. directory.EnumerateFileSystemInfos().OrderBy(entry=>entry.Name,StringComparer.OrdinalIgnoreCase)];
            }
            catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){continue;}
            foreach(var entry in entries)
            {
                if((entry.Attributes&FileAttributes.ReparsePoint)!=0)continue;
                if(entry is DirectoryInfo childDirectory)directories.Push(childDirectory);
                else if(entry is FileInfo file&&file.Extension.Equals(".log",StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(file.FullName);
                    if(paths.Count==maximumFiles)break;
                }
            }
        }
        return paths;
    }
    private static IReadOnlyList<string> EnumerateDiagnosticCrashFiles(string crashDirectory,int maximumFiles)
    {
        if(maximumFiles<=0||!Directory.Exists(crashDirectory))return [];
        try
        {
            if((File.GetAttributes(crashDirectory)&FileAttributes.ReparsePoint)!=0)return [];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
        try
        {
            // Recursive and filtered by extension, sorted by full path without regard to case,
            // then capped. Because enumeration runs inside the try, an error anywhere in the tree
            // makes the whole result empty.
            return [..Directory.EnumerateFiles(crashDirectory,"*",SearchOption.AllDirectories)
                .Where(static path=>path.EndsWith(".runtime-xml",StringComparison.OrdinalIgnoreCase)||
                    path.EndsWith(".ini",StringComparison.OrdinalIgnoreCase)||
                    path.EndsWith(".dmp",StringComparison.OrdinalIgnoreCase))
                .OrderBy(static path=>path,StringComparer.OrdinalIgnoreCase).Take(maximumFiles)];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
    }

    private async Task<PlayerActivitySnapshot> ReadPlayerActivityAsync(ServerProfile profile,ServerState state,CancellationToken cancellationToken)
    {
        // Icarus is answered from a local query on the profile's "query" port when `cja` is set,
        // and its log is not tailed here.
        if(TrustedServerProfile.IsIcarus(profile))
        {
            if(state!=ServerState.Running)return new(0,[],[],true,"The server is stopped; no players are online.");
            SteamA2sPlayers?player=null;
            if(cja is not null)
                player=await cja.QueryLocalAsync(profile.Network.GetRequiredPort("query"),cancellationToken).ConfigureAwait(false);
            return await ReadIcarusPlayerActivityAsync(profile,player,cancellationToken).ConfigureAwait(false);
        }
        var logPath=GetDisplayLogPath(profile);
        // With no log yet, a running server reports an unknown (null) count marked incomplete, and
        // a stopped one reports zero as complete.
        if(!File.Exists(logPath))return new(state==ServerState.Running?null:0,[],[],state!=ServerState.Running,
            state==ServerState.Running?$"Waiting for reliable {profile.Package.DisplayName} player log evidence.":"The server is stopped; no players are online.");
        try
        {
            await using var stream=new FileStream(logPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,16384,true);
            var fileLength=stream.Length;
            // Only Core Keeper, Wind Rose and Valheim keep cursors; other games read without one.
            var cursor=TrustedServerProfile.IsCoreKeeper(profile)
                ?_coreKeeperLogCursors.GetValueOrDefault(profile.Id)
                :TrustedServerProfile.IsWindRose(profile)
                    ?_windRoseLogCursors.GetValueOrDefault(profile.Id)
                    :TrustedServerProfile.IsValheim(profile)
                        ?_valheimLogCursors.GetValueOrDefault(profile.Id)
                        :null;
            // Without a cursor, up to 70 MiB is read; with one, the smaller
            // MaximumPlayerActivityLogTailBytes window is used.
            var tailLimit=cursor is null?70*1024*1024:MaximumPlayerActivityLogTailBytes;
            var complete=fileLength<=tailLimit;
            var tailStart=complete?0:fileLength-tailLimit;
            if(cursor is not null)
            {
                // The length is re-read after the boundary check because a live log may have
                // grown. If the cursor no longer matches the file, or the file is now shorter than
                // its offset, reading restarts from byte 0 with the 70 MiB limit.
                var cursorUsable=HasCurrentRunLogBoundary(stream,cursor);
                fileLength=stream.Length;
                if(!cursorUsable||fileLength<cursor.Offset)
                {
                    tailLimit=70*1024*1024;
                    tailStart=0;
                    complete=fileLength<=tailLimit;
                }
                else
                {
                    // Starts at the cursor offset unless more than the tail window has been
                    // written since, in which case only the last window is read. The result counts
                    // as complete only when the run boundary is known and all text since the
                    // offset fits.
                    tailStart=Math.Max(cursor.Offset,fileLength-MaximumPlayerActivityLogTailBytes);
                    complete=cursor.KnownRunBoundary&&fileLength-cursor.Offset<=MaximumPlayerActivityLogTailBytes;
                }
            }
            fileLength=stream.Length;
            // Guards against the file shrinking after the start was chosen, which would make the
            // read length negative.
            if(fileLength<tailStart)
            {
                tailLimit=70*1024*1024;
                tailStart=0;
                complete=fileLength<=tailLimit;
            }
            stream.Position=tailStart;
            // The read may end short if the file ends early, so only `readTotal` bytes are
            // decoded.
            var bytes=new byte[checked((int)Math.Min(fileLength-tailStart,tailLimit))];
            var readTotal=0;
            while(readTotal<bytes.Length)
            {
                var read=await stream.ReadAsync(bytes.AsMemory(readTotal,bytes.Length-readTotal),cancellationToken);
                if(read==0)break;
                readTotal+=read;
            }
            var text=Encoding.UTF8.GetString(bytes,0,readTotal);
            // A read that starts inside the file can begin mid-line or mid-character, so
            // everything up to the first line break is dropped. With no break at all, nothing is
            // parsed.
            if(!complete)
            {
                var firstBreak=FindLineBreak(text,0);
                text=firstBreak<0?string.Empty:text[GetNextLineStart(text,firstBreak)..];
            }
            // Each of the three games with a cursor goes to its own parser. Any other game reports
            // an unknown count while running instead of being parsed as one of them.
            return TrustedServerProfile.IsWindRose(profile)
                ?ParseWindRosePlayerActivity(text,complete,state)
                :TrustedServerProfile.IsCoreKeeper(profile)
                ?ParsePlayerActivity(text,complete,state)
                :TrustedServerProfile.IsValheim(profile)
                    ?ParseValheimPlayerActivity(text,complete,state)
                :new(state==ServerState.Running?null:0,[],[],state!=ServerState.Running,
                    state==ServerState.Running?
                        $"{profile.Package.DisplayName} player activity is unavailable until its reviewed package-specific log/query parser is enabled; Peldedex will not guess from unrelated log formats.":
                        "The server is stopped; no players are online.");
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException)
        {
            // Read failures give the same null-or-zero shape as a missing log, with a message
            // saying the log could not be read.
            return new(state==ServerState.Running?null:0,[],[],state!=ServerState.Running,
                state==ServerState.Running?$"{profile.Package.DisplayName} player activity is temporarily unavailable because its current log could not be read.":
                    "The server is stopped; no players are online.");
        }
    }
}
