/*
 * Updates a remote portal from a signed package bundled with the service, through three stages
 * that share state held in the state store. ObserveAsync records what an authenticated bridge
 * response advertises: updater protocol, endpoint, signing key id and portal version. CheckAsync
 * verifies the bundled package and decides whether it is a compatible upgrade. InstallAsync
 * verifies it again, uploads it through the portal client and confirms the new version with a
 * ping. ProjectStatus combines the stored state with the current connection to set CanCheck and
 * CanUpdate. An interlocked flag lets at most one check or install run at a time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldedex.Service;

/// <summary>
/// Only the two approval fields and the operation flag live in memory. Everything else is read from
/// and written to the state store, so an approval does not survive a new instance, while phases and
/// versions do.
/// </summary>
internal sealed class RemotePortalUpdateCoordinator : IRemotePortalUpdateCoordinator
{
    /// <summary>
    /// How long an observed capability counts as current. ProjectStatus withholds CanCheck once the
    /// last observation is older than this.
    /// </summary>
    private static readonly TimeSpan CapabilityFreshness = TimeSpan.FromMinutes(15);
    private readonly RemotePortalUpdateStateStore _stateStore;
    private readonly IRemotePortalUpdatePackageSource _packageSource;
    private readonly IRemotePortalUpdateTrust _trust;
    private readonly IRemotePortalClient _portalClient;
    private readonly TimeProvider _timeProvider;
    private readonly Version _managerVersion;
    private readonly ILogger<RemotePortalUpdateCoordinator> _logger;
    /// <summary>
    /// Holds 0 when idle and 1 while a check or install runs. It is changed only through
    /// Interlocked in BeginOperation and EndOperation, and read with Volatile in ProjectStatus.
    /// </summary>
    private int _operationInProgress;
    /// <summary>
    /// SHA-256 of the package that CheckAsync found to be an available, compatible upgrade.
    /// ProjectStatus requires a 64-character value before it allows an update, and InstallAsync
    /// requires the package it reads again to hash to this same value.
    /// </summary>
    private string? _approvedPackageSha256;
    /// <summary>
    /// Version that CheckAsync approved along with the hash. ProjectStatus compares it with the
    /// stored AvailableVersion, so after a restart, when both fields are null, a stored Available
    /// phase stays unusable until a new check runs.
    /// </summary>
    private string? _approvedPackageVersion;
    /// <summary>
    /// Used both as the InstallAsync rejection when the bridge is not connected and as the status
    /// detail that ProjectStatus shows for an Available update while disconnected.
    /// </summary>
    private const string DisconnectedUpdateDetail =
        "The Remote Portal bridge is not connected, so its update cannot start. Wait for Connected, or use Save & Test, then retry the Portal update. Nothing was uploaded; no game server was stopped.";

    /// <summary>
    /// Takes the manager version from the executing assembly, cut to three components, and falls
    /// back to "0.0.0" when the assembly has no version. The internal constructor then validates
    /// it.
    /// </summary>
    public RemotePortalUpdateCoordinator(
        RemotePortalUpdateStateStore stateStore,
        IRemotePortalUpdatePackageSource packageSource,
        IRemotePortalUpdateTrust trust,
        IRemotePortalClient portalClient,
        TimeProvider timeProvider,
        ILogger<RemotePortalUpdateCoordinator>? logger = null)
        : this(stateStore, packageSource, trust, portalClient, timeProvider,
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
            logger)
    {
    }

    /// <summary>
    /// Rejects null dependencies right away. The manager version goes through the same strict
    /// three-part parser used for portal versions, so an invalid value throws InvalidDataException
    /// here rather than at ping time.
    /// </summary>
    internal RemotePortalUpdateCoordinator(
        RemotePortalUpdateStateStore stateStore,
        IRemotePortalUpdatePackageSource packageSource,
        IRemotePortalUpdateTrust trust,
        IRemotePortalClient portalClient,
        TimeProvider timeProvider,
        string managerVersion,
        ILogger<RemotePortalUpdateCoordinator>? logger = null)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _packageSource = packageSource ?? throw new ArgumentNullException(nameof(packageSource));
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
        _portalClient = portalClient ?? throw new ArgumentNullException(nameof(portalClient));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Parsed once and sent as a three-part string in the post-install ping request.
        _managerVersion = ParseVersion(managerVersion, "manager version");
        _logger = logger ?? NullLogger<RemotePortalUpdateCoordinator>.Instance;
    }

    /// <summary>
    /// Exposes whether a publisher key is configured. Without one, ObserveAsync records Unsupported
    /// and package validation refuses to run.
    /// </summary>
    internal bool HasPublisherTrust => _trust.IsConfigured;

    /// <summary>
    /// Records one bridge response as persisted update state, choosing from three outcomes.
    /// Unsupported is recorded when the updater is not advertised exactly, and also when it is
    /// advertised but signed by a key other than the configured one. Otherwise the state is Ready,
    /// or an earlier settled result is kept. It is also called by InstallAsync after the
    /// post-install ping.
    /// </summary>
    public async Task ObserveAsync(
        RemotePortalConfiguration configuration,
        RemotePortalBridgeResponse response,
        CancellationToken cancellationToken)
    {
        // The configuration is replaced by its normalized form, so the URL and site id stored
        // below match what ProjectStatus compares against later.
        configuration = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        ArgumentNullException.ThrowIfNull(response);
        var observedAt = _timeProvider.GetUtcNow();
        var current = await _stateStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // The updater counts as advertised only if all three conditions hold: the exact protocol
        // name is in the capability list, the endpoint is exactly this relative path, and the
        // signing key id is exactly 64 lowercase hex characters. Uppercase hex or an extra slash
        // makes the portal Unsupported.
        var advertised = response.PortalCapabilities.Contains(
                "peldedex-portal-update-v1", StringComparer.Ordinal)
            && string.Equals(
                response.PortalUpdateEndpoint,
                "api/portal-update.php",
                StringComparison.Ordinal)
            && IsLowerHex(response.PortalUpdateSigningKeyId, 64);
        // An unparseable portal version is stored as an empty string. TryParseVersion then fails
        // in ProjectStatus, which keeps CanCheck false.
        var portalVersion = NormalizeVersion(response.PortalVersion);

        RemotePortalUpdatePersistentState next;
        if (!advertised)
        {
            // Approval is dropped because a portal without the updater can never take the approved
            // package. The state is also built from scratch, which leaves AdvertisedProtocol unset
            // and clears AvailableVersion and any earlier check times.
            ClearApprovedPackage();
            next = new RemotePortalUpdatePersistentState
            {
                Phase = RemotePortalUpdatePhase.Unsupported,
                CurrentVersion = portalVersion,
                ObservedPortalUrl = configuration.PortalUrl,
                ObservedSiteId = configuration.SiteId,
                LastObservedAtUtc = observedAt,
                Detail = "This Remote Portal does not advertise Peldedex's supported native updater. Portal 1.0.8 remains compatible and is updated manually.",
            };
        }
        else if (!_trust.IsConfigured
                 || !string.Equals(response.PortalUpdateSigningKeyId, _trust.SigningKeyId, StringComparison.Ordinal))
        {
            // The portal advertises the updater, but this build has no key or a different one. The
            // advertised values are stored anyway, so the detail can explain the lock, and
            // ProjectStatus still refuses because the key ids differ.
            ClearApprovedPackage();
            next = new RemotePortalUpdatePersistentState
            {
                Phase = RemotePortalUpdatePhase.Unsupported,
                CurrentVersion = portalVersion,
                AdvertisedProtocol = "peldedex-portal-update-v1",
                AdvertisedEndpoint = response.PortalUpdateEndpoint,
                AdvertisedSigningKeyId = response.PortalUpdateSigningKeyId,
                ObservedPortalUrl = configuration.PortalUrl,
                ObservedSiteId = configuration.SiteId,
                LastObservedAtUtc = observedAt,
                Detail = "Native Portal updating is locked until this Peldedex build contains the matching offline publisher public key.",
            };
        }
        else
        {
            // An earlier check or install result is kept only when nothing relevant changed and
            // the phase is a settled outcome. Nothing relevant changed means the same version,
            // signing key, URL (compared without regard to case) and site. A phase such as
            // Checking or Installing is not kept, because it would otherwise stay stuck, so it
            // resets to Ready.
            var preserveOutcome = string.Equals(current.CurrentVersion, portalVersion, StringComparison.Ordinal)
                && string.Equals(current.AdvertisedSigningKeyId, response.PortalUpdateSigningKeyId, StringComparison.Ordinal)
                && string.Equals(current.ObservedPortalUrl, configuration.PortalUrl, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.ObservedSiteId, configuration.SiteId, StringComparison.Ordinal)
                && current.Phase is RemotePortalUpdatePhase.Current
                    or RemotePortalUpdatePhase.Available
                    or RemotePortalUpdatePhase.Succeeded
                    or RemotePortalUpdatePhase.Failed;
            // A changed portal, key or version invalidates what CheckAsync approved. The operator
            // has to check again before the install gate opens.
            if (!preserveOutcome)
                ClearApprovedPackage();
            // Starts from the current record, so LastCheckedAtUtc and LastCompletedAtUtc carry
            // over. Progress is always cleared because an observation is never in the middle of an
            // operation.
            next = current with
            {
                Phase = preserveOutcome ? current.Phase : RemotePortalUpdatePhase.Ready,
                CurrentVersion = portalVersion,
                AvailableVersion = preserveOutcome ? current.AvailableVersion : null,
                AdvertisedProtocol = "peldedex-portal-update-v1",
                AdvertisedEndpoint = response.PortalUpdateEndpoint,
                AdvertisedSigningKeyId = response.PortalUpdateSigningKeyId,
                ObservedPortalUrl = configuration.PortalUrl,
                ObservedSiteId = configuration.SiteId,
                LastObservedAtUtc = observedAt,
                ProgressPercent = null,
                Detail = preserveOutcome
                    ? current.Detail
                    : "The authenticated Portal advertises the exact supported native updater. Check the bundled signed Portal package.",
            };
        }

        // Uses the caller's token. If it is cancelled, the previous state stays in the store
        // unchanged.
        await _stateStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the stored state and projects it. Nothing is written, and the operation flag is not
    /// taken.
    /// </summary>
    public async Task<RemotePortalUpdateStatus> GetStatusAsync(
        RemotePortalConfiguration configuration,
        RemotePortalConnectionState connectionState,
        bool hasUsableApiKey,
        CancellationToken cancellationToken)
    {
        var state = await _stateStore.GetAsync(cancellationToken).ConfigureAwait(false);
        return ProjectStatus(state, configuration, connectionState, hasUsableApiKey);
    }

    /// <summary>
    /// Verifies the bundled package against the installed version and records Available, Current or
    /// Failed. When the result is Available, it approves that exact package in memory for a later
    /// install.
    /// </summary>
    public async Task<RemotePortalUpdateStatus> CheckAsync(
        RemotePortalConfiguration configuration,
        RemotePortalConnectionState connectionState,
        bool hasUsableApiKey,
        CancellationToken cancellationToken)
    {
        var initial = await GetStatusAsync(configuration, connectionState, hasUsableApiKey, cancellationToken)
            .ConfigureAwait(false);
        // The projected detail becomes the exception message, so the caller sees the same reason
        // the status would show.
        if (!initial.CanCheck)
            throw new InvalidOperationException(initial.Detail);

        // A concurrent check or install makes this throw before any state is written. The finally
        // block below releases the flag on every exit path from the try.
        BeginOperation();
        try
        {
            var now = _timeProvider.GetUtcNow();
            var state = await _stateStore.GetAsync(cancellationToken).ConfigureAwait(false);
            // A Checking phase at 5% is shown while the package is read and hashed. Progress saves
            // use the caller's token.
            await SaveProgressAsync(state with
            {
                Phase = RemotePortalUpdatePhase.Checking,
                ProgressPercent = 5,
                Detail = "Verifying the bundled signed Remote Portal update…",
            }, cancellationToken).ConfigureAwait(false);

            RemotePortalUpdatePersistentState next;
            try
            {
                // Throws InvalidOperationException or InvalidDataException on any identity,
                // length, hash or manifest mismatch. The general catch below turns these into a
                // Failed state.
                var validatedPackage = await LoadAndValidateBundledPackageAsync(cancellationToken)
                    .ConfigureAwait(false);
                var currentVersion = ParseVersion(state.CurrentVersion, "installed Portal version");
                var targetVersion = ParseVersion(validatedPackage.Manifest.Version, "bundled Portal version");
                // Example with a manifest range of 2.0.0 to 2.0.9. Installed 2.0.5 and bundled
                // 2.1.0 gives available and compatible, so Available. Installed 1.9.0 gives
                // Failed. Installed 2.1.0 gives Current with the "is current" detail. Installed
                // 2.2.0 gives Current with the no-downgrade detail.
                var available = targetVersion > currentVersion;
                // Compatibility matters only for an upgrade. An equal or older bundled version is
                // never treated as incompatible.
                var compatible = !available || IsCompatibleUpgrade(validatedPackage.Manifest, currentVersion);
                next = state with
                {
                    Phase = !compatible
                        ? RemotePortalUpdatePhase.Failed
                        : available ? RemotePortalUpdatePhase.Available : RemotePortalUpdatePhase.Current,
                    AvailableVersion = available && compatible
                        ? targetVersion.ToString(3) : null,
                    ProgressPercent = 100,
                    LastCheckedAtUtc = now,
                    LastCompletedAtUtc = now,
                    Detail = !compatible
                        ? $"Bundled signed Portal {targetVersion.ToString(3)} cannot update installed Portal {currentVersion.ToString(3)}. Use the Portal Update page with a compatible signed package."
                        : available
                        ? $"Bundled signed Portal {targetVersion.ToString(3)} is available for installed Portal {currentVersion.ToString(3)}."
                        : targetVersion == currentVersion
                            ? $"Remote Portal {currentVersion.ToString(3)} is current; bundled signed Portal {targetVersion.ToString(3)} is included with this Peldedex release."
                            : $"Remote Portal {currentVersion.ToString(3)} is newer than bundled signed Portal {targetVersion.ToString(3)}; no downgrade is offered.",
                };
                // The approval fields are set only after this save succeeds. If the save throws,
                // the catch clears approval, so memory never approves a state the store does not
                // hold.
                await _stateStore.SaveAsync(next, cancellationToken).ConfigureAwait(false);
                _approvedPackageSha256 = available && compatible ? validatedPackage.Sha256 : null;
                _approvedPackageVersion = available && compatible ? targetVersion.ToString(3) : null;
                EndOperation();
            }
            catch (OperationCanceledException)
            {
                // Cancellation saves an interrupted Failed state with CancellationToken.None,
                // because the caller's token is already cancelled and would abort the save. The
                // exception is then rethrown to the caller.
                ClearApprovedPackage();
                await _stateStore.SaveAsync(state with
                {
                    Phase = RemotePortalUpdatePhase.Failed,
                    AvailableVersion = null,
                    ProgressPercent = null,
                    LastCompletedAtUtc = _timeProvider.GetUtcNow(),
                    Detail = "The Remote Portal update check was interrupted. No package was installed and no game server was stopped.",
                }, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception)
            {
                // Other failures become a Failed state with a fixed message from SanitizeFailure,
                // so exception text is never persisted or shown. The status is returned instead of
                // throwing.
                ClearApprovedPackage();
                next = state with
                {
                    Phase = RemotePortalUpdatePhase.Failed,
                    AvailableVersion = null,
                    ProgressPercent = null,
                    LastCheckedAtUtc = now,
                    LastCompletedAtUtc = now,
                    Detail = SanitizeFailure(exception),
                };
                await _stateStore.SaveAsync(next, CancellationToken.None).ConfigureAwait(false);
                EndOperation();
            }

            // Projects using the caller's connection and key flags. The operation flag is already
            // released here, so CanCheck can be true again.
            return ProjectStatus(next, configuration, connectionState, hasUsableApiKey);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Installs the package CheckAsync approved, in this order: verify the package again, check
    /// ownership, upload, check the installer's answer, then ping. A failing step throws into the
    /// catch blocks, which record Failed. Before the upload, the messages say nothing was uploaded.
    /// After the upload starts, they say the result is unknown.
    /// </summary>
    public async Task<RemotePortalUpdateStatus> InstallAsync(
        RemotePortalConfiguration configuration,
        RemotePortalConnectionState connectionState,
        string apiKey,
        Func<CancellationToken, Task<bool>> ownerStillMatches,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ownerStillMatches);
        // The caller supplies the API key directly, so it counts as usable for this gate.
        // CanUpdate still needs a connected, fresh, in-scope state plus the in-memory approval.
        var initialStatus = await GetStatusAsync(configuration, connectionState, hasUsableApiKey: true, cancellationToken)
            .ConfigureAwait(false);
        // The message reflects the first reason that applies, in this order: disconnected bridge,
        // then a stale or out-of-scope capability, then a missing check.
        if (!initialStatus.CanUpdate || initialStatus.AvailableVersion is null)
        {
            throw new InvalidOperationException(
                connectionState != RemotePortalConnectionState.Connected
                    ? DisconnectedUpdateDetail
                    : !initialStatus.CanCheck
                        ? "The Remote Portal updater capability is unavailable or no longer current. Use Save & Test to reconnect, then check the bundled signed Portal update again. Nothing was uploaded; no game server was stopped."
                        : "Check the bundled signed Remote Portal update again before installing it. Nothing was uploaded; no game server was stopped.");
        }

        BeginOperation();
        try
        {
            var state = await _stateStore.GetAsync(cancellationToken).ConfigureAwait(false);
            var startedAt = _timeProvider.GetUtcNow();
            // Names the current step for the failure log only. It is updated just before each step
            // that can fail.
            string stage = "VerifyingPackage";
            // Set just before the upload call. From then on, failures are described as having an
            // unknown installed result rather than as nothing uploaded.
            var uploadMayHaveStarted = false;
            await SaveProgressAsync(state with
            {
                Phase = RemotePortalUpdatePhase.Installing,
                ProgressPercent = 5,
                Detail = "Rechecking the bundled signed Remote Portal package…",
            }, cancellationToken).ConfigureAwait(false);

            RemotePortalUpdatePersistentState completed;
            try
            {
                var validatedPackage = await LoadAndValidateBundledPackageAsync(cancellationToken)
                    .ConfigureAwait(false);
                var package = validatedPackage.Content;
                var manifest = validatedPackage.Manifest;
                // The manifest version must still equal the version in the status that passed the
                // gate. This rejects a package replaced between the gate and this read.
                if (!string.Equals(
                        manifest.Version,
                        initialStatus.AvailableVersion,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The bundled signed Portal version changed after the operator's check. Check again before installing.");
                }
                // The package read now must hash to the same value CheckAsync approved. This ties
                // the upload to the exact bytes the operator checked, not just to a matching
                // version.
                if (!string.Equals(validatedPackage.Sha256, _approvedPackageSha256, StringComparison.Ordinal)
                    || !string.Equals(manifest.Version, _approvedPackageVersion, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The bundled signed Portal package identity changed after the operator's check. Check again before installing.");
                }
                var currentVersion = ParseVersion(state.CurrentVersion, "installed Portal version");
                // The downgrade and compatibility range are checked again against the installed
                // version as it is stored now, not as it was during the check.
                if (ParseVersion(manifest.Version, "bundled Portal version") <= currentVersion
                    || !IsCompatibleUpgrade(manifest, currentVersion))
                {
                    throw new InvalidDataException(
                        "The bundled signed Portal package is a downgrade or is incompatible with the installed Portal version.");
                }
                await SaveProgressAsync(state with
                {
                    Phase = RemotePortalUpdatePhase.Installing,
                    ProgressPercent = 60,
                    Detail = "The exact bundled package hash, signature, and deployment manifest are verified.",
                }, cancellationToken).ConfigureAwait(false);
                stage = "CheckingOwner";
                // The caller's callback confirms that the configuration and credential still
                // belong to this operation. It runs after the slow verification and right before
                // anything is sent.
                if (!await ownerStillMatches(cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(
                        "Remote Portal configuration or credential ownership changed while the bundled package was being verified. Nothing was uploaded.");
                }
                await SaveProgressAsync(state with
                {
                    Phase = RemotePortalUpdatePhase.Installing,
                    ProgressPercent = 75,
                    Detail = "Uploading the verified package to the authenticated Portal installer…",
                }, cancellationToken).ConfigureAwait(false);

                stage = "Uploading";
                uploadMayHaveStarted = true;
                // Sends the signing key id, version and hash together with the bytes, so the
                // portal installer can check the same identity on its side.
                var installResponse = await _portalClient.InstallUpdateAsync(
                        configuration, apiKey, manifest.SigningKeyId, manifest.Version,
                        validatedPackage.Sha256, package, cancellationToken)
                    .ConfigureAwait(false);
                stage = "VerifyingInstallerResult";
                // All four conditions must hold: the installer's previous version equals the
                // stored current version, its installed version and hash equal the manifest's, and
                // no rollback is reported. If any fails, the upload is treated as not confirmed.
                if (!string.Equals(installResponse.PreviousVersion, state.CurrentVersion, StringComparison.Ordinal)
                    || !string.Equals(installResponse.InstalledVersion, manifest.Version, StringComparison.Ordinal)
                    || !string.Equals(installResponse.PackageSha256, validatedPackage.Sha256, StringComparison.Ordinal)
                    || installResponse.RolledBack)
                {
                    throw new InvalidDataException("The Portal installer result does not match the verified package identity.");
                }

                await SaveProgressAsync(state with
                {
                    Phase = RemotePortalUpdatePhase.Installing,
                    ProgressPercent = 90,
                    Detail = "Refreshing the authenticated Portal version and updater capability…",
                }, cancellationToken).ConfigureAwait(false);
                stage = "RefreshingVersion";
                // A fresh ping provides the version the portal itself reports after the update,
                // together with its refreshed capability fields.
                var ping = await _portalClient.PostAsync(
                        configuration,
                        apiKey,
                        new RemotePortalBridgeRequest
                        {
                            Type = "ping",
                            ManagerVersion = _managerVersion.ToString(3),
                            BridgeVersion = "Peldedex-2",
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                // The installer's answer is not trusted alone. The portal must also report the new
                // version through the normal bridge response.
                if (!string.Equals(ping.PortalVersion, manifest.Version, StringComparison.Ordinal))
                    throw new InvalidDataException("The Portal did not report the installed version after its update completed.");
                // Because the version changed, ObserveAsync does not keep the old outcome and
                // resets the phase to Ready. The next lines then overwrite that phase with
                // Succeeded while keeping the refreshed capability fields.
                await ObserveAsync(configuration, ping, cancellationToken).ConfigureAwait(false);
                var latest = await _stateStore.GetAsync(cancellationToken).ConfigureAwait(false);

                completed = latest with
                {
                    Phase = RemotePortalUpdatePhase.Succeeded,
                    CurrentVersion = manifest.Version,
                    AvailableVersion = null,
                    ProgressPercent = 100,
                    LastCheckedAtUtc = startedAt,
                    LastCompletedAtUtc = _timeProvider.GetUtcNow(),
                    Detail = "Remote Portal was updated to " + manifest.Version + " without stopping game servers.",
                };
                await _stateStore.SaveAsync(completed, cancellationToken).ConfigureAwait(false);
                // Approval is used once. Another install of any package requires a new CheckAsync.
                ClearApprovedPackage();
                EndOperation();
                // Projects as Connected, because the ping just succeeded, whatever connection
                // state the caller passed in.
                return ProjectStatus(completed, configuration, RemotePortalConnectionState.Connected, hasUsableApiKey: true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any stage, including during the upload, is recorded as an
                // unknown portal result. The save uses CancellationToken.None so the record still
                // lands before the rethrow.
                ClearApprovedPackage();
                await _stateStore.SaveAsync(state with
                {
                    Phase = RemotePortalUpdatePhase.Failed,
                    ProgressPercent = null,
                    LastCompletedAtUtc = _timeProvider.GetUtcNow(),
                    Detail = "The Remote Portal update was interrupted. The Portal result is unknown; refresh its version before retrying. No game server was stopped.",
                }, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception)
            {
                ClearApprovedPackage();
                // Only the stage, categories, status code and upload flag are logged, never the
                // exception or its message. The HTTP failure type is tested first, so it gets the
                // HostHttpRejection category whatever its base type. The status code is 0 for any
                // other exception.
                _logger.LogWarning(
                    "Remote Portal update failed at {UpdateStage}; category {FailureCategory}; transport {TransportCategory}; HTTP {HttpStatus}; upload may have started {UploadMayHaveStarted}",
                    stage,
                    exception is RemotePortalUpdateHttpFailureException
                        ? "HostHttpRejection"
                        : exception is InvalidDataException
                            ? "Verification"
                            : exception is InvalidOperationException
                                ? "PrerequisiteOrInstallerRejection"
                                : "Other",
                    RemotePortalTransportDiagnostics.Classify(exception),
                    exception is RemotePortalUpdateHttpFailureException httpFailure ? httpFailure.StatusCode : 0,
                    uploadMayHaveStarted);
                // Starts from the state read at the beginning, so CurrentVersion is the version
                // before the install.
                completed = state with
                {
                    Phase = RemotePortalUpdatePhase.Failed,
                    ProgressPercent = null,
                    LastCompletedAtUtc = _timeProvider.GetUtcNow(),
                    Detail = DescribeInstallFailure(exception, uploadMayHaveStarted),
                };
                await _stateStore.SaveAsync(completed, CancellationToken.None).ConfigureAwait(false);
                EndOperation();
            }
            return ProjectStatus(completed, configuration, connectionState, hasUsableApiKey: true);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Checks the bundled package in order: publisher key, then the declared identity, then the
    /// exact length, then the SHA-256, then the manifest. Each check must pass before the next,
    /// costlier one runs. The method returns the bytes, the manifest and the lowercase hex hash.
    /// </summary>
    private async Task<ValidatedRemotePortalUpdatePackage> LoadAndValidateBundledPackageAsync(
        CancellationToken cancellationToken)
    {
        if (!_trust.IsConfigured)
            throw new InvalidOperationException("This Peldedex build has no pinned Remote Portal publisher key.");
        // The declared identity must be the exact file name, a size from 1 to 2,097,152 bytes (2
        // MiB), and a 64-character lowercase hex hash. These checks run before the package is
        // read.
        if (!string.Equals(
                _packageSource.PackageFileName,
                "Peldedex_Remote_Portal_Update_V1.0.34.zip",
                StringComparison.Ordinal)
            || _packageSource.ExactPackageSize <= 0
            || _packageSource.ExactPackageSize > 2097152
            || !IsLowerHex(_packageSource.ExactPackageSha256, 64))
        {
            throw new InvalidDataException("The bundled Remote Portal update identity is invalid.");
        }

        var package = await _packageSource.ReadPackageAsync(cancellationToken).ConfigureAwait(false);
        // The length check rejects a truncated or padded package before it is hashed.
        if (package.Length != _packageSource.ExactPackageSize)
        {
            throw new InvalidDataException(
                "The bundled Remote Portal update length does not match this Peldedex release.");
        }
        var hashBytes = SHA256.HashData(package);
        // Lowercased so the hash uses the same form as the declared hash, which IsLowerHex already
        // required to be lowercase.
        var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        // Compares the ASCII bytes of the two hex strings in fixed time. Both are 64 characters
        // here, since the declared hash was checked above.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes(_packageSource.ExactPackageSha256)))
        {
            throw new InvalidDataException(
                "The bundled Remote Portal update hash does not match this Peldedex release.");
        }
        // Gives the manifest that the install uses for versions, key id and compatibility. This
        // runs only after the bytes are known to be the exact bundled package.
        var manifest = RemotePortalPackageValidator.Validate(package, _trust);
        return new ValidatedRemotePortalUpdatePackage(package, manifest, hash);
    }

    /// <summary>
    /// The installed version must lie within the manifest's inclusive range. For example, a range
    /// of 2.0.0 to 2.0.9 accepts 2.0.0 and 2.0.9 but rejects 2.0.10. A malformed bound throws
    /// InvalidDataException.
    /// </summary>
    private static bool IsCompatibleUpgrade(
        RemotePortalPackageManifest manifest,
        Version currentVersion)
    {
        var minimum = ParseVersion(manifest.MinimumCurrentVersion, "minimum supported Portal version");
        var maximum = ParseVersion(manifest.MaximumCurrentVersion, "maximum supported Portal version");
        return currentVersion >= minimum && currentVersion <= maximum;
    }

    /// <summary>
    /// Combines stored state, the live connection and in-memory approval into the status the caller
    /// sees. CanCheck requires every scope condition. CanUpdate additionally requires an approved
    /// Available version above the current one.
    /// </summary>
    private RemotePortalUpdateStatus ProjectStatus(
        RemotePortalUpdatePersistentState state,
        RemotePortalConfiguration configuration,
        RemotePortalConnectionState connectionState,
        bool hasUsableApiKey)
    {
        var operation = Volatile.Read(ref _operationInProgress) != 0;
        var observedAt = state.LastObservedAtUtc;
        // The observation must be at most one minute in the future and at most 15 minutes old.
        // Observed at 10:00, it is fresh at 10:14 and stale at 10:16. A timestamp of 10:02 read at
        // 10:00 also fails.
        var capabilityFeatureEnabled = observedAt is not null
                                       && observedAt.Value <= _timeProvider.GetUtcNow().AddMinutes(1)
                                       && _timeProvider.GetUtcNow() - observedAt.Value <= CapabilityFreshness;
        // The configured URL must already equal its absolute form with the trailing slash trimmed
        // (ignoring case). The stored advertisement must match the exact protocol, endpoint, URL,
        // site and configured key, and no operation may be running. A running operation therefore
        // hides both buttons.
        var validScope = configuration.Enabled
                         && connectionState == RemotePortalConnectionState.Connected
                         && hasUsableApiKey
                         && string.Equals(
                             configuration.PortalUrl,
                             new Uri(configuration.PortalUrl).AbsoluteUri.TrimEnd('/'),
                             StringComparison.OrdinalIgnoreCase)
                         && string.Equals(state.AdvertisedProtocol, "peldedex-portal-update-v1", StringComparison.Ordinal)
                         && string.Equals(
                             state.AdvertisedEndpoint,
                             "api/portal-update.php",
                             StringComparison.Ordinal)
                         && string.Equals(
                             state.ObservedPortalUrl,
                             configuration.PortalUrl,
                             StringComparison.OrdinalIgnoreCase)
                         && string.Equals(state.ObservedSiteId, configuration.SiteId, StringComparison.Ordinal)
                         && _trust.IsConfigured
                         && string.Equals(state.AdvertisedSigningKeyId, _trust.SigningKeyId, StringComparison.Ordinal)
                         && capabilityFeatureEnabled
                         && TryParseVersion(state.CurrentVersion, out _)
                         && !operation;
        // Requires an approval from CheckAsync in this instance that names the stored available
        // version. The available version must also still be above the current one, so an approval
        // left over from before the portal upgraded itself does not count.
        var approvedAvailableVersion = state.Phase == RemotePortalUpdatePhase.Available
                                       && string.Equals(
                                           _approvedPackageVersion,
                                           state.AvailableVersion,
                                           StringComparison.Ordinal)
                                       && _approvedPackageSha256 is { Length: 64 }
                                       && TryParseVersion(state.AvailableVersion, out var availableVersion)
                                       && TryParseVersion(state.CurrentVersion, out var currentVersion)
                                       && availableVersion > currentVersion;
        var canUpdate = validScope && approvedAvailableVersion;
        // While disconnected, an Available result shows the disconnected detail instead of the
        // stored one. Other phases keep their stored detail.
        return new RemotePortalUpdateStatus
        {
            Phase = state.Phase,
            CurrentVersion = state.CurrentVersion,
            AvailableVersion = state.AvailableVersion,
            CanCheck = validScope,
            CanUpdate = canUpdate,
            OperationInProgress = operation,
            ProgressPercent = state.ProgressPercent,
            Detail = !operation
                     && configuration.Enabled
                     && state.Phase == RemotePortalUpdatePhase.Available
                     && connectionState != RemotePortalConnectionState.Connected
                ? DisconnectedUpdateDetail
                : state.Detail,
            LastCheckedAtUtc = state.LastCheckedAtUtc,
            LastCompletedAtUtc = state.LastCompletedAtUtc,
        };
    }

    /// <summary>
    /// Writes an intermediate progress state. The caller's token can cancel it, which lets
    /// cancellation interrupt an operation between steps.
    /// </summary>
    private async Task SaveProgressAsync(
        RemotePortalUpdatePersistentState state,
        CancellationToken cancellationToken)
    {
        await _stateStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    private void BeginOperation()
    {
        // Atomically claims the flag, changing it from 0 to 1. If a second caller finds 1, it
        // throws instead of waiting.
        if (Interlocked.CompareExchange(ref _operationInProgress, 1, 0) != 0)
        {
            throw new InvalidOperationException("A Remote Portal update operation is already in progress.");
        }
    }

    private void EndOperation()
    {
        // Resets the flag to 0 unconditionally. Calling it again after it is already 0 has no
        // further effect.
        Interlocked.Exchange(ref _operationInProgress, 0);
    }

    /// <summary>
    /// Drops the in-memory approval. After this, CanUpdate stays false until CheckAsync approves a
    /// package again.
    /// </summary>
    private void ClearApprovedPackage()
    {
        _approvedPackageSha256 = null;
        _approvedPackageVersion = null;
    }

    /// <summary>
    /// Converts ParseVersion's InvalidDataException into false. Null or blank input also returns
    /// false, because ParseVersion rejects it before splitting.
    /// </summary>
    private static bool TryParseVersion(string value, out Version version)
    {
        try
        {
            version = ParseVersion(value, "Portal version");
            return true;
        }
        catch (InvalidDataException)
        {
            // The out value on failure is an empty Version. Callers only use the boolean.
            version = new Version();
            return false;
        }
    }

    internal static Version ParseVersion(string value, string description)
    {
        // The pattern ['0', _, ..] rejects any part that starts with 0 and has more than one
        // digit, while a lone "0" still passes.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 32
            || value.Split('.') is not { Length: 3 } components
            || components.Any(component => component is not { Length: >= 1 and <= 9 }
                                           || component is ['0', _, ..]
                                           || component.Any(character => character is < '0' or > '9'))
            || !Version.TryParse(value, out var version))
        {
            throw new InvalidDataException($"The {description} is invalid.");
        }
        return version;
    }

    /// <summary>
    /// Returns the canonical three-part string, or an empty string when the value does not parse.
    /// Leading or trailing text therefore never reaches the stored version.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        return TryParseVersion(value, out var version) ? version.ToString(3) : string.Empty;
    }

    /// <summary>
    /// True only for a non-null value of 1 to the given maximum characters, using ASCII letters,
    /// digits, hyphen, dot or underscore.
    /// </summary>
    private static bool IsBoundedIdentifier(string value, int maximum)
    {
        return value is not null
               && value.Length >= 1
               && value.Length <= maximum
               && value.All(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
                   or >= '0' and <= '9' or '-' or '.' or '_');
    }

    /// <summary>
    /// Requires exactly the given length of lowercase hex digits only. Uppercase A–F and null are
    /// rejected.
    /// </summary>
    private static bool IsLowerHex(string? value, int exactLength)
    {
        return value is not null
               && value.Length == exactLength
               && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Maps the exception type to a fixed message, so no exception text reaches persisted state.
    /// Exception types without a specific entry get the generic message.
    /// </summary>
    private static string SanitizeFailure(Exception exception)
    {
        return exception switch
        {
            TimeoutException => "The trusted Remote Portal update request timed out. No game server was stopped.",
            HttpRequestException => "The trusted Remote Portal update endpoint could not be reached. No game server was stopped.",
            InvalidDataException => "Remote Portal update verification failed. No package was installed and no game server was stopped.",
            _ => "The Remote Portal update could not complete. No game server was stopped.",
        };
    }

    /// <summary>
    /// Chooses the install failure text. HTTP 418 gets its own guidance, and any other HTTP failure
    /// gets a message with its status code. A failure before the upload uses the sanitized text. A
    /// failure after the upload started reports that the result is unknown.
    /// </summary>
    internal static string DescribeInstallFailure(Exception exception, bool uploadMayHaveStarted)
    {
        if (exception is RemotePortalUpdateHttpFailureException { StatusCode: 418 })
            return "The hosting security filter rejected the Portal update upload (HTTP 418), before returning a valid installer result. Use the browser Portal Update page with the exact signed Peldedex_Remote_Portal_Update ZIP included with Peldedex, or ask the host about this endpoint's security rule. Do not disable website security. No successful update was confirmed; refresh the Portal version before retrying. No game server was stopped.";
        if (exception is RemotePortalUpdateHttpFailureException httpFailure)
            return $"The remote host rejected the Portal update upload (HTTP {httpFailure.StatusCode}) without a valid installer response. Check the hosting configuration or use the browser Portal Update page with Peldedex's exact signed update ZIP. No successful update was confirmed; refresh the Portal version before retrying. No game server was stopped.";
        if (!uploadMayHaveStarted)
            return SanitizeFailure(exception);
        return "The Remote Portal update did not return a verified successful result after upload began. The installed result is unknown; refresh the Portal version before retrying. No game server was stopped.";
    }

    /// <summary>
    /// Carries the bytes, the manifest and the lowercase hex SHA-256 that passed
    /// LoadAndValidateBundledPackageAsync together.
    /// </summary>
    private sealed record ValidatedRemotePortalUpdatePackage(
        byte[] Content,
        RemotePortalPackageManifest Manifest,
        string Sha256);
}
