using System.IO.Compression;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// Puts Valve's SteamCMD in the portable root (Runtime/SteamCMD/steamcmd.exe): the official ZIP
/// is downloaded, its one executable taken out and checked against Steam's signature, then moved
/// into place. An executable already there is checked the same way.
/// </summary>
internal sealed class SteamCmdBootstrapper(
    PeldedexPaths paths,
    ISteamCmdArchiveDownloader downloader,
    ISteamCmdExecutableVerifier verifier)
{
    internal static readonly Uri OfficialArchiveUri = new("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip");
    private const long MaximumArchiveBytes = 16L * 1024 * 1024;
    private const long MaximumExecutableBytes = 64L * 1024 * 1024;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Only the official archive address, compared whole (scheme, host, path, no query).
    /// </summary>
    internal static bool IsOfficialArchiveUri(Uri? uri) =>
        uri is { IsAbsoluteUri: true }
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Query)
        && string.IsNullOrEmpty(uri.Fragment)
        && Uri.Compare(uri, OfficialArchiveUri, UriComponents.SchemeAndServer | UriComponents.Path,
            UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;

    internal async Task<SteamCmdBootstrapResult> EnsureInstalledAsync(
        Func<SteamCmdBootstrapProgress, Task>? progress,
        CancellationToken cancellationToken)
    {
        string executable = Path.GetFullPath(paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe"));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, executable);
            if (File.Exists(executable))
            {
                verifier.Verify(executable);
                await Report(progress, SteamCmdBootstrapStage.Ready, "SteamCMD is ready.").ConfigureAwait(false);
                return new SteamCmdBootstrapResult(executable, false);
            }

            string staging = paths.ResolveRootRelative("Runtime/.SteamCMD-" + Guid.NewGuid().ToString("N"));
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, staging);
            Directory.CreateDirectory(staging);
            try
            {
                string archive = Path.Combine(staging, "steamcmd.zip");
                await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await downloader.DownloadAsync(
                        OfficialArchiveUri,
                        output,
                        MaximumArchiveBytes,
                        (downloaded, total, token) => Report(progress, SteamCmdBootstrapStage.Downloading,
                            "Downloading SteamCMD from Valve.", downloaded, total),
                        cancellationToken).ConfigureAwait(false);
                }

                await Report(progress, SteamCmdBootstrapStage.Extracting, "Extracting SteamCMD.").ConfigureAwait(false);
                string staged = Path.Combine(staging, "steamcmd.exe");
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // The official archive holds the one executable and nothing else.
                    if (zip.Entries.Count != 1
                        || !string.Equals(zip.Entries[0].FullName, "steamcmd.exe", StringComparison.OrdinalIgnoreCase)
                        || zip.Entries[0].Length is <= 0 or > MaximumExecutableBytes)
                    {
                        throw new InvalidDataException("The SteamCMD archive does not hold exactly steamcmd.exe.");
                    }
                    zip.Entries[0].ExtractToFile(staged);
                }

                await Report(progress, SteamCmdBootstrapStage.Validating, "Checking SteamCMD's signature.").ConfigureAwait(false);
                verifier.Verify(staged);

                await Report(progress, SteamCmdBootstrapStage.Publishing, "Installing SteamCMD.").ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, executable);
                File.Move(staged, executable);
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }

            await Report(progress, SteamCmdBootstrapStage.Ready, "SteamCMD is ready.").ConfigureAwait(false);
            return new SteamCmdBootstrapResult(executable, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static Task Report(
        Func<SteamCmdBootstrapProgress, Task>? progress,
        SteamCmdBootstrapStage stage,
        string message,
        long? downloaded = null,
        long? total = null) =>
        progress?.Invoke(new SteamCmdBootstrapProgress(stage, message, downloaded, total)) ?? Task.CompletedTask;
}
