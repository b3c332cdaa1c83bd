/*
 * Inspects and edits the home router's port forwarding and DHCP reservations for the game servers
 * on this PC, and reports the result as a ManagedPortsStatus. A read goes from GetStatusAsync
 * through ReadRouterEvidenceAsync and CheckRouterAsync to ReadSignedInAsync, which picks router
 * operations and reads the forwarding table. The raw table is cached as RouterEvidence for ten
 * minutes, and ProjectRequirements turns it into per-requirement verdicts on every call. Each
 * change (save, apply, take over, delete, reserve, report, upkeep) runs under one mutation
 * semaphore, clears the cache, writes to the router, then forces a fresh read. The requirements
 * come from the stored server profiles, resolved through their game packages.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Persistence;
using Peldedex.Core.Ipc;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Service.Activity;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The optional dependencies change behaviour: with no router driver registry, reads and writes go
/// straight to a DD-WRT driver built on the client, and a missing password is an error rather than
/// an empty one. With no host address store, address following is off and Apply records nothing.
/// With no runtime profile resolver, any profile that manages the firewall makes requirement
/// loading fail. The probe functions and host name fall back to the local adapter resolvers and the
/// machine name.
/// </summary>
internal sealed class ManagedPortsCoordinator(
    IManagedPortsConfigurationStore configurationStore,
    ManagedPortsSecretStore secretStore,
    ServerProfileStore profileStore,
    IDdwrtPortForwardingClient client,
    TimeProvider time,
    GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
    ManagedPortsRouterDriverRegistry? routerDrivers = null,
    ILogger<ManagedPortsCoordinator>? logger = null,
    Func<string, ManagedPortsHostAdapter?>? hostAdapterProbe = null,
    string? hostName = null,
    ManagedPortsHostAddressStore? hostAddresses = null,
    Func<string, string?>? hostAddressProbe = null)
{
    /// <summary>
    /// Starts with a space because it is appended to a full sentence, as in the two reasons below
    /// and in each status Detail that ends a failed check.
    /// </summary>
    internal const string NothingChanged = " Nothing on the router was changed.";
    internal const string SignInRefusedReason = "The router refused the user name or password." + NothingChanged;
    internal const string ReportedWrongReason = "You reported this router as the wrong one." + NothingChanged;

    /// <summary>
    /// With no address the text is generic, as used when neither a configured router address nor a
    /// detected gateway exists.
    /// </summary>
    internal static string NoRouterAnsweredReason(string? address)
        => (address is null ? "No router answered." : $"No router answered at {address}.") + NothingChanged;

    internal static string NotIdentifiedReason(string address)
        => $"Peldedex couldn't identify the router at {address}.{NothingChanged}";

    /// <summary>
    /// Step labels are addressed from 1, so ReportCheck(steps, 2) shows "Identify it…".
    /// GetStatusAsync reports step 1 and CheckRouterAsync reports steps 2 to 4, so adding or
    /// reordering a label shifts what every call shows.
    /// </summary>
    internal static readonly IReadOnlyList<string> CheckSteps =
    [
        "Find router",
        "Identify it",
        "Get its package",
        "Read forwards",
    ];

    /// <summary>
    /// The Check's progress description; its step list is the same CheckSteps instance, so the
    /// numbers reported by ReportCheck line up with the labels shown.
    /// </summary>
    internal static readonly ProgressedChange CheckChange = new(
        "Checking the router",
        CheckSteps,
        "managed-ports-check",
        PeldedexActivityOperation.ManagedPorts,
        "Check the router",
        "The router was checked.");

    /// <summary>
    /// A null step sink makes this a no-op, so status reads without progress reporting cost nothing
    /// extra.
    /// </summary>
    private static void ReportCheck(IOperationSteps? steps, int step)
        => steps?.Report(step, CheckSteps[step - 1] + "…");

    /// <summary>
    /// How long cached router evidence stays usable by GetStatusAsync before a non-forced call
    /// reads the router again.
    /// </summary>
    private static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(10);
    private readonly TimeProvider _time = time;
    /// <summary>
    /// Serialises router reads in GetStatusAsync so that concurrent callers share one read instead
    /// of each contacting the router.
    /// </summary>
    private readonly SemaphoreSlim statusGate = new(1, 1);
    /// <summary>
    /// Serialises every change and the upkeep pass. SemaphoreSlim is not reentrant, so code that
    /// already holds this gate, such as RunUpkeepAsync, must not call MutateAsync.
    /// </summary>
    private readonly SemaphoreSlim mutationGate = new(1, 1);
    /// <summary>
    /// The last raw router read with its check time; set to null before any write so a later status
    /// call cannot return a table that is about to change.
    /// </summary>
    private volatile RouterEvidence? cachedEvidence;

    /// <summary>
    /// The router side of a status before requirements are applied: the status as read plus the
    /// forwarding rules in router order.
    /// </summary>
    private sealed record RouterEvidence(
        ManagedPortsStatus Status,
        IReadOnlyList<ManagedPortRule> Rules);

    /// <summary>
    /// Only a reachable read has a real table; unreachable evidence always carries an empty rule
    /// list, which this returns as null instead.
    /// </summary>
    public IReadOnlyList<ManagedPortRule>? CachedRouterRules
        => cachedEvidence is { Status: { IsReachable: true } } evidence ? evidence.Rules : null;

    /// <summary>
    /// Decides how far the Check can go with a driver registry: identify the router, check it is
    /// entitled, then either read it signed in, read a router that needs no password, or stop with
    /// a manual-setup or sign-in status. The configuration returned in the status is whatever
    /// RememberAddressAsync and RememberMatchAsync gave back.
    /// </summary>
    private async Task<RouterEvidence> CheckRouterAsync(
        ManagedPortsConfiguration configuration,
        bool hasPassword,
        string? gateway,
        IOperationSteps? steps,
        CancellationToken cancellationToken)
    {
        // No configured address: the detected gateway is tried and saved as the router address so
        // later checks and writes use the same target.
        if (string.IsNullOrWhiteSpace(configuration.RouterAddress))
        {
            if (gateway is null)
                return Manual(configuration, gateway, hasPassword, NoRouterAnsweredReason(null));
            // From here on the address is the saved gateway; if saving failed the in-memory copy
            // still carries it.
            configuration = await RememberAddressAsync(configuration, gateway, cancellationToken).ConfigureAwait(false);
        }
        var address = configuration.RouterAddress;
        ReportCheck(steps, 2);
        // Identification runs before any password is sent, so an unknown or wrong device never
        // receives the stored credentials.
        var identification = await routerDrivers!.IdentifyAsync(configuration, cancellationToken)
            .ConfigureAwait(false);
        ReportCheck(steps, 3);
        string? notEntitled = null;
        // Guidance routers are never checked for entitlement, because they are never signed into;
        // only a real driver match is.
        if (identification.Router is { } entitledRouter && !identification.IsGuidance)
        {
            var entitlement = await routerDrivers!.EntitleAsync(entitledRouter.Id, cancellationToken)
                .ConfigureAwait(false);
            if (entitlement is { IsAllowed: false })
                notEntitled = routerDrivers!.NotEntitledText(entitlement, entitledRouter.Id);
        }
        // Signable means a known driver that Peldedex can operate and is allowed to use. For
        // example, an identified router whose entitlement returns IsAllowed false is not signable
        // and ends in the manual branch with the not-entitled text.
        var signable = identification.Router is not null && !identification.IsGuidance && notEntitled is null;
        // The match is remembered before the read so a later status read compares against the
        // configuration that now holds the driver id.
        if (signable && hasPassword)
        {
            ReportCheck(steps, 4);
            configuration = await RememberMatchAsync(configuration, identification.Router!.Id, cancellationToken).ConfigureAwait(false);
            return await ReadSignedInAsync(configuration, gateway, cancellationToken)
                .ConfigureAwait(false);
        }
        // Known router but no stored password: the status asks for sign-in instead of reading. An
        // untested package is offered only when it is not the one already allowed in the
        // configuration.
        if (signable)
            return new RouterEvidence(
                new ManagedPortsStatus(
                    configuration,
                    gateway,
                    false,
                    IsReachable: false,
                    Detail: "Sign in to let Peldedex manage it.",
                    [])
                {
                    RouterIdentity = routerIdentity(identification.Router, isWritable: true),
                    RouterNeedsSignIn = true,
                    UntestedRouterPackage = identification.Untested is { } untested &&
                        configuration.AllowedUntestedRouterPackageId != untested.PackageId
                            ? new ManagedPortsUntestedRouterPackage(untested.PackageId, untested.ShortName, RouterPackageText.UntestedDetail(untested))
                            : null,
                    HostAdapter = HostAdapterProbe(address),
                    EffectiveRouterAddress = address,
                },
                []);
        // A router that can be read without credentials. A stored password is still passed through
        // as null (meaning "load it"); with none, an empty string sends ReadSignedInAsync down the
        // no-password path.
        if (identification.Free is { } freeRouter)
        {
            ReportCheck(steps, 4);
            configuration = await RememberMatchAsync(configuration, freeRouter.Id, cancellationToken).ConfigureAwait(false);
            return await ReadSignedInAsync(
                    configuration,
                    gateway,
                    cancellationToken,
                    hasPassword ? null : string.Empty)
                .ConfigureAwait(false);
        }
        // Identification named nothing but a password is stored, so the password-based resolution
        // in ReadSignedInAsync gets one chance to find the driver.
        if (identification.Router is null && hasPassword)
        {
            ReportCheck(steps, 4);
            return await ReadSignedInAsync(configuration, gateway, cancellationToken)
                .ConfigureAwait(false);
        }
        // Chooses the manual-setup reason. No router: reported-wrong first, then
        // answered-but-unknown, then no answer. A router reaching this line is guidance-only or
        // not entitled, so the text is the guidance or the not-entitled message, then
        // NothingChanged.
        var rejected = identification.Router is null
            ? identification.PassedOver ? ReportedWrongReason
                : identification.Answered ? NotIdentifiedReason(address)
                : NoRouterAnsweredReason(address)
            : (identification.IsGuidance ? routerDrivers!.GuidanceText(identification.Router.Id) : notEntitled)
                + NothingChanged;
        return Manual(configuration, gateway, hasPassword, rejected, routerIdentity(identification.Router, isWritable: false));

        // Builds the identity shown on the tile, carrying the identification's hover text; a null
        // driver yields no identity, and Manual then substitutes "No router identified".
        ManagedPortsRouterIdentity? routerIdentity(ManagedPortsRouterDriverDescriptor? driver, bool isWritable)
            => driver is null
                ? null
                : new ManagedPortsRouterIdentity(
                    driver.Id,
                    driver.DisplayName,
                    IsDetected: true,
                    isWritable,
                    $"Peldedex identified {driver.DisplayName} on {address}.")
                {
                    HoverText = identification.HoverText,
                };
    }

    /// <summary>
    /// A status that says Peldedex will not touch the router: not reachable, no rules, manual setup
    /// with the given reason. The effective address is the configured one, or the gateway when none
    /// is configured, and the adapter probe uses the same value.
    /// </summary>
    private RouterEvidence Manual(
        ManagedPortsConfiguration configuration,
        string? gateway,
        bool hasPassword,
        string reason,
        ManagedPortsRouterIdentity? identity = null)
        => new(new ManagedPortsStatus(
                configuration,
                gateway,
                hasPassword,
                IsReachable: false,
                Detail: reason,
                [])
            {
                RouterIdentity = identity ?? new ManagedPortsRouterIdentity(
                    null,
                    "No router identified",
                    false,
                    false,
                    reason),
                RouterNeedsManualSetup = true,
                ManualSetupReason = reason,
                HostAdapter = HostAdapterProbe(
                    string.IsNullOrWhiteSpace(configuration.RouterAddress)
                        ? gateway
                        : configuration.RouterAddress),
                EffectiveRouterAddress = string.IsNullOrWhiteSpace(configuration.RouterAddress)
                    ? gateway
                    : configuration.RouterAddress,
            },
            []);

    /// <summary>
    /// Stores the detected gateway as the router address so the next read finds it without gateway
    /// discovery.
    /// </summary>
    private async Task<ManagedPortsConfiguration> RememberAddressAsync(
        ManagedPortsConfiguration configuration,
        string? gateway,
        CancellationToken cancellationToken)
    {
        // Callers only reach here after checking that the gateway is not null.
        var updated = configuration with { RouterAddress = gateway! };
        try
        {
            return await configurationStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException)
        {
            // A store failure does not stop the Check; it goes on with the unsaved address, and
            // the next status read will try to save it again.
            return updated;
        }
    }

    /// <summary>
    /// With a driver registry a missing password becomes an empty string, which
    /// ResolveOperationsAsync and ReadSignedInAsync treat as "use a router that needs none";
    /// without a registry the given message is thrown.
    /// </summary>
    private async Task<string> PasswordForChangeAsync(string missing, CancellationToken cancellationToken)
        => await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false)
            ?? (routerDrivers is not null
                ? string.Empty
                : throw new InvalidOperationException(missing));

    /// <summary>
    /// Finds operations for a router that can be driven without a password. Any other outcome
    /// throws, so a password-free change is never attempted on a router identified only by guidance
    /// or with no operations.
    /// </summary>
    private async Task<(
        IManagedPortsRouterOperations Operations,
        ManagedPortsRouterDriverDescriptor Driver)>
        ResolveFreeOperationsAsync(
            ManagedPortsConfiguration configuration,
            CancellationToken cancellationToken)
    {
        var identification = await routerDrivers!.IdentifyAsync(configuration, cancellationToken)
            .ConfigureAwait(false);
        // Each condition fails the whole call: no password-free driver, a guidance-only result, or
        // a driver id with no registered operations.
        if (identification.Free is not { } driver ||
            identification.IsGuidance ||
            !routerDrivers.TryGetOperations(driver.Id, out var operations) ||
            operations is null)
        {
            throw new InvalidOperationException("Peldedex couldn't identify this router without a password. Nothing was changed.");
        }

        return (operations, driver);
    }

    /// <summary>
    /// Builds the text for a router report from the current status, and when the owner marks the
    /// router as wrong, stores that and returns the status after a fresh Check instead.
    /// </summary>
    public async Task<(string Description, ManagedPortsStatus Status)> PrepareRouterReportAsync(
        bool wrongRouter, CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        var identity = status.RouterIdentity;
        var shown = status.EffectiveRouterAddress ?? status.Configuration.RouterAddress;
        // For example, a DD-WRT match at the configured address with no manual reason gives
        // "Peldedex identified: <display name> (dd-wrt) at <address>." and nothing more.
        var description = $"Router report from the Managed Ports tile. Peldedex identified: {(identity.DriverId is null ? "nothing" : $"{identity.DisplayName} ({identity.DriverId})")} at {(string.IsNullOrWhiteSpace(shown) ? "no address" : shown)}."
            + (wrongRouter ? " The owner says this is the wrong router." : string.Empty)
            + (status.ManualSetupReason is { } reason ? " Reason shown: " + reason : string.Empty);
        // Nothing is recorded when no driver was identified, since there is no driver id to mark
        // as wrong.
        if (!wrongRouter || identity.DriverId is null)
            return (description, status);

        // Remember which router the owner says this is, so Check doesn't keep recommending the same answer.
        var reported = await MutateAsync(
            async () =>
            {
                // Re-read inside the mutation gate so a save that landed since GetStatusAsync is
                // kept and only the two fields change.
                var saved = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
                // Clearing the cache before saving keeps a concurrent status read from serving
                // evidence that still names the rejected driver.
                cachedEvidence = null;
                await configurationStore.SaveAsync(
                        saved with
                        {
                            ReportedWrongRouterDriverId = identity.DriverId,
                            LastMatchedRouterDriverId = string.Empty,
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
        return (description, reported);
    }

    /// <summary>
    /// A null password means "load the stored one" and counts as having a password; an explicit
    /// empty string means the no-password path. Reads the table and host reservation and builds a
    /// reachable status, or turns a read failure into an unreachable one.
    /// </summary>
    private async Task<RouterEvidence> ReadSignedInAsync(
        ManagedPortsConfiguration configuration,
        string? gateway,
        CancellationToken cancellationToken,
        string? password = null)
    {
        // Computed before the null-coalescing assignment below, which would otherwise always make
        // the password non-null.
        var hasPassword = password is null;
        try
        {
            // Without a registry a missing stored password throws here, and the catch below turns
            // that into an unreachable status.
            password ??= await PasswordForChangeAsync(
                    "The stored router password is unavailable. Enter it again in Peldedex Desktop.",
                    cancellationToken)
                .ConfigureAwait(false);
            var fallbackAfterRejectedSignIn = false;
            // A router Peldedex recognised as one of its own in the Check, from a password it already
            // had. On one with no password, the match above does nothing and this branch alone runs the
            // same identification with an empty one — direct, and unable to hand the router's lockout
            // another strike.
            IManagedPortsRouterOperations operations;
            ManagedPortsRouterDriverDescriptor driver;
            // Three ways to get operations: no password with a registry, a password with a
            // registry, or no registry at all, which falls back to the DD-WRT driver.
            if (routerDrivers is not null && password.Length == 0)
            {
                (operations, driver) = await ResolveFreeOperationsAsync(configuration, cancellationToken).ConfigureAwait(false);
                configuration = await RememberMatchAsync(configuration, driver.Id, cancellationToken).ConfigureAwait(false);
            }
            else if (routerDrivers is not null)
            {
                var detection = await routerDrivers.ResolveAsync(configuration, password, cancellationToken)
                    .ConfigureAwait(false);
                // Any one of these stops the read without touching the router: low confidence, no
                // entitlement, or no operations for the detected driver.
                if (!detection.IsConfident || detection.NotEntitled is not null ||
                    !routerDrivers.TryGetOperations(detection.Driver.Id, out var routerOperations) || routerOperations is null)
                {
                    // A refused sign-in gets the fixed wording and asks for sign-in; every other
                    // failure keeps the detection's own detail and asks for manual setup.
                    var rejected = detection.SignInRejected ? SignInRefusedReason : detection.Detail + NothingChanged;
                    return new RouterEvidence(
                        new ManagedPortsStatus(
                            configuration,
                            gateway,
                            true,
                            IsReachable: false,
                            Detail: rejected,
                            [])
                        {
                            RouterSignInRejected = detection.SignInRejected,
                            RouterIdentity = new ManagedPortsRouterIdentity(detection.IsConfident ? detection.Driver.Id : null, detection.IsConfident ? detection.Driver.DisplayName : "No router identified", detection.IsConfident, false, detection.Detail) { HoverText = detection.IsConfident ? routerDrivers.TestedHoverText(detection.Driver) : null },
                            RouterNeedsSignIn = detection.SignInRejected,
                            RouterNeedsManualSetup = !detection.SignInRejected,
                            ManualSetupReason = rejected,
                            HostAdapter = HostAdapterProbe(configuration.RouterAddress),
                            EffectiveRouterAddress = configuration.RouterAddress,
                        },
                        []);
                }
                operations = routerOperations;
                driver = detection.Driver;
                // Detection can still be confident after the sign-in was refused, when another
                // route answered; the status then says so.
                fallbackAfterRejectedSignIn = detection.SignInRejected;
                configuration = await RememberMatchAsync(configuration, driver.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Without a registry only DD-WRT is supported, over the injected client.
                operations = new DdwrtManagedPortsRouterDriver(client);
                driver = DdwrtManagedPortsRouterDriver.DescriptorValue;
            }
            // ValidateInventory throws InvalidDataException on more than 512 rows or any invalid
            // rule, which the catch below reports as an incomplete table.
            var inventory = await operations.ReadInventoryAsync(configuration, password, cancellationToken)
                .ConfigureAwait(false);
            var rules = inventory.Rules;
            ValidateInventory(rules);
            _ = ManagedPortConflictDetector.Find(rules);
            var reservation = await ReadHostReservationAsync(operations, driver, configuration, password, cancellationToken)
                .ConfigureAwait(false);
            // The detail notes when the configured address differs from the detected gateway,
            // because only the configured router's rules were read.
            return new RouterEvidence(new ManagedPortsStatus(
                configuration,
                gateway,
                hasPassword,
                IsReachable: true,
                Detail: driver.DisplayName + " was read on " + configuration.RouterAddress + "."
                    + (gateway is not null && gateway != configuration.RouterAddress
                        ? " This differs from the detected gateway " + gateway + "; rules on that gateway have not been inspected."
                        : string.Empty)
                    + (fallbackAfterRejectedSignIn
                        ? " The router rejected the user name or password, so Peldedex is using UPnP instead."
                        : string.Empty),
                [])
            {
                RouterSignInRejected = fallbackAfterRejectedSignIn,
                EmptyRows = inventory.EmptyRows,
                HostReservation = reservation,
                RouterIdentity = new ManagedPortsRouterIdentity(
                    driver.Id,
                    driver.DisplayName,
                    IsDetected: true,
                    IsWritable: UntestedFor(driver.Id, configuration) is null,
                    $"Peldedex identified {driver.DisplayName} on {configuration.RouterAddress}.")
                {
                    HoverText = routerDrivers?.TestedHoverText(driver),
                },
                UntestedRouterPackage = UntestedFor(driver.Id, configuration),
                HostAdapter = HostAdapterProbe(configuration.RouterAddress),
                EffectiveRouterAddress = configuration.RouterAddress,
            }, rules);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or InvalidDataException)
        {
            // An exception raised by the caller's own cancellation is rethrown; a
            // TaskCanceledException from an HTTP timeout with the token still live becomes an
            // unreachable status instead.
            cancellationToken.ThrowIfCancellationRequested();
            logger?.LogWarning(
                "Managed Ports could not read the router table at {RouterAddress}: {Reason} ({ExceptionType})",
                configuration.RouterAddress,
                exception.Message,
                exception.GetType().Name);
            // A sign-in refusal asks for sign-in; everything else asks for manual setup. These
            // flags also set the per-rule text chosen in ProjectRequirements.
            var signInRejected = exception is RouterSignInRejectedException;
            var reason = signInRejected
                ? SignInRefusedReason
                : "Peldedex could not read a complete forwarding table from this router." + NothingChanged;
            return new RouterEvidence(new ManagedPortsStatus(
                configuration,
                gateway,
                hasPassword,
                IsReachable: false,
                Detail: reason,
                [])
            {
                RouterSignInRejected = signInRejected,
                RouterNeedsSignIn = signInRejected,
                RouterNeedsManualSetup = !signInRejected,
                ManualSetupReason = reason,
                HostAdapter = HostAdapterProbe(configuration.RouterAddress),
                EffectiveRouterAddress = configuration.RouterAddress,
            }, []);
        }
    }

    /// <summary>
    /// An id that already matches, ignoring case, causes no write. A store failure keeps the
    /// previous configuration, and so does a stored configuration that changed since this read began.
    /// </summary>
    private async Task<ManagedPortsConfiguration> RememberMatchAsync(
        ManagedPortsConfiguration configuration,
        string driverId,
        CancellationToken cancellationToken)
    {
        // The configuration returned here goes into the cached status, and IsFresh later compares
        // it with the stored one. Returning the saved copy, or the unchanged input when nothing
        // was written, keeps the cache valid on the next call.
        if (string.Equals(configuration.LastMatchedRouterDriverId, driverId, StringComparison.OrdinalIgnoreCase))
            return configuration;
        try
        {
            // A mismatch means another save won; the stale input is returned, and because it
            // differs from the store the cached evidence is not fresh on the next read.
            if (await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false) != configuration)
                return configuration;
            return await configurationStore.SaveAsync(
                    configuration with { LastMatchedRouterDriverId = driverId },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            return configuration;
        }
    }

    /// <summary>
    /// Lets the owner opt into one untested router package and rechecks the router with it.
    /// </summary>
    public Task<ManagedPortsStatus> AllowUntestedRouterPackageAsync(
        string packageId,
        CancellationToken cancellationToken = default)
        => MutateAsync(() => AllowUntestedRouterPackageCoreAsync(packageId, cancellationToken), cancellationToken);

    private async Task<ManagedPortsStatus> AllowUntestedRouterPackageCoreAsync(
        string packageId,
        CancellationToken cancellationToken)
    {
        // Only ids the registry lists as untested packages are accepted, so an arbitrary string
        // cannot be stored as allowed.
        if (routerDrivers is null || !routerDrivers.TryGetUntestedPackage(packageId, out var listing))
            throw new InvalidDataException("That router package is not one Peldedex offers to try.");
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        // The package id is also stored as the last matched driver, so the recheck starts from
        // that package.
        cachedEvidence = null;
        await configurationStore.SaveAsync(
                configuration with
                {
                    AllowedUntestedRouterPackageId = packageId,
                    LastMatchedRouterDriverId = packageId,
                },
                cancellationToken)
            .ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the untested-package offer for a driver, or null when the driver is not an untested
    /// package or that package is already allowed. A non-null result also makes the router identity
    /// read-only in ReadSignedInAsync.
    /// </summary>
    private ManagedPortsUntestedRouterPackage? UntestedFor(string driverId, ManagedPortsConfiguration configuration)
    {
        if (routerDrivers is null ||
            !routerDrivers.TryGetUntestedPackage(driverId, out var listing) ||
            listing is null ||
            string.Equals(configuration.AllowedUntestedRouterPackageId, listing.PackageId, StringComparison.Ordinal))
            return null;
        return new(listing.PackageId, listing.ShortName, RouterPackageText.UntestedDetail(listing));
    }

    /// <summary>Exactly one status acquisition owns the gate. A waiter may reuse its result when fresh;
    /// otherwise it re-reads after acquiring the gate, not a snapshot observed while it was queued.</summary>
    public async Task<ManagedPortsStatus> GetStatusAsync(
        CancellationToken cancellationToken = default,
        bool force = false,
        IOperationSteps? steps = null)
    {
        // Step 1 is reported even when the result comes from the cache, so a Check always shows at
        // least its first step.
        ReportCheck(steps, 1);
        // Driver definitions are refreshed before the configuration is read, on every call
        // including cached ones.
        if (routerDrivers is not null)
            await routerDrivers.RefreshDefinitionsAsync(cancellationToken).ConfigureAwait(false);
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        var requirements = await GetRequirementsAsync(cancellationToken).ConfigureAwait(false);
        var hasPassword = await secretStore.HasPasswordAsync(cancellationToken).ConfigureAwait(false);
        // Fast path without the gate. Requirements are always loaded fresh and projected onto the
        // cached table, so a profile change shows without a router read.
        if (!force && cachedEvidence is { } cached && IsFresh(cached, configuration, hasPassword))
            return ProjectRequirements(cached, requirements);

        // A caller that waited here may find the read it queued behind already cached, and the
        // second freshness check below returns that instead of reading again.
        await statusGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Freshness is judged against the configuration and password state this caller read
            // before waiting, not against anything observed while queued.
            if (!force && cachedEvidence is { } revalidated && IsFresh(revalidated, configuration, hasPassword))
                return ProjectRequirements(revalidated, requirements);

            var fresh = await ReadRouterEvidenceAsync(configuration, hasPassword, cancellationToken, steps).ConfigureAwait(false);
            // The check time is stamped here, not in the readers, so every cached evidence has a
            // time and IsFresh can age it.
            cachedEvidence = fresh with { Status = fresh.Status with { CheckedAtUtc = _time.GetUtcNow() } };
            return ProjectRequirements(cachedEvidence, requirements);
        }
        finally
        {
            statusGate.Release();
        }
    }

    /// <summary>
    /// Evidence is reused only while the stored configuration and the presence of a password are
    /// unchanged and fewer than ten minutes have passed; for example, saving a new password makes
    /// the next call read again.
    /// </summary>
    private bool IsFresh(RouterEvidence evidence, ManagedPortsConfiguration configuration, bool hasPassword)
        => evidence.Status.Configuration == configuration &&
           evidence.Status.HasRouterPassword == hasPassword &&
           evidence.Status.CheckedAtUtc is { } checkedAt &&
           _time.GetUtcNow() - checkedAt < StatusRefreshInterval;

    /// <summary>
    /// Turns raw evidence into the status the tile shows: one verdict per requirement, conflicts,
    /// extra rows, the numbered router table and the headline verdict. Unreachable evidence gives
    /// every requirement Missing with a reason, and no table-based fields.
    /// </summary>
    private ManagedPortsStatus ProjectRequirements(
        RouterEvidence evidence,
        IReadOnlyList<ManagedPortRequirement> requirements)
    {
        var status = evidence.Status;
        // The local LAN address is only looked up for a reachable router, because Classify needs
        // it to tell this host's rules from others'.
        var lanIpv4 = status.IsReachable
            ? LocalLanIpv4Resolver.TryDiscover(status.Configuration.RouterAddress)
            : null;
        // The order of the unreachable reasons matters: turned off, then manual setup, then
        // sign-in or no address, then a generic failure.
        var ruleStatuses = requirements.Select(
            requirement => status.IsReachable
                ? Classify(requirement, evidence.Rules, lanIpv4)
                : new ManagedPortRuleStatus(
                    requirement,
                    ManagedPortRuleState.Missing,
                    null,
                    !status.Configuration.Enabled ? "Management is turned off." :
                    status.RouterNeedsManualSetup ? "Set up by hand." :
                    status.RouterNeedsSignIn || string.IsNullOrWhiteSpace(status.Configuration.RouterAddress) ? "Not checked yet." :
                    "Router could not be checked.")).ToArray();
        // The numbered rows start at 1 and mark rows whose name starts with '*', the marker
        // Peldedex gives its own rules.
        var projected = status with
        {
            Rules = ruleStatuses,
            PortConflicts = status.IsReachable ? ManagedPortConflictDetector.Find(evidence.Rules) : [],
            AdditionalRules = status.IsReachable ? ProjectAdditionalRules(evidence.Rules, requirements, ruleStatuses) : [],
            RouterRows = status.IsReachable
                ? evidence.Rules.Select(
                    (rule, index) => new ManagedPortRouterRow(index + 1, rule, rule.Application.StartsWith('*'))).ToArray()
                : null,
            RouterRowsSource = status.IsReachable ? DescribeRowsSource(status.RouterIdentity) : null,
            Verification = status.IsReachable ? Verify(ruleStatuses) : null,
        };
        return projected;
    }

    // What the Check's numbered rows are: the router's own forwarding table.
    internal static string? DescribeRowsSource(ManagedPortsRouterIdentity identity)
        => identity.DriverId switch
        {
            "dd-wrt" => "DD-WRT Port Range Forwarding form, read over HTTP",
            "openwrt-luci" => "OpenWrt firewall redirect sections, read over ubus",
            "pfsense" => "pfSense Firewall > NAT > Port Forward page, read over HTTPS",
            "opnsense" => "OPNsense Destination NAT rules, read over its REST API",
            "mikrotik-routeros" => "MikroTik RouterOS firewall NAT rules, read over its REST API",
            "nat-pmp-pcp" => "Peldedex's own PCP or NAT-PMP forwards, as the gateway confirmed them. These protocols cannot list the router's other forwards",
            "upnp-igd" => "the router's UPnP service (IGD port mappings), read over SOAP. The UPnP table can take up to a minute to reflect changes made on the router",
            _ => identity.DisplayName,
        };

    /// <summary>The headline verdict: how many of Peldedex's router forwards are present, and whether any
    /// are wrong. Present and Missing alone do not decide it — a rule can exist and aim somewhere else.</summary>
    internal static ManagedPortsVerification Verify(
        IReadOnlyList<ManagedPortRuleStatus> projected)
    {
        // With no requirements the verdict is an all-present pass, so an empty setup never shows
        // as failing.
        var required = projected.Count;
        if (required == 0)
            return new ManagedPortsVerification(0, 0, AllPresent: true, "No installed game server requires a router forward yet; nothing to verify.");

        var verified = projected.Count(rule => rule.State == ManagedPortRuleState.Managed);
        if (verified == required)
            return new ManagedPortsVerification(required, verified, AllPresent: true, $"All {required} required forward{(required == 1 ? " is" : "s are")} present on the router, enabled and pointing at this host.");

        var missing = projected.Count(rule => rule.State == ManagedPortRuleState.Missing);
        // Anything neither Managed nor Missing counts as wrong. For example, 5 required with 3
        // Managed and 1 Missing gives 1 wrong, and the text "3 of 5 required forwards are present
        // and pointing at this host; 1 missing, 1 pointing elsewhere or conflicting."
        var wrong = required - verified - missing;
        var problems = new List<string>(2);
        if (missing != 0)
            problems.Add($"{missing} missing");
        if (wrong != 0)
            problems.Add($"{wrong} pointing elsewhere or conflicting");
        return new ManagedPortsVerification(
            required,
            verified,
            AllPresent: false,
            $"{verified} of {required} required forwards are present and pointing at this host; {string.Join(", ", problems)}. See the cards above; Apply sets the missing ones.");
    }

    /// <summary>
    /// Chooses the read path: turned off, then registry-based Check, then the DD-WRT-only path,
    /// which needs both an address and a password.
    /// </summary>
    private async Task<RouterEvidence> ReadRouterEvidenceAsync(
        ManagedPortsConfiguration configuration,
        bool hasPassword,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        // The gateway is found first so it can be shown even when management is off or nothing is
        // read.
        var gateway = DdwrtPortForwardingClient.DiscoverGatewayIpv4(configuration.RouterAddress);
        if (!configuration.Enabled)
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, hasPassword, false,
                    "Managed Ports is turned off. Peldedex will not inspect, change, or retarget router forwarding rules.", [])
                {
                    HostAdapter = HostAdapterProbe(configuration.RouterAddress),
                    EffectiveRouterAddress = string.IsNullOrWhiteSpace(configuration.RouterAddress) ? gateway : configuration.RouterAddress,
                }, []);
        // With a registry, a missing address or password is handled inside the Check, which can
        // still identify the router or use a password-free one.
        if (routerDrivers is not null)
            return await CheckRouterAsync(configuration, hasPassword, gateway, steps, cancellationToken)
                .ConfigureAwait(false);
        // Without a registry nothing is sent to the router until both an address and a password
        // are stored.
        if (string.IsNullOrWhiteSpace(configuration.RouterAddress) || !hasPassword)
            return new RouterEvidence(
                new ManagedPortsStatus(configuration, gateway, hasPassword, false,
                    "Enter the router address and password, then save to inspect forwarding rules.", []), []);
        return await ReadSignedInAsync(configuration, gateway, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields nothing for a profile that does not manage the firewall, and one requirement per
    /// inbound firewall requirement of its package, with the port range resolved from the profile's
    /// network settings.
    /// </summary>
    internal static IEnumerable<ManagedPortRequirement> RequirementsFor(ServerProfile effective)
    {
        if (!effective.ManageWindowsFirewall)
            yield break;
        // Outbound requirements never become router forwards.
        foreach (var requirement in effective.Package.FirewallRequirements.Where(item => item.Direction == FirewallDirection.Inbound))
        {
            var range = requirement.ResolvePortRange(effective.Network);
            yield return new ManagedPortRequirement(
                effective.Id,
                effective.DisplayName,
                // A short DNS label ("pzprofile") beats a clipped packaged name ("projectzomboidfiles").
                ApplicationName(effective.RouterNameBasis ?? effective.DisplayName, effective.Package.DisplayName),
                range.StartPort,
                range.EndPort,
                requirement.Protocol);
        }
    }

    // A short display name survives whole. A longer one is cut to fit the 11-character cap, keeping up to
    // three trailing digits so a distinguishing number at the end is never the thing lost.
    internal static string ApplicationName(string displayName, string? gameName = null)
    {
        // Keeps only ASCII letters, digits, '-' and '_'; a name of up to 11 such characters is
        // kept whole, so "Valheim 2" becomes "*Valheim2".
        var accepted = new string(displayName.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_').ToArray());
        if (accepted.Length <= 11)
            return "*" + accepted;
        // With no game name, or when the name is the game's own name, the first 11 characters are
        // kept. Classify uses this form to normalise names read from the router.
        if (gameName is null || string.Equals(displayName, gameName, StringComparison.Ordinal))
            return "*" + accepted[..11];
        // Counts trailing digits. For "Projectzomboid2" with a different game name: one digit, so
        // the tail is "2", the first 10 characters are kept and the result is "*Projectzom2". With
        // no trailing digits the last three characters are kept, and with more than three digits
        // only three are.
        var digits = accepted.Length - accepted.TrimEnd("0123456789".ToCharArray()).Length;
        var keep = digits is >= 1 and <= 3 ? digits : 3;
        var tail = accepted[^keep..];
        return "*" + accepted[..(11 - tail.Length)] + tail;
    }

    /// <summary>
    /// Gives one requirement its verdict against the router table and this host's LAN address. Only
    /// enabled rules of the same protocol whose inclusive range overlaps the requirement take part;
    /// for example, a UDP rule 16261–16261 overlaps a UDP requirement 16261–16262.
    /// </summary>
    internal static ManagedPortRuleStatus Classify(ManagedPortRequirement requirement, IReadOnlyList<ManagedPortRule> rules, string? localLanIpv4)
    {
        // The same 512-row bound as ValidateInventory, checked here because Classify is also
        // called on tables from ReadRulesAsync that were not validated.
        if (rules.Count > 512)
            throw new InvalidDataException("The router forwarding inventory exceeds the supported inspection limit.");
        var overlapping = rules.Where(rule =>
                rule.Enabled &&
                rule.Protocol == requirement.Protocol &&
                rule.StartPort <= requirement.EndPort &&
                !(requirement.StartPort > rule.EndPort))
            .ToArray();
        // Competing enabled rules are reported first and never resolved automatically; Apply skips
        // this state.
        if (ManagedPortConflictDetector.Find(overlapping).Count != 0)
        {
            return new ManagedPortRuleStatus(
                requirement,
                ManagedPortRuleState.DuplicateConflict,
                overlapping[0],
                "Duplicate forwarding conflict: multiple enabled " +
                requirement.Protocol.ToString().ToUpperInvariant() +
                " rules claim the same external port within this endpoint. Review all matching rules on the configured router; Peldedex will not select a target automatically.");
        }
        // An exact match covers the same start and end port; it is chosen only from the enabled,
        // same-protocol overlaps.
        var exact = overlapping.FirstOrDefault(rule =>
            rule.StartPort == requirement.StartPort && rule.EndPort == requirement.EndPort);
        // With no enabled overlap, a disabled rule on the exact endpoint and protocol is still
        // returned, so Apply replaces it in place instead of adding a second row.
        if (overlapping.Length == 0)
        {
            var identical = rules.FirstOrDefault(rule =>
                rule.StartPort == requirement.StartPort &&
                rule.EndPort == requirement.EndPort &&
                rule.Protocol == requirement.Protocol);
            return new ManagedPortRuleStatus(
                requirement,
                ManagedPortRuleState.Missing,
                identical,
                identical is null ? "No matching router rule exists." : "The matching router rule is disabled.");
        }
        // An exact rule counts as Managed only when its normalised name matches, it carries the
        // '*' marker, it targets this host and it is enabled. A marked rule that fails any of
        // these is ManagedElsewhere; an unmarked one is LegacyConflict.
        if (exact is not null)
        {
            // The router's name is stripped of '*' and normalised with no game name before
            // comparing, ignoring case, with the requirement's name.
            if (ApplicationName(exact.Application.TrimStart('*')).Equals(requirement.Application, StringComparison.OrdinalIgnoreCase) &&
                exact.Application.StartsWith('*') &&
                exact.TargetIpv4 == localLanIpv4 &&
                exact.Enabled)
            {
                return new ManagedPortRuleStatus(
                    requirement,
                    ManagedPortRuleState.Managed,
                    exact,
                    "Managed by Peldedex.");
            }
            // Marked rules can be taken over with TakeOverProfileAsync; unmarked ones need Apply
            // with ownership taken.
            return new ManagedPortRuleStatus(
                requirement,
                exact.Application.StartsWith('*') ? ManagedPortRuleState.ManagedElsewhere : ManagedPortRuleState.LegacyConflict,
                exact,
                exact.Application.StartsWith('*')
                    ? $"Peldedex-managed on {exact.TargetIpv4}; take over to retarget it to this Host."
                    : "A legacy router rule claims this endpoint; take ownership to rename it for Peldedex.");
        }

        // Shared router rows can be intentionally broader than a single profile.
        var coveringTarget = overlapping.FirstOrDefault(rule =>
            rule.Protocol == requirement.Protocol && rule.StartPort <= requirement.StartPort &&
            rule.EndPort >= requirement.EndPort && rule.Enabled &&
            string.Equals(rule.TargetIpv4, localLanIpv4, StringComparison.Ordinal));
        if (coveringTarget is not null)
        {
            return new ManagedPortRuleStatus(
                requirement,
                coveringTarget.Application.StartsWith('*') ? ManagedPortRuleState.Managed : ManagedPortRuleState.LegacyConflict,
                coveringTarget,
                coveringTarget.Application.StartsWith('*')
                    ? "A Peldedex-managed router range covers this port."
                    : "An enabled legacy router range already covers this port on this Peldedex host. It can remain in place, or be adopted by Peldedex when the shared range is reviewed.");
        }
        // Any remaining overlap is someone else's: a marked one points the owner to the old-rules
        // list, an unmarked one must be removed by hand.
        var first = overlapping.FirstOrDefault();
        return new ManagedPortRuleStatus(
            requirement,
            first is null ? ManagedPortRuleState.Missing : ManagedPortRuleState.ForeignConflict,
            first,
            first is null
                ? "No matching router rule exists."
                : first.Application.StartsWith('*')
                    ? "Another Peldedex rule sits on this port. Delete it under Possible old Peldedex rules below if nothing else uses it; Peldedex can then manage this port."
                    : "A different router range overlaps this endpoint and must be removed manually before Peldedex can manage it.");
    }

    /// <summary>
    /// Throws when any other enabled rule of the same protocol overlaps the requirement, so a
    /// take-over never leaves two enabled rules claiming the same port. The row being retargeted is
    /// excluded by index, not by value.
    /// </summary>
    private static void EnsureNoCompetingForward(ManagedPortRequirement requirement, IReadOnlyList<ManagedPortRule> rules, int selectedIndex)
    {
        if (rules.Count > 512 || rules.Where((_, index) => index != selectedIndex).Any(rule =>
            rule.Enabled &&
            rule.Protocol == requirement.Protocol &&
            rule.StartPort <= requirement.EndPort &&
            !(requirement.StartPort > rule.EndPort)))
        {
            throw new InvalidOperationException(
                "Duplicate forwarding conflict: remove the competing enabled rule manually before retargeting this endpoint. No router rules were changed.");
        }
    }

    /// <summary>
    /// Endpoint identity for replacing rows: start port, end port and protocol, ignoring name,
    /// target and enabled state.
    /// </summary>
    private static bool SameEndpoint(ManagedPortRule left, ManagedPortRule right)
        => left.StartPort == right.StartPort && left.EndPort == right.EndPort && left.Protocol == right.Protocol;

    /// <summary>
    /// Rejects tables above 512 rows and runs each rule through the shared rule validator; any
    /// failure is an InvalidDataException.
    /// </summary>
    private static void ValidateInventory(IReadOnlyList<ManagedPortRule> rules)
    {
        if (rules.Count > 512)
            throw new InvalidDataException("The router table exceeds the supported bound.");
        foreach (var rule in rules)
            ManagedPortRuleValidator.Validate(rule);
    }

    /// <summary>
    /// Inclusive range overlap on the same protocol; a rule 100–200 and a requirement 200–300 match
    /// at port 200. Enabled state is not considered.
    /// </summary>
    private static bool MatchesActiveRange(ManagedPortRule rule, ManagedPortRequirement requirement)
        => rule.Protocol == requirement.Protocol
           && rule.StartPort <= requirement.EndPort
           && requirement.StartPort <= rule.EndPort;

    /// <summary>A rule that sits on a port a current server needs, under a name Peldedex did not give it
    /// (*Pzfilesdev when the server still wants *Projectz). That is another game's rule or another Peldedex
    /// PC's, and only receives the editable low-risk action; its legacy/identical marker is not ownership.
    /// Only ranges still needed count — one Peldedex no longer knows about has no server above to be shown under.</summary>
    internal static bool BlocksUnderAnotherName(ManagedPortRule rule, IReadOnlyList<ManagedPortRequirement> requirements)
    {
        // Unmarked rules are never in this category; they are read-only in the list below.
        if (!rule.Application.StartsWith('*'))
            return false;
        // A marked rule blocks under another name only when every overlapping requirement wants a
        // different name; if any one uses its name, it is not blocking.
        var matching = requirements.Where(requirement => MatchesActiveRange(rule, requirement)).ToArray();
        return matching.Length != 0
               && matching.All(requirement => !string.Equals(rule.Application, requirement.Application, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Bounded and deterministic: a list row never rereads the router. The additionally-selected set
    /// prevents duplicate equal rows from making one current/covering selected row the other row's Shared.</summary>
    internal static IReadOnlyList<ManagedPortAdditionalRule> ProjectAdditionalRules(
        IReadOnlyList<ManagedPortRule> rules,
        IReadOnlyList<ManagedPortRequirement> requirements,
        IReadOnlyList<ManagedPortRuleStatus> projected)
    {
        ValidateInventory(rules);
        // The rules Classify picked for a requirement. The first copy of each is left out of the
        // extra list; further equal copies are listed because additionallySelected refuses them a
        // second time.
        var selected = projected.Where(item => item.ExistingRule is not null).Select(item => item.ExistingRule!).Distinct().ToHashSet();
        var additionallySelected = new HashSet<ManagedPortRule>();
        var additional = new List<ManagedPortAdditionalRule>();
        foreach (var rule in rules)
        {
            // A rule with an equal twin in the table is never deletable, because a deletion by
            // value could not tell the two apart.
            var unique = rules.Count(other => other == rule) == 1;
            var blocksUnderAnotherName = unique && BlocksUnderAnotherName(rule, requirements);
            // A row is listed when it blocks under another name, was not picked by any
            // requirement, or is a repeat copy of a picked row.
            if (blocksUnderAnotherName || !selected.Contains(rule) || !additionallySelected.Add(rule))
            {
                var managedSyntax = rule.Application.StartsWith('*');
                // A managed-looking row a current requirement needs is a potential conflict, not an
                // uninstalled game's leftover — and a managed row blocking another name is the exact
                // stray Apply preserves rather than deletes.
                var needed = requirements.Any(requirement => MatchesActiveRange(rule, requirement));
                // Deletable only when marked, unique, and either blocking under another name or
                // not needed by any current requirement; DeleteOldRuleCoreAsync applies the same
                // two tests again before writing.
                additional.Add(new ManagedPortAdditionalRule(
                    rule,
                    managedSyntax,
                    CanDelete: managedSyntax && unique && (blocksUnderAnotherName || !needed),
                    !managedSyntax ? "Other router rule; read-only in Peldedex." :
                    blocksUnderAnotherName ? "Marked rule under another name sits on a port a server here needs: another game's rule or another Peldedex PC's. Delete it only if nothing else uses it; Peldedex can then add this server's rule." :
                    needed ? "Marked rule overlaps a current requirement. Deletion is disabled; the marker does not prove ownership." :
                    !unique ? "Identical marked rows are ambiguous. Deletion is disabled." :
                    "Possible old, other-host or conflicting marked rule; ownership is unconfirmed. Delete only after explicit review."));
            }
        }
        return additional;
    }

    /// <summary>
    /// Saves the router settings and password under the mutation gate, then returns a forced fresh
    /// status.
    /// </summary>
    public Task<ManagedPortsStatus> SaveAsync(
        ManagedPortsSavePayload payload, CancellationToken cancellationToken = default, IOperationSteps? steps = null)
        => MutateAsync(() => SaveCoreAsync(payload, cancellationToken, steps), cancellationToken);

    private async Task<ManagedPortsStatus> SaveCoreAsync(
        ManagedPortsSavePayload payload, CancellationToken cancellationToken, IOperationSteps? steps)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A blank password with the clear flag is not an error; only a real password together with
        // clearing is.
        if (payload.ClearRouterPassword && !string.IsNullOrWhiteSpace(payload.RouterPassword))
            throw new ArgumentException("Enter a router password or clear it, not both.", nameof(payload));
        // Cleared before the store changes so no read returns evidence tied to the old settings.
        cachedEvidence = null;
        var existing = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // Addresses are compared trimmed and by exact case. A changed address drops the last
        // match, the allowed untested package and the reported-wrong driver, since they described
        // the previous router; otherwise the stored allowed and reported ids are kept and the
        // payload's other fields win.
        var candidate = !string.Equals(
                existing.RouterAddress.Trim(),
                payload.Configuration.RouterAddress.Trim(),
                StringComparison.Ordinal)
            ? payload.Configuration with
            {
                LastMatchedRouterDriverId = string.Empty,
                AllowedUntestedRouterPackageId = string.Empty,
                ReportedWrongRouterDriverId = string.Empty,
            }
            : payload.Configuration with
            {
                AllowedUntestedRouterPackageId = existing.AllowedUntestedRouterPackageId,
                ReportedWrongRouterDriverId = existing.ReportedWrongRouterDriverId,
            };
        // The store's returned copy is discarded; GetStatusAsync below reads the configuration
        // again.
        _ = await configurationStore.SaveAsync(candidate, cancellationToken).ConfigureAwait(false);
        // A blank or whitespace password leaves the stored one as it is.
        if (payload.ClearRouterPassword)
            await secretStore.ClearPasswordAsync(cancellationToken).ConfigureAwait(false);
        else if (!string.IsNullOrWhiteSpace(payload.RouterPassword))
            await secretStore.SetPasswordAsync(payload.RouterPassword, cancellationToken).ConfigureAwait(false);
        // Forced, so the status shown after a save always comes from a new router read and not
        // from the ten-minute cache.
        return await GetStatusAsync(cancellationToken, force: true, steps).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds or fixes forwards for every current requirement in one router write, then refreshes.
    /// </summary>
    public Task<ManagedPortsStatus> ApplyAsync(
        ManagedPortsApplyPayload payload, CancellationToken cancellationToken = default)
        => MutateAsync(() => ApplyCoreAsync(payload, cancellationToken), cancellationToken);

    /// <summary>
    /// Order matters: enabled check, password, router operations, this host's address,
    /// requirements, then the live table. Anything missing stops before the table is read or
    /// written.
    /// </summary>
    private async Task<ManagedPortsStatus> ApplyCoreAsync(
        ManagedPortsApplyPayload payload, CancellationToken cancellationToken)
    {
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await PasswordForChangeAsync(
                "Enter the router password before applying managed ports.",
                cancellationToken)
            .ConfigureAwait(false);
        var (operations, driver) = await ResolveOperationsAsync(configuration, password, cancellationToken)
            .ConfigureAwait(false);
        // A forward cannot be aimed without this host's address, so its absence throws instead of
        // writing a guessed target.
        var localLanIpv4 = LocalLanIpv4Resolver.TryDiscover(configuration.RouterAddress)
            ?? throw new InvalidOperationException("Peldedex could not determine this host's routed LAN IPv4 address.");
        var requirements = await GetRequirementsAsync(cancellationToken).ConfigureAwait(false);
        var existing = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        _ = ManagedPortConflictDetector.Find(existing);
        var next = existing.ToList();
        // Each requirement is classified against the table as read, not against rows added earlier
        // in this loop.
        foreach (var requirement in requirements)
        {
            var current = Classify(requirement, existing, localLanIpv4);
            // States that stay untouched: already managed, any conflict, marked rules for another
            // host, and legacy rules unless the owner chose to take ownership. Missing rows and,
            // with that choice, legacy rows are written.
            if (current.State is ManagedPortRuleState.Managed or
                ManagedPortRuleState.DuplicateConflict or
                ManagedPortRuleState.ForeignConflict or
                ManagedPortRuleState.ManagedElsewhere ||
                current.State == ManagedPortRuleState.LegacyConflict && !payload.TakeOwnershipOfLegacyRules)
            {
                continue;
            }
            var managed = new ManagedPortRule(
                requirement.Application,
                requirement.StartPort, requirement.EndPort, requirement.Protocol, localLanIpv4, Enabled: true);
            // Only a missing requirement or one whose found rule has the same endpoint is written;
            // a legacy range that merely covers the ports is left alone rather than split.
            var replaceable = current.ExistingRule is null || SameEndpoint(current.ExistingRule, managed);
            if (replaceable)
            {
                // The first row with the same endpoint is overwritten in place, keeping its
                // position in the router's order; otherwise the new rule is appended.
                var index = next.FindIndex(rule => SameEndpoint(rule, managed));
                if (index >= 0) next[index] = managed; else next.Add(managed);
            }
        }
        // Record the router's reported address first: if this write is interrupted, startup can
        // notice the move and update any forwards that did land.
        if (hostAddresses is not null)
            await hostAddresses.SetAsync(configuration.RouterAddress, localLanIpv4, cancellationToken).ConfigureAwait(false);
        // No change to send: the router is not written, and a forced read still refreshes the
        // status.
        if (next.SequenceEqual(existing))
            return await GetStatusAsync(cancellationToken, force: true).ConfigureAwait(false);

        // The whole planned table is sent in one call.
        await operations.ApplyRulesAsync(configuration, password, next, cancellationToken).ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retargets every router rule of one profile to this host, for rules already marked as
    /// Peldedex's but aimed elsewhere.
    /// </summary>
    public Task<ManagedPortsStatus> TakeOverProfileAsync(
        Guid profileId, CancellationToken cancellationToken = default)
        => MutateAsync(() => TakeOverProfileCoreAsync(profileId, cancellationToken), cancellationToken);

    /// <summary>
    /// Every requirement is checked before anything is sent, so one failing port means no router
    /// write for any of them.
    /// </summary>
    private async Task<ManagedPortsStatus> TakeOverProfileCoreAsync(
        Guid profileId, CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await PasswordForChangeAsync(
                "Enter the router password before taking over managed ports.",
                cancellationToken)
            .ConfigureAwait(false);
        var (operations, _) = await ResolveOperationsAsync(configuration, password, cancellationToken)
            .ConfigureAwait(false);
        var localLanIpv4 = LocalLanIpv4Resolver.TryDiscover(configuration.RouterAddress)
            ?? throw new InvalidOperationException("Peldedex could not determine this host's routed LAN IPv4 address.");
        // A profile deleted since it was shown throws before the router is read.
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected server profile no longer exists.");
        var requirements = (await GetRequirementsAsync(cancellationToken).ConfigureAwait(false))
            .Where(requirement => requirement.ProfileId == profileId)
            .ToArray();
        if (requirements.Length == 0)
            throw new InvalidOperationException(
                $"{profile.DisplayName} has no direct-connect router forwards to take over.");

        var rules = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        var changes = new List<(int Index, ManagedPortRule Rule)>();
        foreach (var requirement in requirements)
        {
            // Uses the first row on the exact endpoint whatever its name, target or enabled state.
            var index = rules.ToList().FindIndex(rule =>
                rule.StartPort == requirement.StartPort &&
                rule.EndPort == requirement.EndPort &&
                rule.Protocol == requirement.Protocol);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    $"The router has no exact managed rule for {profile.DisplayName} port {requirement.StartPort}.");
            }
            var current = rules[index];
            // Runs before the marker check, so a competing enabled rule is reported even when the
            // chosen row is unmarked.
            EnsureNoCompetingForward(requirement, rules, index);
            // Only '*'-marked rows may be retargeted here; unmarked ones go through Apply with
            // ownership.
            if (!current.Application.StartsWith('*'))
            {
                throw new InvalidOperationException(
                    $"Router port {requirement.StartPort} is not marked as Peldedex-managed and cannot be taken over here.");
            }
            changes.Add((index, current with
            {
                Application = requirement.Application,
                TargetIpv4 = localLanIpv4,
                Enabled = true,
            }));
        }
        // Each change replaces its row by index, so the table keeps its order and row count.
        var next = rules.ToList();
        foreach (var change in changes)
            next[change.Index] = change.Rule;
        await operations.ApplyRulesAsync(configuration, password, next, cancellationToken).ConfigureAwait(false);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one change at a time. Changes call GetStatusAsync, which takes the other semaphore, so
    /// this does not wait on itself.
    /// </summary>
    private async Task<ManagedPortsStatus> MutateAsync(Func<Task<ManagedPortsStatus>> action, CancellationToken token)
    {
        await mutationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            mutationGate.Release();
        }
    }

    /// <summary>
    /// Deletes one reviewed router row, or one reviewed empty row, after checking that nothing
    /// changed since review.
    /// </summary>
    public Task<ManagedPortsStatus> DeleteOldRuleAsync(DeleteOldManagedPortRulePayload payload, CancellationToken cancellationToken = default)
        => MutateAsync(() => DeleteOldRuleCoreAsync(payload, cancellationToken), cancellationToken);

    /// <summary>
    /// Every check below runs before the single write: the row is unique, still not needed, and the
    /// configuration, requirements and table read the same twice.
    /// </summary>
    private async Task<ManagedPortsStatus> DeleteOldRuleCoreAsync(DeleteOldManagedPortRulePayload payload, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // An empty-row deletion takes its own path, which also refuses a payload that names a rule
        // too.
        if (payload.ExpectedEmptyRow is not null)
            return await DeleteEmptyRowCoreAsync(payload, token).ConfigureAwait(false);
        if (payload.ExpectedRule is null)
            throw new InvalidDataException("Select exactly one inspected router row.");
        // The payload is validated first because its address and rule are compared with live data
        // and the rule is matched by value.
        ManagedPortRuleValidator.ValidateDeletion(payload.ExpectedRouterAddress, payload.ExpectedRule);
        var configuration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        EnsureEnabled(configuration);
        // The address is compared exactly, so a router changed in another window is never edited
        // from a stale review.
        if (configuration.RouterAddress != payload.ExpectedRouterAddress)
            throw new InvalidOperationException("The configured router changed. Refresh before deleting a selected row.");
        var password = await PasswordForChangeAsync(
                "Enter the router password before deleting a selected row.",
                token)
            .ConfigureAwait(false);
        var (operations, driver) = await ResolveOperationsAsync(configuration, password, token).ConfigureAwait(false);
        var requirements = await GetRequirementsAsync(token).ConfigureAwait(false);
        var existing = (await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false)).ToArray();
        ValidateInventory(existing);
        // Matching is by full value; zero or several equal rows both refuse, since deleting one of
        // two twins could remove the wrong one.
        var matches = existing.Select((rule, index) => (rule, index)).Where(item => item.rule == payload.ExpectedRule).ToArray();
        if (matches.Length != 1)
            throw new InvalidOperationException("The selected router row is missing, changed or duplicated. Refresh; no rules were changed.");
        // A row overlapping a current requirement is refused unless it is a marked rule under
        // another name, the case the extra-rules list offers for deletion.
        if (requirements.Any(requirement => MatchesActiveRange(payload.ExpectedRule, requirement)) && !BlocksUnderAnotherName(payload.ExpectedRule, requirements))
            throw new InvalidOperationException("The selected rule overlaps a current server requirement and cannot be deleted here.");
        // Removes by index, keeping the order of every other row.
        var next = existing.Where((_, index) => index != matches[0].index).ToArray();
        // Configuration and requirements are read again and compared with the first reads; any
        // difference refuses the deletion.
        var currentConfiguration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        var currentRequirements = await GetRequirementsAsync(token).ConfigureAwait(false);
        if (currentConfiguration != configuration || !requirements.SequenceEqual(currentRequirements))
            throw new InvalidOperationException("Router configuration or current server requirements changed. Refresh; no rules were changed.");
        // A second table read must equal the first, so a change made on the router during review
        // is not overwritten.
        var currentRules = (await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false)).ToArray();
        ValidateInventory(currentRules);
        if (!existing.SequenceEqual(currentRules))
            throw new InvalidOperationException("The router table changed during review. Refresh; no rules were changed.");
        // A last comparison after that read, narrowing the window in which something could change
        // before the write.
        if (await configurationStore.GetAsync(token).ConfigureAwait(false) != configuration ||
            !currentRequirements.SequenceEqual(await GetRequirementsAsync(token).ConfigureAwait(false)))
            throw new InvalidOperationException("Router configuration or server requirements changed during the final table read. Refresh; no rules were changed.");
        // Cleared before the write so no status read serves the table being changed.
        cachedEvidence = null;
        IReadOnlyList<ManagedPortRule> after;
        try
        {
            // The earlier table goes along as the expected snapshot together with the desired
            // result.
            await operations.ApplyRulesPreservingSnapshotAsync(configuration, password, existing, next, token).ConfigureAwait(false);
            after = await operations.ReadRulesForDeletionAsync(configuration, password, token).ConfigureAwait(false);
            ValidateInventory(after);
            // The table must read back exactly as planned, in order; any difference, or any other
            // exception here including cancellation, becomes the single message below.
            if (!next.SequenceEqual(after)) throw new InvalidDataException();
        }
        catch (Exception) { throw new InvalidOperationException("The router update could not be verified and the selected rule may already have been removed. Inspect and refresh the router table; do not retry the selected deletion automatically."); }
        // A general inventory can legitimately hold rows DD-WRT's dedicated table cannot;
        // re-read with it so the verified-deletion view matches inspection.
        var verificationReadback = await operations.ReadInventoryAsync(configuration, password, token).ConfigureAwait(false);
        if (!verificationReadback.Rules.SequenceEqual(after))
            throw new InvalidOperationException("The router table changed after deletion. Refresh before continuing.");
        // Built from the verified readback instead of a forced refresh, so the status shown is the
        // table just checked, stamped with the current time.
        var captured = new RouterEvidence(
            new ManagedPortsStatus(configuration, DdwrtPortForwardingClient.DiscoverGatewayIpv4(configuration.RouterAddress), true, true,
                "The selected row was removed and the complete ordered remaining table was verified.", [])
            {
                CheckedAtUtc = _time.GetUtcNow(),
                EmptyRows = verificationReadback.EmptyRows,
                RouterIdentity = new ManagedPortsRouterIdentity(driver.Id, driver.DisplayName, true, true, $"Peldedex identified {driver.DisplayName} on {configuration.RouterAddress}.")
                {
                    HoverText = routerDrivers?.TestedHoverText(driver),
                },
                HostAdapter = HostAdapterProbe(configuration.RouterAddress),
                EffectiveRouterAddress = configuration.RouterAddress,
            }, after.ToArray());
        // Stored as the cache, so the next status call within ten minutes returns this verified
        // table.
        cachedEvidence = captured;
        return ProjectRequirements(captured, currentRequirements);
    }

    /// <summary>
    /// Deletes one empty row through the DD-WRT client, whichever driver the registry would match.
    /// </summary>
    private async Task<ManagedPortsStatus> DeleteEmptyRowCoreAsync(
        DeleteOldManagedPortRulePayload payload,
        CancellationToken token)
    {
        var expected = payload.ExpectedEmptyRow!;
        if (payload.ExpectedRule is not null)
            throw new InvalidDataException("Select one router row, not two.");
        ManagedPortRuleValidator.ValidateEmptyRowDeletion(payload.ExpectedRouterAddress, expected);
        var configuration = await configurationStore.GetAsync(token).ConfigureAwait(false);
        EnsureEnabled(configuration);
        if (configuration.RouterAddress != payload.ExpectedRouterAddress)
            throw new InvalidOperationException("The configured router changed. Refresh before deleting a row.");
        // Unlike other changes, an empty password is never used here; a stored one is required.
        var password = await secretStore.GetPasswordAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Enter the router password before deleting a row.");
        // The inspected empty row must still appear in the live inventory, compared by value.
        var inventory = await client.ReadInventoryAsync(configuration, password, token).ConfigureAwait(false);
        if (!inventory.EmptyRows.Contains(expected))
            throw new InvalidOperationException("The inspected empty row or table changed. Refresh; nothing was deleted.");
        var before = configuration;
        // The configuration is read again and must equal the one used for the inventory read.
        if (before != await configurationStore.GetAsync(token).ConfigureAwait(false))
            throw new InvalidOperationException("Router configuration changed. Refresh; nothing was deleted.");
        cachedEvidence = null;
        try
        {
            // Any failure, including cancellation, is reported as unverified, and no retry is
            // made.
            await client.DeleteEmptyRowAsync(configuration, password, expected, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw new InvalidOperationException("Empty router row deletion could not be verified. Refresh and inspect the table before retrying; no automatic retry was made.");
        }
        return await RefreshAndCaptureAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Steps are counted from 1; given text replaces the label, as when a failure is being undone.
    /// </summary>
    private static void Report(IOperationSteps? steps, IReadOnlyList<string> labels, int step, string? text = null)
        => steps?.Report(step, text ?? labels[step - 1] + "…");

    /// <summary>
    /// Every change ends here so its returned status comes from a new router read under the status
    /// gate.
    /// </summary>
    private Task<ManagedPortsStatus> RefreshAndCaptureAsync(CancellationToken token)
        => GetStatusAsync(token, force: true);

    /// <summary>
    /// Shared check for every change; a turned-off configuration throws before any password or
    /// router access.
    /// </summary>
    private static void EnsureEnabled(ManagedPortsConfiguration configuration)
    {
        if (!configuration.Enabled)
            throw new InvalidOperationException("Managed Ports is turned off. Turn it on and save the router configuration before changing a game forward.");
    }

    /// <summary>
    /// Returns operations for a change and throws when none may be used: the DD-WRT driver without
    /// a registry, the password-free driver for an empty password, otherwise a confident, entitled,
    /// operable detection.
    /// </summary>
    private async Task<(IManagedPortsRouterOperations Operations, ManagedPortsRouterDriverDescriptor Driver)> ResolveOperationsAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        if (routerDrivers is null)
            return (new DdwrtManagedPortsRouterDriver(client), DdwrtManagedPortsRouterDriver.DescriptorValue);
        // An empty password comes from PasswordForChangeAsync when the registry exists but no
        // password is stored.
        if (password.Length == 0)
        {
            var (freeOperations, freeDriver) = await ResolveFreeOperationsAsync(
                    configuration,
                    cancellationToken)
                .ConfigureAwait(false);
            return (freeOperations, freeDriver);
        }
        var detection = await routerDrivers.ResolveAsync(configuration, password, cancellationToken)
            .ConfigureAwait(false);
        // An unsure or unentitled detection stops the change with the detection's own explanation.
        if (!detection.IsConfident || detection.NotEntitled is not null)
            throw new InvalidOperationException(detection.Detail + " No router rule was changed.");
        // A guidance-only router keeps its guidance text; any other inoperable driver is named as
        // not supported.
        if (!routerDrivers.TryGetOperations(detection.Driver.Id, out var operations) || operations is null)
            throw new InvalidOperationException(
                (routerDrivers.GivesGuidance(detection.Driver.Id)
                    ? detection.Detail
                    : $"{detection.Driver.DisplayName} cannot manage port forwarding in this Peldedex build.") +
                " No router rule was changed.");
        return (operations, detection.Driver);
    }

    /// <summary>
    /// Collects requirements from every stored profile in store order; one profile that cannot be
    /// resolved fails the whole list instead of leaving it short.
    /// </summary>
    private async Task<IReadOnlyList<ManagedPortRequirement>> GetRequirementsAsync(CancellationToken cancellationToken)
    {
        var requirements = new List<ManagedPortRequirement>();
        foreach (var profile in await profileStore.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            // Skipped before resolving, so profiles that do not manage the firewall never touch
            // their package.
            if (!profile.ManageWindowsFirewall)
                continue;
            var effectiveProfile = profile;
            try
            {
                // A missing resolver throws inside the try, so it produces the same
                // package-verification message as a failed resolution.
                effectiveProfile = (await (runtimeProfileResolver ?? throw new InvalidOperationException())
                        .ResolveAsync(profile, cancellationToken).ConfigureAwait(false))
                    .Profile;
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or
                UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or
                InvalidOperationException or ArgumentException)
            {
                // This admission must never execute a partially verified adapter entrypoint.
                throw new InvalidOperationException(
                    "Managed Ports could not verify an installed game package. Repair or update the package before inspecting or changing router rules.");
            }
            // RequirementsFor checks the firewall flag again, on the resolved profile.
            requirements.AddRange(RequirementsFor(effectiveProfile));
        }
        return requirements;
    }

    /// <summary>
    /// Earliest time FollowHostAddressAsync may try again after a failure; MinValue lets the first
    /// attempt run.
    /// </summary>
    private DateTimeOffset nextFollowAttemptUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Injected probe or the default adapter resolver; also used to describe the adapter in every
    /// status.
    /// </summary>
    private Func<string?, ManagedPortsHostAdapter?> HostAdapterProbe
        => hostAdapterProbe ?? ((Func<string?, ManagedPortsHostAdapter?>)HostNetworkAdapterResolver.TryDescribe);

    /// <summary>
    /// Finds this PC's routed LAN IPv4 for a router address, used to notice when the PC's address
    /// has moved.
    /// </summary>
    private Func<string, string?> HostAddressProbe
        => hostAddressProbe ?? ((Func<string, string?>)LocalLanIpv4Resolver.TryDiscover);

    /// <summary>
    /// The name sent with a new DHCP reservation; the machine name unless one was given.
    /// </summary>
    private string? HostName
        => hostName ?? Environment.MachineName;

    // Reservations only where the router is one Peldedex edits and an adapter to reserve exists.
    private async Task<ManagedPortsHostReservationStatus?> ReadHostReservationAsync(
        object operations, ManagedPortsRouterDriverDescriptor driver,
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        // ClassifyAdapter returns a status when there is no suitable adapter, and that status is
        // shown as is.
        var adapter = HostAdapterProbe(configuration.RouterAddress);
        var absence = ManagedPortsHostReservationPlanner.ClassifyAdapter(adapter, configuration.RouterAddress);
        if (absence is not null)
            return absence;
        // Support is a capability of the operations object, checked by type and its own flag.
        if (operations is not IManagedPortsRouterReservations reservations || !reservations.SupportsReservations)
            return new ManagedPortsHostReservationStatus(
                ManagedPortsHostReservationState.Unavailable,
                $"Peldedex can't reserve addresses on {driver.Label}. To keep this PC's address, add a DHCP reservation for this adapter in the router's admin page.")
            {
                Adapter = adapter,
            };
        // A non-null adapter is assumed here because ClassifyAdapter returned no reason to stop.
        try
        {
            var dhcp = await reservations.ReadReservationsAsync(
                    configuration, password, adapter!.Ipv4, cancellationToken)
                .ConfigureAwait(false);
            return ManagedPortsHostReservationPlanner.Classify(adapter, dhcp, driver.Label);
        }
        catch (Exception exception) when ((exception is HttpRequestException or InvalidOperationException
                or InvalidDataException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            // A wrong address, a refused request or an unanswered router is not a claim that this
            // PC holds the reservation — the card below says the read failed and changes nothing.
            logger?.LogWarning("Managed Ports could not read DHCP reservations on {Router}: {Reason} ({ExceptionType})",
                driver.Label, exception.Message, exception.GetType().Name);
            return new ManagedPortsHostReservationStatus(
                ManagedPortsHostReservationState.Unknown,
                $"Peldedex couldn't read {driver.Label}'s DHCP reservations. Your forwards aren't affected.")
            {
                Adapter = adapter,
            };
        }
    }

    /// <summary>Moves Peldedex's own forwards after this PC's address changes, then renews
    /// PCP/NAT-PMP leases when that is the matched router driver.</summary>
    internal async Task RunUpkeepAsync(CancellationToken cancellationToken)
    {
        // Upkeep needs management on, a router address and a registry; otherwise it returns
        // without taking the gate.
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (!configuration.Enabled || string.IsNullOrWhiteSpace(configuration.RouterAddress) || routerDrivers is null)
            return;
        // Holds the mutation gate for both moving forwards and renewing leases, so neither runs
        // during a user's change.
        await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await FollowHostAddressAsync(configuration, cancellationToken).ConfigureAwait(false);
            // Re-read after following so the lease decision uses the stored driver id as it is
            // now.
            configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
            // Lease renewal applies only when the last matched driver is exactly "nat-pmp-pcp".
            if (!string.Equals(configuration.LastMatchedRouterDriverId, "nat-pmp-pcp", StringComparison.Ordinal))
                return;
            foreach (var renewal in routerDrivers.LeaseRenewals)
            {
                // A nonzero count means forwards were renewed, so the cached table is dropped.
                var renewed = await renewal.RenewAsync(configuration, cancellationToken).ConfigureAwait(false);
                if (renewed is not 0)
                {
                    cachedEvidence = null;
                    logger?.LogInformation("Managed Ports renewed {Count} PCP/NAT-PMP forward(s) on {RouterAddress}.", renewed, configuration.RouterAddress);
                }
            }
        }
        finally { mutationGate.Release(); }
    }

    private async Task FollowHostAddressAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken)
    {
        // Does nothing without an address store, and waits out the retry interval after a failure.
        if (hostAddresses is null || _time.GetUtcNow() < nextFollowAttemptUtc)
            return;
        // No address found for this router means nothing to compare, and the recorded one stays.
        var current = HostAddressProbe(configuration.RouterAddress);
        if (current is null)
            return; // No routed address was found; nothing is moved.
        // The previous address is kept per router address, as Apply recorded it.
        var previous = await hostAddresses.GetAsync(configuration.RouterAddress, cancellationToken).ConfigureAwait(false);
        if (previous is null)
        {
            // The first upkeep pass records what is being managed; it never moves a forward.
            await hostAddresses.SetAsync(configuration.RouterAddress, current, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (previous == current)
            return;
        // Peldedex's own target only ever follows the address it recorded: a forward aimed at
        // anything else was routed by hand, and that is not the thing to rewrite because this PC moved.
        var password = await secretStore.GetPasswordAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
        try
        {
            // A missing password becomes an empty string here, so a password-free router can still
            // be followed through ResolveOperationsAsync.
            var (operations, driver) = await ResolveOperationsAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            var existing = await operations.ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            // Only rules ReconcilePlanner counts as owned and that target the recorded address are
            // retargeted; every other row is copied unchanged.
            var next = existing.Select(rule => ManagedPortsReconcilePlanner.IsOwned(rule) && rule.TargetIpv4 == previous ? rule with { TargetIpv4 = current } : rule).ToArray();
            // Counts changed rows by position; for example, two owned rules on the old address
            // give 2.
            var moved = existing.Zip(next).Count(pair => pair.First != pair.Second);
            if (moved > 0)
                await operations.ApplyRulesPreservingSnapshotAsync(configuration, password, existing, next, cancellationToken).ConfigureAwait(false);
            // The new address is recorded only after a successful write, or when nothing needed
            // moving, so a failed attempt is retried against the same previous address.
            await hostAddresses.SetAsync(configuration.RouterAddress, current, cancellationToken).ConfigureAwait(false);
            cachedEvidence = null;
            logger?.LogInformation(
                "Managed Ports: this PC's address changed from {Previous} to {Current}; {Count} of Peldedex's forwards on {Driver} were moved to it.",
                previous, current, moved, driver.Label);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or
            TaskCanceledException or InvalidDataException or IOException)
        {
            // A router that cannot be reached now is not asked again until the retry interval passes.
            cancellationToken.ThrowIfCancellationRequested();
            // The next attempt waits ten minutes; the recorded address is unchanged so that
            // attempt compares the same pair.
            nextFollowAttemptUtc = _time.GetUtcNow() + FollowRetryInterval;
            logger?.LogWarning("Managed Ports could not move Peldedex's forwards from {Previous} to {Current} yet: {Reason}",
                previous, current, exception.Message);
        }
    }

    /// <summary>
    /// Wait after a failed follow before the router is contacted again.
    /// </summary>
    private static readonly TimeSpan FollowRetryInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Seven labels for ReserveHostAddressCoreAsync, numbered 1 to 7 in its Report calls; steps 4
    /// and 5 are reported from reservation progress phases.
    /// </summary>
    internal static readonly IReadOnlyList<string> ReserveSteps =
    [
        "Opening router page",
        "Reading reservations",
        "Adding new entry",
        "Filling out static IP",
        "Waiting for save",
        "Checking it was saved",
        "Refreshing router view",
    ];
    /// <summary>
    /// Six labels for RemoveHostReservationCoreAsync, numbered 1 to 6; step 4 comes from the save
    /// phase.
    /// </summary>
    internal static readonly IReadOnlyList<string> RemoveSteps =
    [
        "Opening router page",
        "Reading reservations",
        "Removing this PC's entry",
        "Waiting for save",
        "Checking it was removed",
        "Refreshing router view",
    ];

    internal const string ReserveTitle = "Adding reservation";
    internal const string RemoveTitle = "Removing reservation";
    /// <summary>
    /// Reserve and remove share one key and differ in title, steps and texts.
    /// </summary>
    internal static readonly ProgressedChange ReserveChange = new(
        ReserveTitle,
        ReserveSteps,
        "managed-ports-host-reservation",
        PeldedexActivityOperation.ManagedPorts,
        "Reserve this PC's address",
        "This PC's address was reserved on the router.");

    internal static readonly ProgressedChange RemoveChange = new(
        RemoveTitle,
        RemoveSteps,
        "managed-ports-host-reservation",
        PeldedexActivityOperation.ManagedPorts,
        "Remove this PC's reservation",
        "This PC's reservation was removed from the router.");

    /// <summary>
    /// Pause between readbacks; with three reads the waits add up to at most one second.
    /// </summary>
    private static readonly TimeSpan ReservationVerifyDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Number of readbacks, counting the first, before a change counts as unconfirmed.
    /// </summary>
    private const int ReservationVerifyReads = 3;

    /// <summary>Reserves this PC's current address on the router. An add that fails or is not
    /// confirmed is undone before the error is reported.</summary>
    public Task<ManagedPortsStatus> ReserveHostAddressAsync(
        ManagedPortsHostReservationPayload payload, CancellationToken cancellationToken = default,
        IOperationSteps? steps = null)
        => MutateAsync(() => ReserveHostAddressCoreAsync(payload, steps, cancellationToken), cancellationToken);

    /// <summary>Removes exactly one record whose complete fields are this PC's hardware address and
    /// authored Peldedex tag, then verifies nothing else moved.</summary>
    public Task<ManagedPortsStatus> RemoveHostReservationAsync(
        ManagedPortsHostReservationPayload payload, CancellationToken cancellationToken = default,
        IOperationSteps? steps = null)
        => MutateAsync(() => RemoveHostReservationCoreAsync(payload, steps, cancellationToken), cancellationToken);

    /// <summary>
    /// Reads reservations, re-checks the plan on that read, adds one, then verifies it landed; a
    /// failed or unconfirmed add is undone before the error.
    /// </summary>
    private async Task<ManagedPortsStatus> ReserveHostAddressCoreAsync(
        ManagedPortsHostReservationPayload payload, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        Report(steps, ReserveSteps, 1);
        var (configuration, password, reservations, driver, adapter) =
            await PrepareHostReservationAsync(payload, cancellationToken).ConfigureAwait(false);
        // The adapter is classified again at write time, not only when the status was shown.
        var refusal = ManagedPortsHostReservationPlanner.ClassifyAdapter(adapter, configuration.RouterAddress);
        if (refusal is not null)
            throw new InvalidOperationException(refusal.Detail + " Nothing was changed.");

        Report(steps, ReserveSteps, 2);
        // This read is the baseline: verification and undo both compare against it.
        var before = await reservations.ReadReservationsAsync(
                configuration, password, adapter!.Ipv4, cancellationToken)
            .ConfigureAwait(false);
        var reservation = ManagedPortsHostReservationPlanner.Classify(adapter, before, driver.Label);
        // Re-reviewed on the current read: what the router holds now decides whether to write.
        if (!reservation.CanReserve)
            throw new InvalidOperationException(reservation.Detail + " Nothing was changed.");

        // The hardware address and IPv4 are taken from the probed adapter, which
        // PrepareHostReservationAsync checked against the payload.
        var mac = adapter.HardwareAddress;
        var address = adapter.Ipv4;
        try
        {
            Report(steps, ReserveSteps, 3);
            // Progress phases map to steps: fill-in is 4, save is 5, anything else stays at 3. The
            // listener is disposed when the add ends.
            using var progress = ReservationProgress.Listen(phase => Report(steps, ReserveSteps, phase switch
            {
                ReservationPhase.FillIn => 4,
                ReservationPhase.Save => 5,
                _ => 3,  // Opening the page.
            }));
            await reservations.AddReservationAsync(
                    configuration, password, HostName, mac, address, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && exception is not DhcpReservationGuardException)
        {
            // Runs for any failure except cancellation and the router guard's refusal; the
            // original exception is rethrown after the undo.
            Report(steps, ReserveSteps, 3, $"{driver.Label} reported a problem. Removing anything Peldedex added…");
            await UndoAddedReservationAsync(reservations, configuration, password, before, mac, address).ConfigureAwait(false);
            throw;
        }
        Report(steps, ReserveSteps, 6);
        // Confirmed only when the readback shows exactly this hardware address and IPv4 added to
        // the baseline.
        var landed = await VerifyReservationsAsync(reservations, configuration, password, address,
                after => ManagedPortsHostReservationPlanner.IsExactlyAdded(
                    before.Reservations, after.Reservations, mac, address), cancellationToken)
            .ConfigureAwait(false);
        // The undo removes only marked entries for this PC that were absent from the baseline.
        if (!landed)
        {
            Report(steps, ReserveSteps, 6, $"{driver.Label} didn't confirm the reservation. Removing Peldedex's attempt…");
            // Only what Peldedex itself added: the verification has to be able to tell its own attempt.
            await UndoAddedReservationAsync(reservations, configuration, password, before, mac, address).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"{driver.Label} didn't confirm the reservation, so Peldedex removed its attempt. Nothing else was changed.");
        }
        logger?.LogInformation("Reserved this PC's address {Ipv4} on {Router}", address, driver.Label);
        cachedEvidence = null;
        Report(steps, ReserveSteps, 7);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the one marked reservation for this PC's hardware address and IPv4, then checks that
    /// only it went.
    /// </summary>
    private async Task<ManagedPortsStatus> RemoveHostReservationCoreAsync(
        ManagedPortsHostReservationPayload payload, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        Report(steps, RemoveSteps, 1);
        var (configuration, password, reservations, driver, adapter) =
            await PrepareHostReservationAsync(payload, cancellationToken).ConfigureAwait(false);
        // A router or an adapter that Peldedex cannot account for remains a stop here, as at Reserve.
        Report(steps, RemoveSteps, 2);
        var before = await reservations.ReadReservationsAsync(
                configuration, password, adapter.Ipv4, cancellationToken)
            .ConfigureAwait(false);
        // Both the hardware address and the IPv4 must match the probed adapter, as well as the
        // Peldedex marker.
        var matches = before.Reservations.Where(item =>
            item.IsPeldedexMarked && item.HardwareAddress == adapter.HardwareAddress && item.Ipv4 == adapter.Ipv4).ToArray();
        // Zero or several matches both refuse, so a duplicate or an unmarked entry is never
        // removed.
        if (matches.Length != 1)
            throw new InvalidOperationException("Peldedex removes only the reservation it made for this PC, and the router doesn't hold it as you reviewed it. Refresh; nothing was removed.");
        var target = matches[0];
        Report(steps, RemoveSteps, 3);
        // Phases show step 4 on save and step 3 otherwise.
        using (ReservationProgress.Listen(phase => Report(steps, RemoveSteps, phase == ReservationPhase.Save ? 4 : 3)))
        {
            await reservations.RemoveReservationAsync(configuration, password, target, cancellationToken).ConfigureAwait(false);
        }
        Report(steps, RemoveSteps, 5);
        // Verification uses the baseline read, so any other change to the list also counts as
        // unconfirmed.
        var landed = await VerifyReservationsAsync(reservations, configuration, password, adapter.Ipv4,
                after => ManagedPortsHostReservationPlanner.IsExactlyRemoved(before.Reservations, after.Reservations, target), cancellationToken)
            .ConfigureAwait(false);
        if (!landed)
            throw new InvalidOperationException(driver.Label + " didn't confirm the removal. Refresh and check the router's DHCP reservations.");
        logger?.LogInformation("Removed this PC's reservation for {Ipv4} on {Router}", adapter.Ipv4, driver.Label);
        cachedEvidence = null;
        Report(steps, RemoveSteps, 6);
        return await RefreshAndCaptureAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Everything a host-reservation action starts from: a valid and unchanged payload,
    /// the configured router gated on password and detection, and the adapter probe's own answer.</summary>
    private async Task<(
        ManagedPortsConfiguration Configuration,
        string Password,
        IManagedPortsRouterReservations Reservations,
        ManagedPortsRouterDriverDescriptor Driver,
        ManagedPortsHostAdapter? Adapter)>
        PrepareHostReservationAsync(ManagedPortsHostReservationPayload payload, CancellationToken cancellationToken)
    {
        // Refused at the edge: the address ends up in request bodies sent to the router.
        ManagedPortsHardwareAddress.ValidatePayload(payload);
        // After payload validation: the router is enabled, the password or its empty fallback is
        // loaded and the operations are resolved.
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureEnabled(configuration);
        var password = await PasswordForChangeAsync(
                "Enter the router password before changing this PC's reservation.", cancellationToken)
            .ConfigureAwait(false);
        var (operations, driver) = await ResolveOperationsAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // The router must be both operable and able to reserve addresses, or nothing is sent.
        if (operations is not IManagedPortsRouterReservations reservations || !reservations.SupportsReservations)
            throw new InvalidOperationException("Peldedex can't reserve addresses on " + driver.Label + ". Nothing was changed.");
        var adapter = HostAdapterProbe(configuration.RouterAddress);
        // The payload must still describe the adapter probed now, so a reservation is never
        // written for an address the owner did not review.
        if (adapter is null || adapter.HardwareAddress != payload.HardwareAddress || adapter.Ipv4 != payload.Ipv4)
            throw new InvalidOperationException("This PC's adapter or address changed since you reviewed it. Refresh and review it again; nothing was changed.");
        return (configuration, password, reservations, driver, adapter);
    }

    /// <summary>Reads back until an observation matches or the bounded reads are spent.
    /// The predicate sees every read: conflict checks must run again on what comes back.</summary>
    private static async Task<bool> VerifyReservationsAsync(
        IManagedPortsRouterReservations reservations, ManagedPortsConfiguration configuration,
        string password, string hostIpv4, Func<ManagedPortsDhcpInventory, bool> isExpected,
        CancellationToken cancellationToken)
    {
        // Up to three reads; the predicate sees each one, and the first that matches ends the
        // loop.
        for (var read = 0; read < ReservationVerifyReads; read++)
        {
            if (read > 0)
                await Task.Delay(ReservationVerifyDelay, cancellationToken).ConfigureAwait(false);
            var observed = await reservations.ReadReservationsAsync(configuration, password, hostIpv4, cancellationToken).ConfigureAwait(false);
            if (isExpected(observed))
                return true;
        }
        return false;
    }

    /// <summary>Removes only what this attempt added: entries carrying Peldedex's marker for this
    /// PC's hardware address and address that were not there before. Failures are logged, not thrown.</summary>
    private async Task UndoAddedReservationAsync(
        IManagedPortsRouterReservations reservations, ManagedPortsConfiguration configuration,
        string password, ManagedPortsDhcpInventory before, string hardwareAddress, string ipv4)
    {
        try
        {
            // A separate 30-second token bounds the undo and does not depend on the caller's
            // token.
            using var undo = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Re-read before removing, and take back only marked entries absent from the earlier read.
            var current = await reservations.ReadReservationsAsync(configuration, password, ipv4, undo.Token).ConfigureAwait(false);
            // Only entries marked as Peldedex's, for this hardware address and IPv4, and missing
            // from the baseline are removed; the list is copied before any removal.
            foreach (var kept in current.Reservations.Where(item =>
                         item.IsPeldedexMarked && item.HardwareAddress == hardwareAddress && item.Ipv4 == ipv4 && !before.Reservations.Contains(item)).ToArray())
            {
                await reservations.RemoveReservationAsync(configuration, password, kept, undo.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Undo failures are logged and swallowed so the caller's original error is what is
            // reported.
            logger?.LogWarning("Could not undo an unconfirmed reservation for {Ipv4}: {Reason} ({ExceptionType})", ipv4, exception.Message, exception.GetType().Name);
        }
    }
}
