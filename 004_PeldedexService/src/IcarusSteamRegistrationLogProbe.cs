/*
 * Reads the Icarus dedicated server's log under the portable root and classifies what it shows
 * about Steam server registration for one process run. InspectAsync first rejects a log whose
 * existence, link attribute, size or timestamps don't fit the run. It then scans every line,
 * keeping the last registration result and three sticky flags for API initialization, the
 * listening socket and the empty-server start. A result of 1 wins, and failing that all three
 * flags together give GameListenerReady. With no result line the answer is Missing, and anything
 * else, including I/O or decoding failures, is Ambiguous.
 */
using System.Text;
using System.Text.RegularExpressions;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal sealed partial class IcarusSteamRegistrationLogProbe
{
    /// <summary>
    /// Throws on malformed bytes instead of substituting replacement characters, so a corrupt or
    /// binary log raises DecoderFallbackException, which the catch below maps to Ambiguous.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private readonly PeldedexPaths _paths;

    public IcarusSteamRegistrationLogProbe(PeldedexPaths paths) => _paths = paths;

    public async Task<IcarusRegistrationLogEvidence> InspectAsync(IcarusProcessRunIdentity identity, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var path = _paths.ResolveRootRelative(
                           "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Logs/Icarus.log");
        try
        {
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, path);
            var info = new FileInfo(path);
            // Keeps a log left over from an earlier run from counting as evidence: with a process
            // start of 12:00:00, a file created or last written before 11:59:55 is rejected, and
            // so is one whose creation time is more than a minute ahead of now.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length <= 0
                || info.CreationTimeUtc < identity.ProcessStartedAtUtc.UtcDateTime.AddSeconds(-5)
                || info.CreationTimeUtc > DateTime.UtcNow.AddMinutes(1)
                || info.LastWriteTimeUtc < identity.ProcessStartedAtUtc.UtcDateTime.AddSeconds(-5))
            {
                return IcarusRegistrationLogEvidence.Ambiguous;
            }
            // ReadWrite and Delete sharing let the running server keep writing to the log, or
            // remove it, while it is being scanned.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var reader = new StreamReader(stream, StrictUtf8, detectEncodingFromByteOrderMarks: false, bufferSize: 64 * 1024, leaveOpen: false);
            string? latestRegistration = null;
            var steamApiInitialized = false;
            var listening = false;
            var startupComplete = false;
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Later matches overwrite earlier ones, so a 0 followed by a 1 counts as success
                // and a 1 followed by a 0 does not.
                var registration = RegistrationResultRegex().Match(line);
                if (registration.Success)
                    latestRegistration = registration.Groups["result"].Value;
                // Each flag uses |= so it stays true once its line has been seen anywhere in the
                // file, in any order relative to the others.
                steamApiInitialized |= SteamGameServerApiInitializedRegex().IsMatch(line);
                listening |= IcarusListenerRegex().IsMatch(line);
                startupComplete |= IcarusStartupCompleteRegex().IsMatch(line);
            }
            if (string.Equals(latestRegistration, "1", StringComparison.Ordinal))
                return IcarusRegistrationLogEvidence.ExplicitSuccess;
            if (steamApiInitialized && listening && startupComplete)
                return IcarusRegistrationLogEvidence.GameListenerReady;
            return latestRegistration is null ? IcarusRegistrationLogEvidence.Missing : IcarusRegistrationLogEvidence.Ambiguous;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DecoderFallbackException or InvalidDataException)
        {
            return IcarusRegistrationLogEvidence.Ambiguous;
        }
    }

    // The probe combines the initialization marker, the game socket, and an
    // empty-server start rather than treating any one line as the whole
    // lifecycle.
    [GeneratedRegex(@"Game Server API initialized\s+1\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamGameServerApiInitializedRegex();
    [GeneratedRegex(@"IpNetDriver\s+listening\s+on\s+port\s+\d+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusListenerRegex();
    [GeneratedRegex(@"LogIcarusGameModeSurvival:\s+Verbose:\s+OnServerStartedEmpty\(\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IcarusStartupCompleteRegex();

    // Only the explicit registration result counts as proof of success.
    [GeneratedRegex(@"FOnlineAsyncTaskSteamCreateServer\s+bWasSuccessful:\s*(?<result>[01])\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RegistrationResultRegex();
}
