using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Activity;
using Peldedex.Core.Paths;
using Peldedex.Core.Power;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.HostPower;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// The host side of wake-through-the-Portal for Peldedex Waker: the pairing this PC holds, its status at the
/// Remote Portal, and the notice the PC gives the Portal when it goes to sleep.
/// </summary>
internal sealed partial class WakeRelayCoordinator
{
    /// <summary>
    /// The shape at Peldedex.Service(.exe)'s side: only the random identifier and the key's hash live
    /// here - the key itself exists only in the pairing string and Waker's own file.
    /// </summary>
    internal sealed record Document
    (
        int SchemaVersion,
        string WakeId,
        string KeyHashSha256,
        DateTimeOffset PairedAtUtc,
        bool DiscordWakeIncluded
    );

    /// <summary>The "who asked" records already shown to the administrator, so the same request never files twice.</summary>
    private sealed record RecordedWakeRequests
    (
        int SchemaVersion,
        IReadOnlyList<string> Ids
    );

    private readonly PeldedexPaths _paths;
    private readonly IRemotePortalConfigurationStore _configurationStore;
    private readonly RemotePortalStateStore _stateStore;
    private readonly RemotePortalSecretStore _secretStore;
    private readonly IRemotePortalClient _client;
    private Func<bool, CancellationToken, Task<(string Url, string Token)?>>? _discordAccess;
    private readonly IWakeAdapterReader _adapter;
    private readonly INetworkWakeReader _networkWake;
    private readonly TimeProvider _time;
    private readonly ILogger<WakeRelayCoordinator> _logger;
    private readonly PeldedexActivityRecorder? _activityRecorder;
    private DateTimeOffset? _wakeRequestsCheckedAtUtc;
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Random bytes for the new identifier and key; exists to be replaced in tests.</summary>
    internal Func<int, byte[]> RandomBytes { get; init; } = RandomNumberGenerator.GetBytes;

    /// <summary>The lowest Remote Portal version whose public interface has the wake endpoints.</summary>
    internal static readonly Version MinimumPortalVersion = new(1, 0, 54);

    /// <summary>
    /// The step numbers reported in CreatePairingAsync are 1 to 5 and follow this list's order.
    /// Reordering the list changes what each reported number means.
    /// </summary>
    internal static readonly ProgressedChange PairingChange = new(
        "Setting up wake through Peldedex Waker",
        ["Check the Remote Portal", "Read this PC's network adapter", "Make the wake key",
            "Tell the Remote Portal", "Save"],
        "wake-relay",
        PeldedexActivityOperation.RemotePortal,
        "Wake through Peldedex Waker",
        "A new pairing string was made for Peldedex Waker.");

    /// <summary>
    /// Reported as steps 1 and 2 by RemovePairingAsync, in this order.
    /// </summary>
    internal static readonly ProgressedChange RemoveChange = new(
        "Turning off wake through Peldedex Waker",
        ["Tell the Remote Portal", "Save"],
        "wake-relay",
        PeldedexActivityOperation.RemotePortal,
        "Wake through Peldedex Waker",
        "Wake through Peldedex Waker was turned off.");

    /// <summary>How often the wake requests held by the Portal are looked at.</summary>
    internal static readonly TimeSpan WakeRequestCheckInterval = TimeSpan.FromMinutes(2);

    /// <summary>How far back the wake requests are looked at.</summary>
    internal static readonly TimeSpan WakeRequestMaximumAge = TimeSpan.FromDays(2);

    public WakeRelayCoordinator(
        PeldedexPaths paths,
        IRemotePortalConfigurationStore configurationStore,
        RemotePortalStateStore stateStore,
        RemotePortalSecretStore secretStore,
        IRemotePortalClient client,
        IWakeAdapterReader adapter,
        INetworkWakeReader networkWake,
        TimeProvider time,
        ILogger<WakeRelayCoordinator> logger,
        HostSleepScheduler? scheduler = null,
        PeldedexActivityRecorder? activityRecorder = null)
    {
        _activityRecorder = activityRecorder;
        _paths = paths;
        _configurationStore = configurationStore;
        _stateStore = stateStore;
        _secretStore = secretStore;
        _client = client;
        _adapter = adapter;
        _networkWake = networkWake;
        _time = time;
        _logger = logger;

        // Tell the Portal before Windows actually suspends this PC.
        scheduler?.SetSleepHook(NotifySleepingAsync);
    }

    /// <summary>Lets the coordinator ask Discord for the same details !command pairing uses.</summary>
    internal void SetDiscordAccess(Func<bool, CancellationToken, Task<(string Url, string Token)?>> access)
    {
        // SetDiscordAccess may run on a different thread from the status and pairing calls. Those
        // calls read the field with Volatile.Read.
        Volatile.Write(ref _discordAccess, access);
    }

    /// <summary>Where Peldedex.Service.exe keeps its copy of the pairing.</summary>
    internal string DocumentPath => DocumentPathFor(_paths);

    /// <summary>The pairing document's path for a given Peldedex data set.</summary>
    private static string DocumentPathFor(PeldedexPaths paths)
    {
        return Path.Combine(paths.ConfigDirectory, "wake-relay.json");
    }

    /// <summary>Whether a wake pairing exists, for the installer deciding to clean up.</summary>
    internal static bool PairingFileExists(PeldedexPaths paths)
    {
        // This is static, so the installer can check for a pairing without building the
        // coordinator and its stores.
        return File.Exists(DocumentPathFor(paths));
    }

    /// <summary>Whether a Remote Portal version has the wake interface (one unreadable version does not).</summary>
    internal static bool PortalSupportsWake(string? portalVersion)
    {
        // A null or unparsable version counts as no wake support. "1.0.54" passes and "1.0.53"
        // does not. "1" alone fails to parse, so it also counts as unsupported.
        return Version.TryParse(portalVersion, out var version) && version >= MinimumPortalVersion;
    }

    /// <summary>
    /// "Going to sleep", sent by the host runtime when a planned sleep nears. Bounded by the portal
    /// client's own timeouts.
    /// </summary>
    internal async Task NotifySleepingAsync(HostSleepReason reason, DateTimeOffset? wakeAtUtc, CancellationToken cancellationToken)
    {
        var portal = await ReadPortalAsync(cancellationToken).ConfigureAwait(false);
        // With no Portal set up, or one below MinimumPortalVersion, there is nothing to tell.
        // Errors from the post itself go to the caller.
        if (portal is null || !portal.SupportsWake)
        {
            return;
        }

        await _client.PostHostNoticeAsync(
            portal.Configuration, portal.ApiKey,
            new RemotePortalHostNotice { Type = "power", State = "sleeping", Reason = reason.ToString(), WakeAt = wakeAtUtc },
            cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Told the Remote Portal this PC is going to sleep ({Reason})", reason);
    }

    /// <summary>
    /// Makes the next check consider the whole two-day window again. Called when the pairing changes, so a
    /// freshly paired PC still learns about a wake made earlier - nothing new being made does not mean nothing
    /// was missed while it was away.
    /// </summary>
    internal void ForgetWakeRequestCheck()
    {
        _wakeRequestsCheckedAtUtc = null;
    }

    /// <summary>Where the "who asked" records already shown stay, in the Portal's own data folder.</summary>
    internal string WakeRequestsRecordedPath => Path.Combine(_paths.RemotePortalStateDirectory, "wake-requests-recorded.json");

    /// <summary>
    /// Each text field goes through Bounded, so blank text becomes null. A packet count outside 0
    /// to 99 is pinned to the nearest end, for example -3 becomes 0 and 250 becomes 99.
    /// </summary>
    private static RemotePortalWakeRequest Bound(RemotePortalWakeRequest request) => request with
    {
        By = Bounded(request.By, 64),
        ServerName = Bounded(request.ServerName, 80),
        Error = Bounded(request.Error, 200),
        WakerName = Bounded(request.WakerName, 40),
        Packets = Math.Clamp(request.Packets, 0, 99),
    };

    /// <summary>
    /// The pairing area's status. A broken or partial file reads as no pairing rather than an error, so
    /// the administrator can always make a new pairing to fix it.
    /// </summary>
    public async Task<WakeRelayStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Status, create and remove share one gate, so a status read never sees a document another
        // call is replacing.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            return await BuildStatusAsync(document, askPortal: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Makes a new pairing: the random identifier and key, the adapter they wake, the wake link of
    /// the connected Remote Portal, and the pairing string. The Portal is told the switch is now on
    /// before this returns, so "paired" never means a pairing the Portal has not taken.
    /// </summary>
    public async Task<WakePairingResult> CreatePairingAsync(
        bool includeDiscord, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        // The wait sits outside the try, so a wait cancelled before the gate is taken never
        // releases a gate it does not hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // This tracks the step in progress for the failure log below. It is set before each
        // stage's work starts, so the log names the stage that threw.
        var step = PairingChange.Steps[0];
        string? portalVersion = null;
        bool? portalConnected = null;
        try
        {
            steps?.Report(1, PairingChange.Steps[0]);
            var portal = await ReadPortalAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Connect this PC to a Remote Portal first: waking it from away goes through the Portal.");
            portalVersion = portal.Version;
            portalConnected = portal.Connected;
            if (!portal.SupportsWake)
            {
                throw new InvalidOperationException(
                    $"The Remote Portal must be version {MinimumPortalVersion} or later to wake this PC. Update the Portal first.");
            }

            step = PairingChange.Steps[1];
            steps?.Report(2, PairingChange.Steps[1]);
            // The adapter is read before any key is made or the Portal is told, so a PC without a
            // usable adapter fails before anything changes.
            var adapter = _adapter.Read()
                ?? throw new InvalidOperationException(
                    "Peldedex could not find this PC's network adapter, so it has no address to give Peldedex Waker.");

            WakePairingString.Discord? discord = null;
            if (includeDiscord)
            {
                // The delegate is read once into a local, so the null check and the call use the
                // same delegate even if SetDiscordAccess runs meanwhile.
                var access = Volatile.Read(ref _discordAccess);
                var values = access is null ? null : await access(true, cancellationToken).ConfigureAwait(false);
                // A missing answer and a blank token are both refused. The URL is passed on as
                // given.
                if (values is not { } message || string.IsNullOrWhiteSpace(message.Token))
                {
                    throw new InvalidOperationException(
                        "Set up the Discord bot and its command channel first, or leave the Discord !wake switch off.");
                }

                // The single token is wrapped in a one-element list, which is the shape the
                // pairing string takes.
                discord = new WakePairingString.Discord(message.Url, [message.Token]);
            }

            step = PairingChange.Steps[2];
            steps?.Report(3, PairingChange.Steps[2]);
            // 16 random bytes become 32 lowercase hex characters, the length ReadDocumentAsync
            // checks for.
            var wakeId = Convert.ToHexString(RandomBytes(16)).ToLowerInvariant();
            var key = WakePairingString.Base64Url(RandomBytes(32));
            // The hash is taken over the ASCII text of the key string, not over the 32 random
            // bytes, and written as lowercase hex. The Portal can check a presented key the same
            // way. SHA-256 gives 32 bytes, which is 64 hex characters, the length
            // ReadDocumentAsync requires.
            var keyHash = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(key))).ToLowerInvariant();

            // Tell the Portal first. If it refuses, no string is handed over - a string the Portal does
            // not serve is worse than none.
            step = PairingChange.Steps[3];
            steps?.Report(4, PairingChange.Steps[3]);
            // This call must come before the document is written. If it throws, nothing is saved
            // and no string is returned, so any earlier pairing file stays as it was.
            await _client.PostHostNoticeAsync(
                portal.Configuration, portal.ApiKey,
                new RemotePortalHostNotice { Type = "wake-pairing", Enabled = true, WakeId = wakeId, KeyHash = keyHash },
                cancellationToken).ConfigureAwait(false);

            step = PairingChange.Steps[4];
            steps?.Report(5, PairingChange.Steps[4]);
            var document = new Document(1, wakeId, keyHash, _time.GetUtcNow(), discord is not null);
            // The config folder may not exist before the first pairing. Creating a folder that
            // already exists changes nothing.
            Directory.CreateDirectory(_paths.ConfigDirectory);
            await _json.WriteAsync(DocumentPath, document, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("A new wake pairing was made for Peldedex Waker (Discord !wake included: {Discord})", discord is not null);

            var pairingString = WakePairingString.Encode(new WakePairingString.Content(
                WakePairingString.WakeUrl(portal.Configuration.PortalUrl, wakeId),
                key,
                adapter.HardwareAddress,
                HostPcName.Current,
                discord));
            // The Portal is asked again, so the returned status shows whether it now holds this
            // wake id.
            var status = await BuildStatusAsync(document, askPortal: true, cancellationToken).ConfigureAwait(false);

            return new WakePairingResult(pairingString, status);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The step that failed and its cause go to the diagnostics log; the exception itself is passed on.
            _logger.LogWarning(
                "Making a wake pairing failed at \"{Step}\" ({ExceptionType}; transport {Transport}; Portal version known here {PortalVersion}; Portal connected {PortalConnected}): {Reason}",
                step,
                exception.GetType().Name,
                RemotePortalTransportDiagnostics.Classify(exception),
                portalVersion ?? "none",
                portalConnected?.ToString() ?? "unknown",
                exception.Message);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the pairing. The Portal is told first and its own failure is only logged - the switch is
    /// "off" if the pairing is gone here, and a dead Portal must never leave this PC able to do nothing
    /// about it.
    /// </summary>
    public async Task<WakeRelayStatus> RemovePairingAsync(CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            steps?.Report(1, RemoveChange.Steps[0]);
            var portal = await ReadPortalAsync(cancellationToken).ConfigureAwait(false);
            if (portal is not null && portal.SupportsWake)
            {
                try
                {
                    // Only failures other than cancellation are swallowed here. A cancellation
                    // leaves the pairing file in place.
                    await _client.PostHostNoticeAsync(
                        portal.Configuration, portal.ApiKey,
                        new RemotePortalHostNotice { Type = "wake-pairing", Enabled = false },
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning("The Remote Portal could not be told the wake pairing was removed ({ExceptionType})", exception.GetType().Name);
                }
            }

            steps?.Report(2, RemoveChange.Steps[1]);
            // Removing when no file exists is not an error, so turning the switch off twice gives
            // the same result.
            if (File.Exists(DocumentPath))
            {
                File.Delete(DocumentPath);
            }

            _logger.LogInformation("The wake pairing for Peldedex Waker was removed");
            // With no document the status would not ask the Portal anyway. Passing false states
            // that plainly.
            return await BuildStatusAsync(null, askPortal: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The configuration, key, and learned version together; null when the Portal is not set up at all.</summary>
    private sealed record Portal
    (
        RemotePortalConfiguration Configuration,
        string ApiKey,
        string? Version,
        bool Connected
    )
    {
        public bool SupportsWake => PortalSupportsWake(Version);
    }

    private async Task<Portal?> ReadPortalAsync(CancellationToken cancellationToken)
    {
        var configuration = await _configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // Any of these gaps returns null: the Portal switched off, no URL, or no API key. A null
        // here means not set up, not a failure.
        if (!configuration.Enabled || string.IsNullOrWhiteSpace(configuration.PortalUrl))
        {
            return null;
        }

        var apiKey = await _secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        // The version learned before this check, from the portal's own answer to the monitoring test;
        // stale until the next test.
        var snapshot = await _stateStore.GetAsync(_time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        // The version and connection come from the stored snapshot, so a Portal updated since the
        // last test still reads as its old version.
        return new Portal(configuration, apiKey, snapshot.PortalVersion, snapshot.ConnectionState == RemotePortalConnectionState.Connected);
    }

    /// <summary>The document, or null when there is none or it cannot be read.</summary>
    private async Task<Document?> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(DocumentPath))
        {
            return null;
        }

        try
        {
            var document = await _json.ReadAsync<Document?>(DocumentPath, cancellationToken).ConfigureAwait(false);
            // Only a document matching what CreatePairingAsync writes counts: schema 1, a
            // 32-character id (16 random bytes in hex) and a 64-character hash. Anything else
            // reads as no pairing, so the administrator can always pair again over it.
            return document?.SchemaVersion is 1
                && document.WakeId is { Length: 32 }
                && document.KeyHashSha256 is { Length: 64 }
                    ? document
                    : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private async Task<WakeRelayStatus> BuildStatusAsync(Document? document, bool askPortal, CancellationToken cancellationToken)
    {
        var portal = await ReadPortalAsync(cancellationToken).ConfigureAwait(false);
        var adapter = _adapter.Read();
        // A null adapter passes null through to the network wake reader.
        var networkWake = await _networkWake.ReadAsync(adapter?.Item2, cancellationToken).ConfigureAwait(false);
        var discordWakeConfigured = false;
        try
        {
            var access = Volatile.Read(ref _discordAccess);
            // Only whether details exist matters here. The details themselves are not used.
            discordWakeConfigured = access is not null && (await access(false, cancellationToken).ConfigureAwait(false)) is not null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The wake status area must not fail because Discord's settings file is unavailable mid-edit.
            _logger.LogDebug("Wake status could not read Discord settings ({ExceptionType})", exception.GetType().Name);
        }

        RemotePortalHostNoticeResponse? notice = null;
        string? portalAttention = null;
        // The Portal is asked only when this PC holds a document. With no document the notice
        // stays null, so PairedWithThisPeldedex is false.
        if (askPortal && document is not null && portal is not null && portal.SupportsWake)
        {
            try
            {
                notice = await _client.PostHostNoticeAsync(
                    portal.Configuration, portal.ApiKey, new RemotePortalHostNotice { Type = "wake-status" },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                portalAttention = "The Remote Portal could not be reached just now.";
                _logger.LogDebug("Wake status could not ask the Remote Portal ({ExceptionType})", exception.GetType().Name);
            }
        }

        // Matched by the Portal's own answer: only the identifier it holds for this PC counts.
        var pairedWithThisPeldedex = notice?.Paired is true
            && string.Equals(notice.WakeId, document?.WakeId, StringComparison.Ordinal);

        return new WakeRelayStatus(
            Paired: document is not null,
            PairedAtUtc: document?.PairedAtUtc,
            PortalConnected: portal?.Connected ?? false,
            PortalSupportsWake: portal?.SupportsWake ?? false,
            PortalVersion: portal?.Version,
            PortalHasPairing: pairedWithThisPeldedex,
            WakerName: string.IsNullOrWhiteSpace(notice?.WakerName) ? null : notice!.WakerName,
            WakerLastHeardSeconds: notice?.WakerAgeSeconds,
            AdapterName: adapter?.Name,
            HardwareAddress: adapter?.HardwareAddress,
            AdapterIsWireless: adapter?.IsWireless ?? false,
            NetworkWake: networkWake,
            DiscordWakeIncluded: document?.DiscordWakeIncluded ?? false,
            DiscordWakeAvailable: discordWakeConfigured,
            Problem: portalAttention);
    }

    internal static string? Bounded(string? value, int maximum)
    {
        // Null, empty and whitespace-only values all become null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Control characters are removed first, then the text is trimmed, then it is cut. For
        // example "\tHello\n" with a maximum of 3 becomes "Hello", then "Hel". Text made only of
        // control characters that are not whitespace comes back as an empty string.
        var clean = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return clean.Length <= maximum ? clean : clean[..maximum];
    }
}
