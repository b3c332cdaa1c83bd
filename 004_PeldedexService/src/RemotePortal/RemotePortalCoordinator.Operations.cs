/*
 * Public Remote Portal operations, each making one change and then returning a fresh status. The
 * password calls go to the secret store and then read the status. The update check and install
 * hold `_gate` while they read configuration and state, call the updater, and build the status
 * from that same snapshot. The manual port test runs without `_gate`, because the peldedex.ca test
 * path takes `_gate` itself. It then reads the status again to find the tested server's row.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    /// <summary>Stores a server's remote start password (checked by the secret store) and returns the status.</summary>
    public async Task<RemotePortalStatusResult> SetRemoteStartPasswordAsync(
        SetRemoteStartPasswordPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // An unknown server throws before anything is stored.
        await supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // The secret store applies its own checks to the password, so a refused password throws
        // here and no status is returned.
        await secretStore.SetRemoteStartPasswordAsync(payload.ProfileId, payload.Password, cancellationToken).ConfigureAwait(false);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Drops a server's remote start password and returns the status.</summary>
    public async Task<RemotePortalStatusResult> ClearRemoteStartPasswordAsync(
        ClearRemoteStartPasswordPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The profile is not looked up first, so an unknown id reaches the secret store unchanged.
        await secretStore.ClearRemoteStartPasswordAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the portal updater for a newer verified portal and returns the status carrying its answer.</summary>
    public async Task<RemotePortalStatusResult> CheckPortalUpdateAsync(CancellationToken cancellationToken = default)
    {
        var updater = portalUpdater ?? throw new InvalidOperationException("This Service has no Remote Portal updater.");
        // The configuration, state and key read below form one snapshot under the gate. The
        // finally block releases the gate even when the updater throws.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
            var state = await stateStore.GetAsync(timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            // `&&` short-circuits, so the stored key is read and validated only when one exists.
            // An unreadable or invalid key gives false instead of throwing.
            var usableApiKey = await secretStore.HasApiKeyAsync(cancellationToken).ConfigureAwait(false) &&
                await HasUsableApiKeyAsync(cancellationToken).ConfigureAwait(false);
            await updater.CheckAsync(configuration, state.ConnectionState, usableApiKey, cancellationToken).ConfigureAwait(false);
            return await BuildStatusAsync(configuration, state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Installs the verified portal update with the stored API key, while the portal the update was
    /// checked for is still the configured one, and returns the status.
    /// </summary>
    public async Task<RemotePortalStatusResult> InstallPortalUpdateAsync(CancellationToken cancellationToken = default)
    {
        var updater = portalUpdater ?? throw new InvalidOperationException("This Service has no Remote Portal updater.");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
            var apiKey = await secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
            // A key that is blank, longer than 512 characters or holds control characters throws
            // here, before the updater is reached, which also makes `apiKey!` below non-null.
            ValidateApiKey(apiKey);
            var state = await stateStore.GetAsync(timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            await updater.InstallAsync(
                configuration,
                state.ConnectionState,
                apiKey!,
                async token =>
                {
                    // The callback reads the configuration again. It returns true only while the
                    // portal is still enabled and the URL and site id match the snapshot exactly,
                    // so a portal changed after this point blocks the install.
                    var current = await configurationStore.GetAsync(token).ConfigureAwait(false);
                    return current.Enabled &&
                        string.Equals(current.PortalUrl, configuration.PortalUrl, StringComparison.Ordinal) &&
                        string.Equals(current.SiteId, configuration.SiteId, StringComparison.Ordinal);
                },
                cancellationToken).ConfigureAwait(false);
            // The status is built from the snapshot taken before the install, not from a fresh
            // read.
            return await BuildStatusAsync(configuration, state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tests a server's declared external ports from outside (peldedex.ca's tester when this PC uses
    /// it, else the Remote Portal) and returns that server's test row with the connectivity.
    /// </summary>
    public async Task<ServerExternalPortTestResult> TestExternalAccessAsync(
        TestServerExternalPortPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var profile = await supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // Sorted by protocol, then port, the same ordering the crash-recovery and automatic test
        // paths use.
        var endpoints = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
            .OrderBy(endpoint => endpoint.Protocol)
            .ThenBy(endpoint => endpoint.Port)
            .ToArray();
        if (endpoints.Length == 0)
        {
            throw new InvalidOperationException("This server has no fixed external port to test.");
        }

        // True whenever an outside port tester client was supplied. It throws if cancellation was
        // already requested.
        if (await UsesPeldedexCaAsync(cancellationToken).ConfigureAwait(false))
        {
            // `recordManualAttempt: true` saves `LastManualExternalTestAtUtc` and resumes the
            // elevation gate after probing.
            await TestExternalAccessViaPeldedexCaAsync(profile, endpoints, recordManualAttempt: true, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The Remote Portal probe gets the 30-second `PreStartExternalTestTimeout`.
            await ProbeServerExternalPortAsync(profile.Id, profile, PreStartExternalTestTimeout, cancellationToken).ConfigureAwait(false);
        }

        // The probe's returned state is discarded. The row and connectivity come from this fresh
        // status, and a server missing from it throws.
        var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        var test = status.ExternalPortTests.FirstOrDefault(row => row.ProfileId == profile.Id)
            ?? throw new InvalidOperationException("The tested server is no longer listed.");
        return new ServerExternalPortTestResult(test, status.ExternalConnectivity);
    }
}
