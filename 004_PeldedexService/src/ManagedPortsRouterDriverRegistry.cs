/*
 * Keeps the injected router drivers keyed by id, ignoring case, and decides which of them speaks
 * to the configured router. ResolveAsync sets the probe order with OrderCandidates: the remembered
 * driver first, fallback drivers after every specific one, then display name. It runs each
 * driver's detection in turn, logs the outcome and pushes a snapshot of every candidate's state to
 * the optional progress sink. Choose then picks one winner from the confident matches, or a failed
 * detection is returned. TryGetOperations and TryGetDescriptor look up a single known driver by
 * id.
 */
using Peldedex.Core.Diagnostics;
using Peldedex.Core.ManagedPorts;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class ManagedPortsRouterDriverRegistry
{
    private readonly ILogger<ManagedPortsRouterDriverRegistry>? logger;
    private readonly IReadOnlyDictionary<string, IManagedPortsRouterDriver> byId;

    public ManagedPortsRouterDriverRegistry(
        IEnumerable<IManagedPortsRouterDriver> drivers,
        ILogger<ManagedPortsRouterDriverRegistry>? logger = null)
    {
        this.logger = logger;
        // ToDictionary throws on duplicate keys, and ids that differ only in case count as
        // duplicates, so two drivers sharing an id make construction fail.
        byId = drivers.ToDictionary(driver => driver.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new sorted array is built on each access, ordered by display name with an ordinal
    /// comparison.
    /// </summary>
    internal IReadOnlyList<ManagedPortsRouterDriverDescriptor> ImplementedDrivers =>
        byId.Values.Select(driver => driver.Descriptor).OrderBy(driver => driver.DisplayName, StringComparer.Ordinal).ToArray();

    internal bool TryGetOperations(string driverId, out IManagedPortsRouterOperations operations)
    {
        // A null id is looked up as the empty string. A registered driver that does not implement
        // the operations interface returns false, the same as an unknown id.
        operations = byId.TryGetValue(driverId ?? string.Empty, out var driver) ? driver as IManagedPortsRouterOperations : null!;
        return operations is not null;
    }

    /// <summary>
    /// Uses the same order as probing, with every candidate reported as Available.
    /// </summary>
    internal IReadOnlyList<ManagedPortsRouterCandidate> SupportedCandidates(string? lastMatchedDriverId) =>
        OrderCandidates(lastMatchedDriverId).Select(driver => Candidate(driver, ManagedPortsRouterCandidateState.Available)).ToArray();

    internal bool TryGetDescriptor(string driverId, out ManagedPortsRouterDriverDescriptor descriptor)
    {
        descriptor = byId.TryGetValue(driverId ?? string.Empty, out var driver) ? driver.Descriptor : null!;
        return descriptor is not null;
    }

    private static ManagedPortsRouterCandidate Candidate(
        IManagedPortsRouterDriver driver,
        ManagedPortsRouterCandidateState state) =>
        new(driver.Descriptor.Id, driver.Descriptor.Label, state, Experimental: driver is IManagedPortsFallbackRouterDriver);

    internal async Task<ManagedPortsRouterDetection> ResolveAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        CancellationToken cancellationToken,
        IProgress<ManagedPortsRouterDetectionProgress>? progress = null)
    {
        var remembered = configuration.LastMatchedRouterDriverId ?? string.Empty;
        var ordered = OrderCandidates(remembered);
        // Keys are case-insensitive like byId, and every candidate starts as Available; Report
        // rebuilds the full list in probe order from this map.
        var states = ordered.ToDictionary(driver => driver.Descriptor.Id, _ => ManagedPortsRouterCandidateState.Available, StringComparer.OrdinalIgnoreCase);
        void Report(bool inProgress) => progress?.Report(new(
            inProgress,
            DateTimeOffset.UtcNow,
            ordered.Select(driver => Candidate(driver, states[driver.Descriptor.Id])).ToArray()));

        var answered = new List<(IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)>();
        foreach (var driver in ordered)
        {
            var id = driver.Descriptor.Id;
            // Checking is reported before the await, so an observer sees which probe is running.
            states[id] = ManagedPortsRouterCandidateState.Checking;
            Report(true);

            ManagedPortsRouterDetection? detection = null;
            string? failure = null;
            try
            {
                detection = await driver.DetectAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A final report with inProgress false goes out before the rethrow, so observers
                // are not left showing a candidate as Checking.
                Report(false);
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception counts as a rejection, and only its type name is kept for
                // the log line.
                failure = exception.GetType().Name;
            }

            // Only a non-null detection whose IsConfident is true counts as a match; a null or
            // unconfident result is Rejected.
            var matched = detection?.IsConfident == true;
            states[id] = matched ? ManagedPortsRouterCandidateState.Matched : ManagedPortsRouterCandidateState.Rejected;
            logger?.LogInformation("Router detection at {RouterAddress}: {Driver} {Outcome}: {Detail}",
                configuration.RouterAddress,
                driver.Descriptor.Label,
                matched ? "matched" : "rejected",
                detection?.Detail ?? (failure is null ? "no result" : "probe failed with " + failure));

            if (matched)
            {
                answered.Add((driver, detection!));
            }

            // A confirmed remembered match ends the probing; otherwise every candidate is tried.
            if (matched && string.Equals(id, remembered, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }

        // Example: remembered "b" and order b, a, fallback. If b matches, the loop stops after one
        // probe and b is returned. With nothing remembered, if a and fallback both match, a is the
        // only specific match, so it wins and fallback becomes Superseded.
        var chosen = Choose(answered, remembered);
        if (chosen is not null)
        {
            // Only the other confident matches become Superseded; rejected candidates keep
            // Rejected.
            foreach (var match in answered.Where(match => match.Driver != chosen.Value.Driver))
            {
                states[match.Driver.Descriptor.Id] = ManagedPortsRouterCandidateState.Superseded;
            }
        }

        Report(false);
        if (chosen is not null)
        {
            return chosen.Value.Detection;
        }

        // An empty answered list means nothing matched. A non-empty list here means Choose saw two
        // or more specific matches, or more than one fallback match with no specific one.
        return answered.Count == 0
            ? new(
                new("", "No supported router detected", "Unavailable", null),
                false,
                "No supported router firmware matched (tried " + string.Join(", ", ordered.Select(driver => driver.Descriptor.Label)) +
                "). Check the router address and credentials; the Service log names what each probe saw.")
            : new(
                new("", "Ambiguous router detection", "Unavailable", null),
                false,
                "More than one router type of the same kind matched; Peldedex will not guess. Check the router address.");
    }

    // A remembered match wins; otherwise exactly one specific match, or a lone fallback match when no
    // specific driver answered. Anything else is ambiguous.
    private static (IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)? Choose(
        List<(IManagedPortsRouterDriver Driver, ManagedPortsRouterDetection Detection)> answered,
        string remembered)
    {
        foreach (var match in answered)
        {
            if (string.Equals(match.Driver.Descriptor.Id, remembered, StringComparison.OrdinalIgnoreCase))
            {
                return match;
            }
        }

        // Example: two specific matches plus one fallback return null. No specific match and two
        // fallback matches also return null.
        var specific = answered.Where(match => match.Driver is not IManagedPortsFallbackRouterDriver).ToArray();
        if (specific.Length == 1)
        {
            return specific[0];
        }

        return specific.Length == 0 && answered.Count == 1 ? answered[0] : null;
    }

    private IReadOnlyList<IManagedPortsRouterDriver> OrderCandidates(string? lastMatchedDriverId) =>
        byId.Values
            .OrderBy(driver => string.Equals(driver.Descriptor.Id, lastMatchedDriverId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            // Fallback drivers are tried after every specific driver.
            .ThenBy(driver => driver is IManagedPortsFallbackRouterDriver ? 1 : 0)
            .ThenBy(driver => driver.Descriptor.DisplayName, StringComparer.Ordinal)
            .ToArray();
}
internal sealed record ManagedPortsRouterInventory(
    IReadOnlyList<ManagedPortRule> Rules,
    IReadOnlyList<ManagedPortEmptyRow> EmptyRows);
internal sealed record ManagedPortsRouterSelfTestResult(bool Passed, string Detail);
