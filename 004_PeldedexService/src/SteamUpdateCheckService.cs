using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.SteamCmd;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

// Decides when a game server is due for its Steam check (at most once a day
// after a successful check), runs those checks one at a time, and saves every
// result. A check downloads nothing.
//
// Due profiles are checked one after another on purpose, so only one request
// is out at a time. SteamUpdateCheckPassActivity turns each pass's results
// into Recent Operations.
internal sealed class SteamUpdateCheckService : BackgroundService
{
    // One check per profile, at most, per this interval after a successful check.
    // The same gate decides whether a check is DUE.
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    // A check that FAILED is retried far sooner than the daily interval -- see
    // RunPassAsync.
    internal static readonly TimeSpan FailedCheckRetry = TimeSpan.FromHours(1);

    // How often the background loop looks for checks that have come due.
    internal static readonly TimeSpan PassInterval = TimeSpan.FromHours(1);

    // The first pass waits this long after the service starts; the wait is
    // announced in Recent Operations the moment the service starts.
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly ServerProfileStore _profileStore;
    private readonly SteamCmdInstallationCoordinator _installations;
    private readonly SteamUpdateCheckStore _checks;
    private readonly PeldedexActivityRecorder _activityRecorder;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SteamUpdateCheckService> _logger;
    private readonly ISteamAppInfoReader _reader;

    public SteamUpdateCheckService(
        ServerProfileStore profileStore,
        SteamCmdInstallationCoordinator installations,
        SteamUpdateCheckStore checks,
        PeldedexActivityRecorder activityRecorder,
        TimeProvider timeProvider,
        ILogger<SteamUpdateCheckService> logger,
        ISteamAppInfoReader? appInfoReader = null)
    {
        _profileStore = profileStore;
        _installations = installations;
        _checks = checks;
        _activityRecorder = activityRecorder;
        _timeProvider = timeProvider;
        _logger = logger;
        // Tests can pass their own reader; otherwise the system reader is used.
        _reader = appInfoReader ?? new SystemSteamAppInfoReader(new SystemSteamCmdProcessRunner());
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The startup wait becomes a visible Recent Operations row the moment the
        // service starts, its detail carrying the time the check may begin. The
        // announced row is handed to the first pass, which updates it in place;
        // if the service stops during the wait, the row is completed below. The
        // announcement is best effort: a store failure is logged and the pass
        // proceeds unannounced.
        PeldedexActivityItem? announced = await TryAnnounceStartupCheckAsync(stoppingToken).ConfigureAwait(false);
        bool stopped = false;

        try
        {
            // Delays go through the injected TimeProvider so a test clock can advance them;
            // cancellation here throws and ends the loop.
            await Task.Delay(StartupDelay, _timeProvider, stoppingToken).ConfigureAwait(false);

            // The first pass after the startup delay checks every profile EVEN IF
            // one was checked recently. The gate governs every subsequent pass.
            bool checkAll = true;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunPassAsync(stoppingToken, checkAll, announced).ConfigureAwait(false);
                    // Clearing the row after a successful pass keeps the stop path below from
                    // completing a row the pass already resolved.
                    announced = null;
                    // checkAll is cleared only after a pass completes, so a failed first pass is
                    // retried with every profile again.
                    checkAll = false;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // One failed pass must not stop the next.
                    _logger.LogWarning(exception, "The daily game update check pass failed");
                    // The failed pass still owns the row; keeping it here would let the next pass
                    // or the stop path resolve it a second time.
                    announced = null;
                }

                // The wait also runs after a failed pass, so a persistent failure is retried once
                // per PassInterval rather than in a tight loop.
                await Task.Delay(PassInterval, _timeProvider, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            stopped = true;
        }

        // stopped is set only when the stopping token caused the cancellation, so the row is
        // resolved here only while no pass has taken it over.
        if (stopped && announced is not null)
        {
            // The service stopped before the first pass took over the row;
            // resolve it here, guarded.
            try
            {
                await _activityRecorder.CompleteOperationAsync(
                    announced,
                    "Peldedex.Service stopped before the check started. Nothing was downloaded or changed; the check runs after the next start.",
                    PeldedexActivityStatus.Interrupted).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    // A guarded announcement (see the call site): the startup wait's Recent
    // Operations row.
    private async Task<PeldedexActivityItem?> TryAnnounceStartupCheckAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // Local time is used only for the wall-clock time shown in the row; the gate compares
            // UTC times.
            DateTimeOffset localNow = _timeProvider.GetLocalNow();
            return await _activityRecorder.BeginSystemAsync(
                PeldedexActivityOperation.PackageUpdateCheck,
                "Game server update check",
                $"Waiting until {localNow + StartupDelay:h:mm tt}, one minute after Service start; then Peldedex asks Steam for the latest public build of every installed game server. A check downloads nothing.",
                cancellationToken,
                PeldedexActivityOrigin.BackgroundAutomation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type is logged, for the same reason as in RunDueChecksAsync.
            _logger.LogWarning(
                "Could not announce the startup game server update check in Recent Operations: {ExceptionType}",
                exception.GetType().Name);

            return null;
        }
    }

    // Public within the assembly so a test can drive one pass directly. An
    // unchecked profile is checked; one checked successfully within the last day
    // is left alone. A check that FAILED earns a retry once FailedCheckRetry has
    // passed, so a one-off failure does not wait out the whole day.
    //
    // checkAll (the first pass after the startup delay) bypasses the gate:
    // every profile is checked regardless of its recorded age.
    internal async Task<IReadOnlyList<SteamUpdateCheck>> RunPassAsync(
        CancellationToken cancellationToken,
        bool checkAll = false,
        PeldedexActivityItem? announced = null)
    {
        DateTimeOffset nowUtc = _timeProvider.GetUtcNow();
        List<ServerProfile> due = new();

        IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);

        foreach (ServerProfile profile in profiles)
        {
            // A read error on one profile's record must not stop the rest of the pass.
            SteamUpdateCheck? previous = await TryGetAsync(profile.Id, cancellationToken).ConfigureAwait(false);

            // A missing or unreadable record always makes the profile due. A failed check waits
            // FailedCheckRetry, any other waits CheckInterval: one failed at 09:00 is due again
            // from 10:00, one that succeeded then is due the next day at 09:00.
            if (!checkAll && previous is not null &&
                nowUtc - previous.CheckedAtUtc < (previous.Failure is null ? CheckInterval : FailedCheckRetry))
            {
                continue;
            }

            due.Add(profile);
        }

        SteamUpdateCheckPassActivity pass = new(_activityRecorder, _logger, checkAll, announced);

        try
        {
            IReadOnlyList<SteamUpdateCheck> completed = await RunDueChecksAsync(
                due,
                pass,
                cancellationToken).ConfigureAwait(false);

            // The pass row is completed only after every due profile has been handled, so it
            // reports the whole pass.
            await pass.CompleteAsync().ConfigureAwait(false);

            return completed;
        }
        catch
        {
            // Any failure, cancellation included, resolves the pass's row as interrupted before
            // the exception is rethrown to the loop.
            await pass.InterruptAsync().ConfigureAwait(false);

            throw;
        }
    }

    private async Task<IReadOnlyList<SteamUpdateCheck>> RunDueChecksAsync(
        IReadOnlyList<ServerProfile> due,
        SteamUpdateCheckPassActivity pass,
        CancellationToken cancellationToken)
    {
        List<SteamUpdateCheck> completed = new();
        int index = 0;

        while (index < due.Count)
        {
            ServerProfile profile = due[index];

            // "Starting" is reported by the coordinator through the callback,
            // with this profile's position in the pass.
            int position = index;
            SteamUpdateCheckAttempt attempt;

            try
            {
                attempt = await _installations.CheckForSteamUpdateAsync(
                    profile.Id,
                    _reader,
                    cancellationToken,
                    token => pass.StartingAsync(profile.DisplayName, position, due.Count, token))
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One failed check must not stop the other servers from being
                // checked. The detail is deliberately the exception TYPE only,
                // never its message: a message can carry a path, and a path can
                // carry the user's name.
                _logger.LogWarning(
                    "Could not check {DisplayName} (profile {ProfileId}) for a Steam update: {ExceptionType}",
                    profile.DisplayName,
                    profile.Id,
                    exception.GetType().Name);

                pass.RecordSkip(profile.DisplayName, $"the check failed with {exception.GetType().Name}");

                index++;
                continue;
            }

            // A null check means nothing was asked of Steam, so the previous saved record stays
            // and the gate still judges by it.
            if (attempt.Check is null)
            {
                // Nothing was checked, so there is nothing to save. A reportable
                // skip is logged at Information and recorded in the pass; any
                // other reason is only a debug log entry.
                if (attempt.IsReportableSkip)
                {
                    _logger.LogInformation(
                        "Skipped {DisplayName} (profile {ProfileId}) for the Steam update check: {Reason}",
                        profile.DisplayName,
                        profile.Id,
                        SteamUpdateCheckAttempt.Describe(attempt.Skip));

                    pass.RecordSkip(
                        profile.DisplayName,
                        SteamUpdateCheckAttempt.Describe(attempt.Skip));
                }
                else
                {
                    _logger.LogDebug(
                        "Nothing to check for {DisplayName} (profile {ProfileId}): {Reason}",
                        profile.DisplayName,
                        profile.Id,
                        SteamUpdateCheckAttempt.Describe(attempt.Skip));
                }

                index++;
                continue;
            }

            SteamUpdateCheck check = attempt.Check;

            // Saved before being recorded in the pass, so a save failure throws out of the pass
            // and leaves this result unreported.
            await _checks.SaveAsync(check, cancellationToken).ConfigureAwait(false);
            completed.Add(check);

            pass.Record(profile.DisplayName, check);

            if (check.UpdateAvailable)
            {
                _logger.LogInformation(
                    "Steam update available for {DisplayName} (profile {ProfileId}, app {AppId}): installed build {InstalledBuildId}, latest public build {LatestBuildId}",
                    profile.DisplayName,
                    profile.Id,
                    check.SteamAppId,
                    check.InstalledBuildId,
                    check.LatestBuildId);
            }
            else if (check.Failure is not null)
            {
                _logger.LogWarning(
                    "Steam update check for {DisplayName} (profile {ProfileId}) did not complete: {Failure}",
                    profile.DisplayName,
                    profile.Id,
                    check.Failure);
            }
            else
            {
                _logger.LogInformation(
                    "{DisplayName} (profile {ProfileId}) is on the latest public Steam build {BuildId}",
                    profile.DisplayName,
                    profile.Id,
                    check.LatestBuildId);
            }

            index++;
        }

        return completed;
    }

    private async Task<SteamUpdateCheck?> TryGetAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _checks.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            // An unreadable record is treated as no record: the next check simply
            // overwrites it.
            return null;
        }
    }
}
