/*
 * Runs as a once-a-minute periodic worker that flushes and prunes server history, then checks
 * whether a scheduled weekly digest is due and delivers it to Discord and/or email. Progress is
 * kept in a JSON state file, so a partly delivered digest is retried later for the unfinished
 * channels only. TickAsync compares the schedule's latest due time with the handled and baseline
 * marks in that state, composes the seven days ending at the due time, and records per-channel
 * completion. SendNowAsync, PreviewAsync, GetStatusAsync and SaveSettingsAsync serve on-demand
 * requests through the same compose, deliver and load helpers. The semaphore serializes the
 * read-modify-write of the state file between ticks, manual sends and settings saves.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using Peldedex.Core.Activity;
using Peldedex.Core.Notifications;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

internal sealed class WeeklyDigestCoordinator : PeriodicWorker
{
    internal static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Step labels are indexed from zero, while the Report calls in SendNowAsync and DeliverAsync
    /// number them 1 to 5, so Report(n) always shows Steps[n - 1].
    /// </summary>
    internal static readonly ProgressedChange SendChange =
        new("Sending weekly digest", ["Read digest settings", "Build report", "Post if Discord is on", "Send if email is on", "Save send result"], "send-digest", PeldedexActivityOperation.Notifications, "Weekly digest", string.Empty);
    /// <summary>
    /// RetryInterval spaces retries of an unresolved digest, and RetryWindow ends them a day after
    /// the due time. LateLimit skips a digest first seen more than two days late. For example, a
    /// digest due Monday 09:00 and first checked Wednesday 10:00 is 49 hours late and is skipped.
    /// </summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RetryWindow = TimeSpan.FromDays(1);
    internal static readonly TimeSpan LateLimit = TimeSpan.FromDays(2);
    /// <summary>
    /// LastText keeps at most this many characters: 15999 of the text plus an ellipsis.
    /// </summary>
    internal const int MaximumStoredTextLength = 16000;
    private const int MaximumDiscordMessageLength = 1500;
    /// <summary>
    /// ToString(3) gives major.minor.build, and "unknown" is used when the assembly has no version.
    /// </summary>
    private static readonly string ProductVersion = typeof(WeeklyDigestCoordinator).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private PeldedexPaths paths;
    private ServerHistoryRecorder history;
    private IWeeklyDigestSources sources;
    private EmailNotificationChannel email;
    private IDigestDiscordPoster discord;
    private ILogger<WeeklyDigestCoordinator> logger;
    /// <summary>
    /// Held only in memory, so after a restart the first tick tries again at once instead of
    /// waiting out the backoff.
    /// </summary>
    private DateTimeOffset? _nextAttemptUtc;
    /// <summary>
    /// Null at start, so the first tick always prunes; after that, pruning runs at most once a day.
    /// </summary>
    private DateTimeOffset? _lastPruneUtc;

    public WeeklyDigestCoordinator(PeldedexPaths paths, ServerHistoryRecorder history, IWeeklyDigestSources sources, EmailNotificationChannel email, IDigestDiscordPoster discord, TimeProvider timeProvider, ILogger<WeeklyDigestCoordinator> logger) : base(timeProvider)
    {
        this.paths = paths;
        this.history = history;
        this.sources = sources;
        this.email = email;
        this.discord = discord;
        this.logger = logger;
    }

    /// <summary>
    /// All due-time arithmetic and the status display use this zone, so tests can set a fixed zone
    /// instead of the machine's.
    /// </summary>
    internal TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
    protected override TimeSpan Interval => TickInterval;
    protected override Task RunOnceAsync(CancellationToken stoppingToken) => TickAsync(stoppingToken);
    protected override void OnRunFailed(Exception exception) => logger.LogWarning(exception, "The weekly digest check failed");

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        // force: true writes any buffered history that the per-tick non-forced flush may have held
        // back; IO, access and cancellation failures are logged by type only, so shutdown goes on.
        try { await history.FlushAsync(cancellationToken, true).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            logger.LogWarning("Server history was not saved at shutdown ({FailureType})", exception.GetType().Name);
        }
    }

    internal async Task TickAsync(CancellationToken cancellationToken)
    {
        var now = Time.GetUtcNow();
        await history.FlushAsync(cancellationToken, force: false).ConfigureAwait(false);
        if (_lastPruneUtc is null || now - _lastPruneUtc >= TimeSpan.FromDays(1))
        {
            _lastPruneUtc = now;
            await history.PruneAsync(cancellationToken).ConfigureAwait(false);
        }
        // Backoff check happens before settings are read and before the gate is taken, so a
        // waiting retry costs nothing.
        if (_nextAttemptUtc.HasValue && now < _nextAttemptUtc.Value) return;
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.Enabled) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var due = WeeklyDigestSchedule.LatestDue(settings, now, Zone);
            var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            // A due time at or before the baseline belongs to a schedule that was just saved;
            // skipping it stops a slot that already passed from being sent retroactively.
            if (state.LastHandledDueUtc >= due || state.BaselineDueUtc >= due) return;
            if (now - due > LateLimit)
            {
                // Marks the slot handled without sending, so later ticks do not reconsider it.
                await SaveStateAsync(state with { LastHandledDueUtc = due, PendingDueUtc = null, LastResult = "The weekly digest was skipped because Peldedex was not running for more than two days after it was due." }, cancellationToken).ConfigureAwait(false);
                return;
            }

            // A new due time resets both channel flags; the same due time keeps them, so a retry
            // skips a channel that already succeeded.
            if (state.PendingDueUtc != due) state = state with { PendingDueUtc = due, PendingDiscordDone = false, PendingEmailDone = false };
            var digest = await ComposeAsync(due - TimeSpan.FromDays(7), due, cancellationToken).ConfigureAwait(false);
            var outcome = await DeliverAsync(settings, digest, !state.PendingDiscordDone, !state.PendingEmailDone, cancellationToken).ConfigureAwait(false);
            // A channel counts as done when it was sent or its failure is not retryable; channels
            // that were off or not ready have Retryable false, so they count as done too. For
            // example, Discord posted and email got SMTP 451: Discord is done, email is not, and
            // the next try sends email only.
            state = state with { PendingDiscordDone = state.PendingDiscordDone || outcome.DiscordSent || !outcome.DiscordRetryable, PendingEmailDone = state.PendingEmailDone || outcome.EmailSent || !outcome.EmailRetryable };
            var resolved = state.PendingDiscordDone && state.PendingEmailDone;
            // Once a day has passed since the due time, the slot is closed even if a channel is
            // still unfinished.
            var expired = now - due >= RetryWindow;
            if (resolved || expired)
            {
                // LastSentManually is cleared when this scheduled run sent anything, and kept
                // otherwise.
                state = state with { LastHandledDueUtc = due, PendingDueUtc = null, LastSentAtUtc = outcome.DiscordSent || outcome.EmailSent ? now : state.LastSentAtUtc, LastSentManually = !outcome.DiscordSent && !outcome.EmailSent && state.LastSentManually, LastDigestText = outcome.DiscordSent || outcome.EmailSent ? LastText(digest) : state.LastDigestText, LastResult = expired && !resolved ? $"{outcome.Detail} Peldedex stopped retrying after a day." : outcome.Detail };
                _nextAttemptUtc = null;
            }
            else
            {
                // A partial send still records its time and text, so the status shows what went
                // out while the rest is retried.
                state = state with { LastSentAtUtc = outcome.DiscordSent || outcome.EmailSent ? now : state.LastSentAtUtc, LastSentManually = !outcome.DiscordSent && !outcome.EmailSent && state.LastSentManually, LastDigestText = outcome.DiscordSent || outcome.EmailSent ? LastText(digest) : state.LastDigestText, LastResult = $"{outcome.Detail} Peldedex will retry in five minutes." };
                _nextAttemptUtc = now + RetryInterval;
            }
            await SaveStateAsync(state, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Weekly digest due {DueUtc:o}: {Result}", due, state.LastResult);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Covers the seven days up to now and tries both channels whatever the pending flags say; it
    /// does not change the scheduling fields, so the weekly schedule goes on as before.
    /// </summary>
    public async Task<WeeklyDigestSendResult> SendNowAsync(CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        steps?.Report(1, $"{SendChange.Steps[0]}…");
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.SendToDiscord && !settings.SendByEmail)
            throw new InvalidOperationException("Turn on Discord or email for the weekly digest, save, and try again.");
        var now = Time.GetUtcNow();
        steps?.Report(2, $"{SendChange.Steps[1]}…");
        var digest = await ComposeAsync(now - TimeSpan.FromDays(7), now, cancellationToken).ConfigureAwait(false);
        var outcome = await DeliverAsync(settings, digest, true, true, cancellationToken, steps).ConfigureAwait(false);
        steps?.Report(5, $"{SendChange.Steps[4]}…");
        // Delivery has already happened outside the gate; only the state update is serialized with
        // ticks and settings saves.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            await SaveStateAsync(state with { LastSentAtUtc = outcome.DiscordSent || outcome.EmailSent ? now : state.LastSentAtUtc, LastSentManually = outcome.DiscordSent || outcome.EmailSent || state.LastSentManually, LastDigestText = outcome.DiscordSent || outcome.EmailSent ? LastText(digest) : state.LastDigestText, LastResult = "Sent manually. " + outcome.Detail }, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // Throws only after the state is saved, so the failure detail is kept for the status view.
        if (!outcome.DiscordSent && !outcome.EmailSent) throw new InvalidOperationException(outcome.Detail);
        return new(outcome.DiscordSent, outcome.EmailSent, outcome.Detail, digest.ToPlainText());
    }

    /// <summary>
    /// The Retryable flags only mean something when the matching Sent flag is false.
    /// </summary>
    internal sealed record DeliveryOutcome(bool DiscordSent, bool DiscordRetryable, bool EmailSent, bool EmailRetryable, string Detail);

    /// <summary>
    /// Composes the same seven-day window as a manual send, but delivers nothing and leaves the
    /// state file untouched.
    /// </summary>
    public async Task<WeeklyDigestPreviewResult> PreviewAsync(CancellationToken cancellationToken)
    {
        var now = Time.GetUtcNow();
        var digest = await ComposeAsync(now - TimeSpan.FromDays(7), now, cancellationToken).ConfigureAwait(false);
        return new(digest.ToPlainText());
    }

    private static string LastText(WeeklyDigest digest)
    {
        var text = digest.ToPlainText();
        return text.Length <= MaximumStoredTextLength ? text : text[..(MaximumStoredTextLength - 1)] + "…";
    }

    public async Task<WeeklyDigestStatusResult> GetStatusAsync(CancellationToken cancellationToken)
    {
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        DateTimeOffset? nextDue = null;
        if (settings.Enabled)
        {
            var now = Time.GetUtcNow();
            var latestDue = WeeklyDigestSchedule.LatestDue(settings, now, Zone);
            // Shows the latest due time while it is still unhandled, after the baseline and within
            // LateLimit, since a tick would still send it; otherwise shows the next scheduled
            // time.
            var due = state.LastHandledDueUtc < latestDue && state.BaselineDueUtc < latestDue && now - latestDue <= LateLimit ? latestDue : WeeklyDigestSchedule.NextDue(settings, now, Zone);
            nextDue = TimeZoneInfo.ConvertTime(due, Zone);
        }
        var outboundReady = false;
        // A readiness check that fails reading its saved data is reported as not ready instead of
        // failing the whole status call.
        try
        {
            outboundReady = await discord.IsOutboundReadyAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or CryptographicException or UnauthorizedAccessException)
        {
            outboundReady = false;
        }
        // LastSentManually is reported as true only when a send time is also on record.
        return new(settings, nextDue, state.LastSentAtUtc, state.LastResult ?? string.Empty, outboundReady, await email.GetStatusAsync(cancellationToken).ConfigureAwait(false), state.LastSentAtUtc.HasValue && state.LastSentManually, state.LastDigestText);
    }

    public async Task<WeeklyDigestStatusResult> SaveSettingsAsync(WeeklyDigestSettings requested, CancellationToken cancellationToken)
    {
        WeeklyDigestSettings settings;
        // Validation errors are raised as InvalidDataException, so callers see the same type as
        // for bad stored data.
        try { settings = WeeklyDigestSettingsValidator.NormalizeAndValidate(requested); }
        catch (ArgumentException exception) { throw new InvalidDataException(exception.Message, exception); }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var previous = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            // Rescheduling happens only when the digest is being turned on or its day or time
            // changes; changes to channels alone keep the current baseline.
            var rescheduled = settings.Enabled && (!previous.Enabled || previous.Day != settings.Day || previous.LocalTime != settings.LocalTime);
            await _json.WriteAsync(paths.WeeklyDigestConfigurationPath, settings, cancellationToken).ConfigureAwait(false);
            if (rescheduled)
            {
                var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
                // Setting the baseline to the latest due time under the new schedule stops a slot
                // that has already passed from firing at once; any pending delivery is dropped.
                await SaveStateAsync(state with { BaselineDueUtc = WeeklyDigestSchedule.LatestDue(settings, Time.GetUtcNow(), Zone), PendingDueUtc = null }, cancellationToken).ConfigureAwait(false);
            }
            // Clears any retry backoff so the next tick uses the new settings right away.
            _nextAttemptUtc = null;
        }
        finally { _gate.Release(); }
        // Called after the gate is released, because GetStatusAsync reads settings and state
        // without it.
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async Task<WeeklyDigest> ComposeAsync(DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken cancellationToken)
    {
        var accounts = await sources.ReadAsync(startUtc, endUtc, Zone, cancellationToken).ConfigureAwait(false);
        return WeeklyDigestComposer.Compose(accounts);
    }

    private async Task<DeliveryOutcome> DeliverAsync(WeeklyDigestSettings settings, WeeklyDigest digest, bool tryDiscord, bool tryEmail, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        var details = new List<string>();
        var discordSent = false; var discordRetryable = false; var emailSent = false; var emailRetryable = false;
        if (settings.SendToDiscord && tryDiscord)
        {
            steps?.Report(3, $"{SendChange.Steps[2]}…");
            // A Discord outbound that is not ready gives a non-retryable result, so the scheduled
            // run will not keep retrying it.
            if (!await discord.IsOutboundReadyAsync(cancellationToken).ConfigureAwait(false))
            {
                details.Add("Discord: not sent because outbound Discord messages are off or no webhook is saved.");
            }
            else
            {
                try { await discord.PostDigestAsync(digest.ToDiscordMessages(MaximumDiscordMessageLength), cancellationToken).ConfigureAwait(false); discordSent = true; details.Add("Discord: posted."); }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException or TaskCanceledException or CryptographicException)
                {
                    // Cancellation requested by the caller propagates; any other
                    // TaskCanceledException is treated as a timeout and retried.
                    if (exception is TaskCanceledException && cancellationToken.IsCancellationRequested) throw;
                    logger.LogWarning("The weekly digest was not posted to Discord ({FailureType})", exception.GetType().Name);
                    discordRetryable = true; details.Add("Discord: not accepted; check the network and the saved webhook.");
                }
            }
        }
        if (settings.SendByEmail && tryEmail)
        {
            steps?.Report(4, $"{SendChange.Steps[3]}…");
            try { await email.SendAsync(digest.ToEmail(ProductVersion), cancellationToken).ConfigureAwait(false); emailSent = true; details.Add("Email: sent."); }
            catch (InvalidOperationException exception) { details.Add("Email: " + exception.Message); }
            catch (SmtpDeliveryException exception)
            {
                // Connect, timeout and TLS failures, and SMTP 4xx replies, are retried; other
                // failures are not. For example, reply 451 is retried and 550 is not.
                emailRetryable = exception.Kind is SmtpFailureKind.Connect or SmtpFailureKind.Timeout or SmtpFailureKind.Tls ||
                    exception.ReplyCode is >= 400 and < 500;
                details.Add("Email: " + exception.Message);
            }
        }
        // Without this, an all-off configuration would give an empty Detail.
        if (!settings.SendToDiscord && !settings.SendByEmail) details.Add("Neither Discord nor email is turned on for the weekly digest, so nothing was sent.");
        return new(discordSent, discordRetryable, emailSent, emailRetryable, string.Join(" ", details));
    }

    internal async Task<WeeklyDigestSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        // A missing file gives default settings, and stored settings are validated again on every
        // read, so values edited by hand go through the same rules as saved ones.
        try { var settings = await _json.ReadAsync<WeeklyDigestSettings>(paths.WeeklyDigestConfigurationPath, cancellationToken).ConfigureAwait(false); return settings is null ? new() : WeeklyDigestSettingsValidator.NormalizeAndValidate(settings); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidDataException)
        {
            logger.LogWarning("The weekly digest settings are invalid; the digest stays off until they are saved again");
            return new();
        }
    }

    private async Task<WeeklyDigestState> GetStateAsync(CancellationToken cancellationToken)
    {
        // A missing or unreadable state file starts from a fresh state; other IO errors still
        // reach the caller.
        try { return await _json.ReadAsync<WeeklyDigestState>(paths.WeeklyDigestStatePath, cancellationToken).ConfigureAwait(false) ?? new(); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return new(); }
    }

    private Task SaveStateAsync(WeeklyDigestState state, CancellationToken cancellationToken) => _json.WriteAsync(paths.WeeklyDigestStatePath, state, cancellationToken);
}
