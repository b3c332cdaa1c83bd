using Peldedex.Core.ManagedPorts;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace Peldedex.Service.ManagedPorts;

// The set of router drivers the Service can run: the compiled-in drivers, plus a package driver for every
// delivered package whose id no compiled-in driver already holds.

internal sealed class ManagedPortsRouterDriverRegistry
{
    private readonly ILogger<ManagedPortsRouterDriverRegistry>? logger;
    private readonly RouterDefinitionProvider? definitions;
    private readonly RouterPackageProvider? packages;
    private readonly RouterEntitlements? entitlements;

    private readonly IReadOnlyDictionary<string, IManagedPortsRouterDriver> compiledIn;
    /// <summary>
    /// Keyed by listing instance, compared by reference. A listing object keeps its driver while it
    /// is alive, and a provider that hands out new listing objects gets new drivers built for them.
    /// The table itself does not keep a listing alive.
    /// </summary>
    private readonly ConditionalWeakTable<RouterPackageListing, IManagedPortsRouterDriver> packageDrivers = new();

    internal const string PasswordRejectedDetail = "Password rejected: the router did not accept the user name or password. Enter them again and save.";

    public ManagedPortsRouterDriverRegistry(
        IEnumerable<IManagedPortsRouterDriver> drivers,
        ILogger<ManagedPortsRouterDriverRegistry>? logger = null,
        RouterDefinitionProvider? definitions = null,
        RouterPackageProvider? packages = null,
        RouterEntitlements? entitlements = null)
    {
        this.logger = logger;
        this.definitions = definitions;
        this.packages = packages;
        this.entitlements = entitlements;
        // ToDictionary throws if two drivers share an id. Ids are compared ignoring case, so "Abc"
        // and "abc" collide, and every lookup through byId is case-insensitive too.
        compiledIn = drivers.ToDictionary(driver => driver.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
        // This is set here so that an object initializer for FrontPageFetcher, which runs after
        // the constructor, can replace it.
        FrontPageFetcher = RouterFrontPages.FetchAsync;
    }

    // How a delivered package is turned into its package driver. Unset, one is built over the entitlements.
    internal Func<RouterPackageListing, PackageManagedPortsRouterDriver?>? CreatePackageDriver { get; init; }

    // The set the Service runs right now. A delivered package becomes a package driver; without a package
    // provider it is the compiled-in set.
    // The package drivers themselves are kept per listing, not rebuilt for every request.
    private IReadOnlyDictionary<string, IManagedPortsRouterDriver> byId
    {
        get
        {
            // Without a package provider, this returns the compiled-in dictionary itself. With
            // one, a fresh dictionary is built on every read from the provider's current listings,
            // so each call site sees the listings as they stand at that moment.
            if (packages is null)
                return compiledIn;

            // A compiled-in entry is never displaced: a delivered listing keeps its own id and would
            // otherwise shadow a driver that works here.
            var delivered = new Dictionary<string, IManagedPortsRouterDriver>(compiledIn, StringComparer.OrdinalIgnoreCase);
            foreach (var listing in packages.Current.All)
                if (!delivered.ContainsKey(listing.PackageId))
                    delivered[listing.PackageId] = packageDrivers.GetValue(listing, CreateDriver);

            return delivered;
        }
    }

    // A delivered package becomes a package driver, wrapped as a guidance driver when its listing carries
    // guidance.
    private IManagedPortsRouterDriver CreateDriver(RouterPackageListing package)
    {
        // A factory that returns null falls back to the default construction. Without
        // entitlements, the package driver is given NoRouterPackages.Instance.
        var driver = CreatePackageDriver?.Invoke(package)
            ?? new PackageManagedPortsRouterDriver(package, (IRouterPackageSource?)entitlements ?? NoRouterPackages.Instance);
        // The wrapper is what gets cached and looked up, so type checks elsewhere see
        // GuidancePackageRouterDriver. FamilyOf returns null for it, so a guidance driver is never
        // licensed.
        return package.Guidance is not null
            ? new GuidancePackageRouterDriver(driver)
            : driver;
    }

    // The licensed family a driver belongs to, or null where none is needed: the fallbacks, guidance
    // packages and the free compiled-in families.
    internal static string? FamilyOf(IManagedPortsRouterDriver driver) => driver switch
    {
        IManagedPortsFallbackRouterDriver or GuidancePackageRouterDriver => null,
        PackageManagedPortsRouterDriver package => package.Listing.Family,
        _ => RouterFamilies.Free.Contains(driver.Descriptor.Id) ? null : driver.Descriptor.Id
    };

    // The family's name, for the licensing message: the label of the driver with that id, else the short
    // name of a delivered package of that family, else the family itself.
    private string FamilyName(string family) => byId.TryGetValue(family, out var held)
        ? held.Descriptor.Label
        : packages?.Current.All.FirstOrDefault(listing => listing.Family == family)?.ShortName ?? family;

    // The entitlement for a driver's family: a package driver is judged by its listing, any other driver
    // by its family.
    private async Task<RouterEntitlement> EntitleAsync(IManagedPortsRouterDriver driver, string family, CancellationToken cancellationToken) => driver is PackageManagedPortsRouterDriver package
        ? await entitlements!.EnsurePackageAsync(package.Listing, cancellationToken).ConfigureAwait(false)
        : await entitlements!.EnsureCompiledInAsync(family, cancellationToken).ConfigureAwait(false);

    // The drivers that have code here, by display name, for the client to say what it can do on this PC.
    internal IReadOnlyList<ManagedPortsRouterDriverDescriptor> ImplementedDrivers =>
        byId.Values.Select(driver => driver.Descriptor).OrderBy(driver => driver.DisplayName, StringComparer.Ordinal).ToArray();

    internal bool TryGetOperations(string driverId, out IManagedPortsRouterOperations? operations)
    {
        // Dictionary lookups throw on a null key, so a null id is looked up as the empty string
        // and misses unless a driver holds that id.
        operations = byId.TryGetValue(driverId ?? string.Empty, out var driver) ? driver as IManagedPortsRouterOperations : null;
        return operations is not null;
    }

    // The delivered package behind a package driver whose listing is untested.
    internal bool TryGetUntestedPackage(string packageId, out RouterPackageListing? package)
    {
        // Only a package driver counts here. A guidance wrapper around an untested listing does
        // not.
        var driver = byId.TryGetValue(packageId ?? string.Empty, out var found) ? found as PackageManagedPortsRouterDriver : null;
        package = driver?.Listing is { Level: RouterPackageLevel.Recorded } listing ? listing : null;
        return package is not null;
    }

    // Whether a driver is a package that gives guidance rather than runs one: the client shows the text
    // instead of a diagnosis and an action.
    internal bool GivesGuidance(string driverId) =>
        byId.TryGetValue(driverId ?? string.Empty, out var driver) && driver is GuidancePackageRouterDriver;

    internal bool TryGetDescriptor(string driverId, out ManagedPortsRouterDriverDescriptor? descriptor)
    {
        descriptor = byId.TryGetValue(driverId ?? string.Empty, out var driver) ? driver.Descriptor : null;
        return descriptor is not null;
    }

    // Asks the definition and package providers to check now rather than on their own schedule.
    internal async Task RefreshDefinitionsAsync(CancellationToken cancellationToken)
    {
        if (definitions is not null)
            await definitions.GetAsync(cancellationToken).ConfigureAwait(false);

        if (packages is not null)
            await packages.GetAsync(cancellationToken).ConfigureAwait(false);
    }

    // The HoverText for a driver's card: a package's from its listing, a known router's from its router
    // definition. Null for any other driver, in which case the overview keeps the card it is given.
    internal string? TestedHoverText(ManagedPortsRouterDriverDescriptor descriptor)
    {
        if (byId.TryGetValue(descriptor.Id, out var driver))
        {
            if (driver is PackageManagedPortsRouterDriver package)
                return RouterPackageText.HoverText(package.Listing);

            if (driver is GuidancePackageRouterDriver guidance)
                return RouterPackageText.HoverText(guidance.Listing);
        }

        // Without a definition provider, the built-in set is used. The id must still be in
        // KnownRouters, whatever the set holds.
        var set = (definitions ?? RouterDefinitionProvider.BuiltInOnly).Current;
        if (!RouterDefinitionCodec.KnownRouters.ContainsKey(descriptor.Id))
            return null;

        return RouterDefinitionText.HoverText(set.For(descriptor.Id), descriptor.Label);
    }

    // Asks every driver in turn and keeps the one that matches. A driver the client reported wrong is not
    // asked, and a driver that fails to answer cleanly or at all simply does not match.
    internal async Task<ManagedPortsRouterDetection> ResolveAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        var lastMatchedDriverId = configuration.LastMatchedRouterDriverId ?? string.Empty;
        var drivers = OrderCandidates(lastMatchedDriverId).Where(driver => !IsReportedWrong(driver, configuration)).ToArray();
        var answered = new List<(IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)>();
        var notEntitled = new List<ManagedPortsRouterDetection>();
        var rejected = false;
        foreach (var driver in drivers)
        {
            var driverId = driver.Descriptor.Id;
            // Once a specific driver has matched, the other specific drivers are not asked; the fallbacks
            // still are.
            if (driver is not IManagedPortsFallbackRouterDriver && answered.Any(match => match.Driver is not IManagedPortsFallbackRouterDriver))
                continue;

            ManagedPortsRouterDetection? detection = null;
            string? failureKind = null;
            try
            {
                detection = await driver.DetectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that a cancelled request ends detection instead of
                // counting as a driver that did not match.
                throw;
            }
            catch (Exception exception)
            {
                failureKind = exception.GetType().Name;
            }

            var confident = detection?.IsConfident == true;
            // This is gathered from every driver that answered, matched or not, so a single
            // rejection can shape the final result.
            rejected |= detection?.SignInRejected == true;
            logger?.LogInformation("Router detection at {RouterAddress}: {Driver} {Outcome}: {Detail}", configuration.RouterAddress, driver.Descriptor.Label, confident ? "matched" : "rejected", detection?.Detail ?? (failureKind is null ? "no result" : $"probe failed with {failureKind}"));

            if (confident && detection is not null)
                answered.Add((driver, detection));
            else if (detection?.Recognised == true)
                notEntitled.Add(detection);

            // The remembered driver is ordered first, so a confident answer from it ends the loop
            // at once. No other driver, fallback or specific, is asked, and answered holds only
            // that match.
            if (confident && string.Equals(driverId, lastMatchedDriverId, StringComparison.OrdinalIgnoreCase))
                break;
        }

        var chosen = Choose(answered, lastMatchedDriverId, configuration);
        // A chosen driver whose family this PC is not entitled to is not run: the most capable fallback is
        // used instead, and without one the match comes back with NotEntitled and the licensing message.
        (IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection, RouterEntitlement Entitlement)? refused = null;
        // The entitlements provider is checked for null here, and the null-forgiving calls in
        // EntitleAsync depend on that check.
        if (chosen is { } candidate && entitlements is not null && FamilyOf(candidate.Driver) is { } family)
        {
            var judged = await EntitleAsync(candidate.Driver, family, cancellationToken).ConfigureAwait(false);
            if (!judged.IsAllowed)
            {
                refused = (candidate.Driver, candidate.Detection, judged);
                logger?.LogInformation("Router detection at {RouterAddress}: {Driver} recognised; this PC may not manage it ({State})", configuration.RouterAddress, candidate.Driver.Descriptor.Label, judged.State);
                // BestFallback sees only the drivers that were asked. If the loop stopped early on
                // the remembered driver, answered holds no fallback and this yields null, so the
                // NotEntitled result below is returned.
                chosen = BestFallback(answered);
            }
        }

        if (chosen is null && refused is { } refusal)
        {
            // The result is reported as confident with NotEntitled set, so it names the router
            // while carrying the refusal and the licensing text.
            return refusal.Detection with
            {
                IsConfident = true,
                Detail = RouterEntitlementText.Describe(refusal.Entitlement, refusal.Driver.Descriptor.Label, refusal.Entitlement.HeldFamily is { Length: > 0 } held ? FamilyName(held) : null),
                NotEntitled = refusal.Entitlement,
            };
        }

        // The outcomes are tried in this order: a chosen match; then the one recognised but
        // unconfident detection, when nothing answered confidently; then the password message, if
        // any driver reported a rejected sign-in; then the list of drivers tried; and last, with
        // answers but no pick, the ambiguity message. Two recognised detections fall through to
        // the later messages. SignInRejected survives on a match only when the match is a
        // fallback, so a specific match clears it.
        return chosen is { } match
            ? match.Detection with { SignInRejected = rejected && match.Driver is IManagedPortsFallbackRouterDriver }
            : answered.Count == 0 && notEntitled.Count == 1
                ? notEntitled[0]
                : answered.Count == 0 && rejected
                    ? new ManagedPortsRouterDetection(new ManagedPortsRouterDriverDescriptor(string.Empty, "Router password rejected", "Unavailable"), false, PasswordRejectedDetail) { SignInRejected = true }
                    : answered.Count == 0
                        ? new ManagedPortsRouterDetection(new ManagedPortsRouterDriverDescriptor(string.Empty, "No supported router detected", "Unavailable"), false, $"No supported router firmware matched (tried {string.Join(", ", drivers.Select(driver => driver.Descriptor.Label))}). Check the router address and credentials; the Service log names what each probe saw.")
                        : new ManagedPortsRouterDetection(new ManagedPortsRouterDriverDescriptor(string.Empty, "Ambiguous router detection", "Unavailable"), false, "More than one router type of the same kind matched; Peldedex will not guess. Check the router address.");
    }

    // The remembered pick wins where it answered. Otherwise a single specific driver stands; where fallbacks
    // answered too, a guidance package or a package that may not change this setup does not count as one.
    // With no specific driver, the most capable fallback wins unless two share its rank; failing that, a
    // single answer of any kind stands, and otherwise nothing is chosen.
    private static (IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)? Choose(
        List<(IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)> answered,
        string remembered,
        ManagedPortsConfiguration configuration)
    {
        foreach (var match in answered)
        {
            if (string.Equals(match.Driver.Descriptor.Id, remembered, StringComparison.OrdinalIgnoreCase))
                return match;
        }

        var fallback = answered.Where(match => match.Driver is IManagedPortsFallbackRouterDriver).ToArray();
        // With no fallback answering, every specific match counts. With fallbacks present, a
        // guidance driver does not count, and a package counts unless MayChange returns false. A
        // compiled-in driver gives null from the cast and so counts.
        var mayChange = answered.Where(match => match.Driver is not IManagedPortsFallbackRouterDriver && (fallback.Length == 0 || (match.Driver is not GuidancePackageRouterDriver && (match.Driver as PackageManagedPortsRouterDriver)?.MayChange(configuration) != false))).ToArray();
        if (mayChange.Length == 1)
            return mayChange[0];

        if (mayChange.Length == 0 && fallback.Length >= 1)
        {
            var byPreference = fallback.OrderBy(match => FallbackRank(match.Driver.Descriptor.Id)).ToArray();
            // OrderBy is stable, so tied fallbacks keep their answer order. A tie at the best rank
            // still means no fallback is picked here. For example, "upnp-igd" (0) and
            // "nat-pmp-pcp" (1) pick "upnp-igd", while two fallbacks with other ids both rank 2
            // and neither is picked.
            if (byPreference.Length == 1 || FallbackRank(byPreference[0].Driver.Descriptor.Id) < FallbackRank(byPreference[1].Driver.Descriptor.Id))
                return byPreference[0];
        }

        if (mayChange.Length == 0 && answered.Count == 1)
            return answered[0];

        return null;
    }

    // The most capable fallback that answered, for when the chosen driver may not be run here; nothing if
    // two share the best rank.
    private static (IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)? BestFallback(List<(IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)> answered)
    {
        var fallback = answered.Where(match => match.Driver is IManagedPortsFallbackRouterDriver).ToArray();
        var byPreference = fallback.OrderBy(match => FallbackRank(match.Driver.Descriptor.Id)).ToArray();
        return byPreference.Length == 1 || (byPreference.Length > 1 && FallbackRank(byPreference[0].Driver.Descriptor.Id) < FallbackRank(byPreference[1].Driver.Descriptor.Id))
            ? byPreference[0]
            : null;
    }

    /// <summary>
    /// A lower rank means more capable. Every other fallback id ranks 2, so any two such fallbacks
    /// always tie.
    /// </summary>
    private static int FallbackRank(string driverId) => driverId switch
    {
        "upnp-igd" => 0,
        "nat-pmp-pcp" => 1,
        _ => 2,
    };

    // How a router's front page is fetched for identification; RouterFrontPages.FetchAsync unless set.
    internal Func<Uri, CancellationToken, Task<string>> FrontPageFetcher { get; init; }

    // A driver the client reported wrong for this setup, unless it is one of the fallbacks.
    private static bool IsReportedWrong(IManagedPortsRouterDriver driver, ManagedPortsConfiguration configuration) =>
        driver is not IManagedPortsFallbackRouterDriver &&
        configuration.ReportedWrongRouterDriverId.Length > 0 &&
        string.Equals(driver.Descriptor.Id, configuration.ReportedWrongRouterDriverId, StringComparison.OrdinalIgnoreCase);

    // Establishes what sits at the configured router address, for the client's display: the first specific
    // driver, most recently matched first, that recognises the router — a package or guidance driver by its
    // own check, a compiled-in driver by its front-page fingerprint — and the first fallback, most capable
    // first, that answers confidently. A driver the client reported wrong is passed over and only noted. A
    // driver that fails to answer cleanly or at all simply does not match.
    internal async Task<ManagedPortsRouterIdentification> IdentifyAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken)
    {
        // Each page is fetched once, shared by every fingerprint naming it; a page that does not answer
        // stays unanswered.
        var address = configuration.RouterAddress;
        var pages = new Dictionary<Uri, string>();

        async Task<string?> fetch(bool https, string path)
        {
            var uri = RouterFrontPages.AddressOf(address, https, path);
            if (pages.TryGetValue(uri, out var page))
                return page;

            return pages[uri] = await FrontPageFetcher(uri, cancellationToken).ConfigureAwait(false);
        }

        // Both root pages are fetched first and cached, so a fingerprint on "/" reuses them. A
        // page counts as fetched when the fetcher returns non-null. An exception from the fetcher
        // is not caught here and ends identification.
        var fetched = await fetch(false, "/").ConfigureAwait(false) is not null;
        var fetchedSecure = await fetch(true, "/").ConfigureAwait(false) is not null;

        IManagedPortsRouterDriver? driver = null;
        var fromResolve = false;
        // When neither root page answers, no specific driver is checked, but the fallbacks below
        // are still probed.
        if (fetched || fetchedSecure)
        {
            var lastMatchedDriverId = configuration.LastMatchedRouterDriverId ?? string.Empty;
            foreach (var candidate in OrderCandidates(lastMatchedDriverId).Where(other => other is not IManagedPortsFallbackRouterDriver))
            {
                bool recognised;
                try
                {
                    if (candidate is PackageManagedPortsRouterDriver package)
                        recognised = await package.IdentifyAsync(configuration, cancellationToken).ConfigureAwait(false);
                    else if (candidate is GuidancePackageRouterDriver guidance)
                        recognised = await guidance.IdentifyAsync(configuration, cancellationToken).ConfigureAwait(false);
                    else
                    {
                        // A compiled-in driver with no fingerprint is never recognised here. A
                        // page beyond the root pages is fetched only when a fingerprint names it.
                        var mark = RouterFrontPages.CompiledIn.FirstOrDefault(fingerprint => string.Equals(fingerprint.DriverId, candidate.Descriptor.Id, StringComparison.OrdinalIgnoreCase));
                        var page = mark is null ? null : await fetch(mark.Https, mark.Path).ConfigureAwait(false);
                        recognised = mark is not null && page is not null && mark.Marker.IsMatch(page);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger?.LogInformation("Router identification at {RouterAddress}: {Driver} could not be checked ({ExceptionType})", configuration.RouterAddress, candidate.Descriptor.Label, exception.GetType().Name);
                    recognised = false;
                }

                if (!recognised)
                    continue;

                // A recognised driver that the client reported wrong is not taken. It only sets
                // fromResolve, and the search moves on to the next candidate.
                if (IsReportedWrong(candidate, configuration))
                    fromResolve = true;
                else
                {
                    driver = candidate;
                    break;
                }
            }
        }

        IManagedPortsRouterDriver? ownership = null;
        // Fallbacks are probed with an empty password, most capable first, and the first confident
        // answer stops the search. A fallback that throws is passed over.
        foreach (var candidate in byId.Values.Where(other => other is IManagedPortsFallbackRouterDriver).OrderBy(other => FallbackRank(other.Descriptor.Id)))
        {
            ManagedPortsRouterDetection? certainty = null;
            try
            {
                certainty = await candidate.DetectAsync(configuration, string.Empty, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A fallback that fails to answer simply does not match.
            }

            if (certainty?.IsConfident == true)
            {
                ownership = candidate;
                break;
            }
        }

        logger?.LogInformation("Router identification at {RouterAddress}: {Router}; free protocol {Free}", address, driver?.Descriptor.Label ?? (fetched || fetchedSecure ? "not identified" : "no web page answered"), ownership?.Descriptor.Label ?? "none");

        return new ManagedPortsRouterIdentification(driver?.Descriptor, ownership?.Descriptor, fetched || fetchedSecure, fromResolve)
        {
            HoverText = driver is null ? null : TestedHoverText(driver.Descriptor),
            IsGuidance = driver is GuidancePackageRouterDriver,
            Untested = driver is PackageManagedPortsRouterDriver { Listing.Level: RouterPackageLevel.Recorded } untested ? untested.Listing : null,
        };
    }

    // The entitlement for a driver the client names, or null where there is nothing to license.
    internal async Task<RouterEntitlement?> EntitleAsync(string driverId, CancellationToken cancellationToken)
    {
        // This returns null when there is no entitlements provider, when the id is unknown, or
        // when the driver's family needs no licence.
        if (entitlements is null || !byId.TryGetValue(driverId, out var driver) || FamilyOf(driver) is not { } family)
            return null;

        return await EntitleAsync(driver, family, cancellationToken).ConfigureAwait(false);
    }

    // The text a guidance package gives for its router, or a plain refusal for any other driver.
    internal string GuidanceText(string driverId) =>
        byId.TryGetValue(driverId, out var driver) && driver is GuidancePackageRouterDriver guidance
            ? RouterPackageText.GuidanceDetail(guidance.Listing)
            : "Peldedex can't manage this router.";

    // The licensing message for a driver this PC may not run, naming the family the licence does hold.
    internal string NotEntitledText(RouterEntitlement entitlement, string driverId)
    {
        // An unknown id is used as its own label.
        var label = byId.TryGetValue(driverId, out var driver) ? driver.Descriptor.Label : driverId;
        return RouterEntitlementText.Describe(entitlement, label, entitlement.HeldFamily is { Length: > 0 } held ? FamilyName(held) : null);
    }

    // Every driver that can establish what is at the address, most recently matched first, then the
    // specific drivers before the fallbacks, then by display name.
    private IReadOnlyList<IManagedPortsRouterDriver> OrderCandidates(string lastMatchedDriverId) =>
        byId.Values
            .OrderBy(driver => string.Equals(driver.Descriptor.Id, lastMatchedDriverId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(driver => driver is IManagedPortsFallbackRouterDriver ? 1 : 0)
            .ThenBy(driver => driver.Descriptor.DisplayName, StringComparer.Ordinal)
            .ToArray();

    // The leases to keep alive: only the compiled-in drivers renew leases.
    internal IEnumerable<IManagedPortsLeaseRenewal> LeaseRenewals => compiledIn.Values.OfType<IManagedPortsLeaseRenewal>();
}
