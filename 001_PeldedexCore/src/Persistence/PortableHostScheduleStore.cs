/*
 * Reads and writes the host sleep schedule's configuration and its runtime state as JSON files.
 * The file locations come from PeldedexPaths, and the reads and writes go through an
 * AtomicJsonStore. Each of the four async load and save methods holds a single-slot semaphore for
 * its whole read or write, so calls on one instance run one at a time. When the store returns
 * null, a load builds a default object and writes it back. Every load and save validates and
 * throws on a broken rule. LoadStateAsync first repairs one inconsistent override shape.
 */
using System.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Power;

namespace Peldedex.Core.Persistence;

public sealed class PortableHostScheduleStore
{
    public const int MaximumOverrideReasonLength = 200;
    private const int MaximumDecisionDetailLength = 500;

    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _jsonStore;
    /// <summary>
    /// One gate covers both files, so a configuration read on this instance also waits behind a
    /// state write; it is per instance and does not order calls made through another store object.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    public PortableHostScheduleStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // When no store is passed, a new AtomicJsonStore is created for this instance.
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public async Task<HostSleepScheduleConfiguration> LoadConfigurationAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var configuration = await _jsonStore.ReadAsync<HostSleepScheduleConfiguration>(
                _paths.HostScheduleConfigurationPath,
                cancellationToken).ConfigureAwait(false);
            // A null read is replaced by a default instance that is persisted, so later loads read
            // the same values.
            if (configuration is null)
            {
                configuration = new HostSleepScheduleConfiguration();
                await _jsonStore.WriteAsync(
                    _paths.HostScheduleConfigurationPath,
                    configuration,
                    cancellationToken).ConfigureAwait(false);
            }

            // Loaded data is validated too, so a file edited to break a rule throws here instead
            // of being returned.
            ValidateConfiguration(configuration);
            return configuration;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveConfigurationAsync(
        HostSleepScheduleConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Validation runs before the gate is awaited, so invalid input throws without waiting and
        // without writing anything.
        ValidateConfiguration(configuration);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _jsonStore.WriteAsync(
                _paths.HostScheduleConfigurationPath,
                configuration,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<HostSleepScheduleState> LoadStateAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _jsonStore.ReadAsync<HostSleepScheduleState>(
                _paths.HostScheduleStatePath,
                cancellationToken).ConfigureAwait(false);
            if (state is null)
            {
                state = new HostSleepScheduleState();
                await _jsonStore.WriteAsync(
                    _paths.HostScheduleStatePath,
                    state,
                    cancellationToken).ConfigureAwait(false);
            }

            // An enabled override that still carries a disable time is the one shape repaired
            // instead of rejected. The stale time is cleared and the result is written back under
            // the same gate hold. Any other invalid shape still throws at the final validation.
            if (state.Override?.Enabled == true && state.Override.DisabledAtUtc is not null)
            {
                state = state with
                {
                    Override = state.Override with { DisabledAtUtc = null },
                };
                // Validating before the write keeps a repaired state that breaks some other rule
                // from reaching disk.
                ValidateState(state);
                await _jsonStore.WriteAsync(
                    _paths.HostScheduleStatePath,
                    state,
                    cancellationToken).ConfigureAwait(false);
            }

            ValidateState(state);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveStateAsync(
        HostSleepScheduleState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ValidateState(state);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _jsonStore.WriteAsync(
                _paths.HostScheduleStatePath,
                state,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Whitespace-only or null input becomes null; anything else is trimmed first, so surrounding
    /// spaces do not count toward the 200-character limit. Example: "  late match  " returns "late
    /// match", while a reason containing a tab or newline throws ArgumentException.
    /// </summary>
    public static string? NormalizeOverrideReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }

        var normalized = reason.Trim();
        if (normalized.Length > MaximumOverrideReasonLength
            || normalized.Any(char.IsControl))
        {
            throw new ArgumentException(
                $"The schedule override reason must contain at most {MaximumOverrideReasonLength} non-control characters.",
                nameof(reason));
        }

        return normalized;
    }

    private static void ValidateConfiguration(HostSleepScheduleConfiguration configuration)
    {
        if (configuration.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported host schedule configuration schema version {configuration.SchemaVersion}.");
        }

        if (configuration.SleepLocalTime == configuration.ExternalWakeTargetLocalTime)
        {
            throw new InvalidDataException("Host sleep and wake times must differ.");
        }

        if (!Enum.IsDefined(configuration.WakeMode))
        {
            throw new InvalidDataException("Host wake mode is invalid.");
        }

        // All-day schedules skip the gap rule, but the sleep and wake times must still differ.
        if (!configuration.AllDay)
        {
            // One hour expressed in 100-nanosecond ticks.
            const long oneHourTicks = 36_000_000_000;
            var wakeRemainder = TimeSpan.FromDays(1);
            // Computes the time from wake to the next sleep, wrapping past midnight; adding a day
            // before the modulus keeps the result non-negative. Example: sleep 23:00, wake 07:00
            // gives (23 − 7 + 24) mod 24 = 16 h, which passes. Sleep 01:00, wake 07:00 gives 18 h.
            // Sleep 07:30, wake 07:00 gives 0.5 h, which throws.
            var desiredGap = (configuration.SleepLocalTime.ToTimeSpan()
                - configuration.ExternalWakeTargetLocalTime.ToTimeSpan()
                + wakeRemainder).Ticks % wakeRemainder.Ticks;
            if (desiredGap < oneHourTicks)
            {
                throw new InvalidDataException(
                    "The wake time must be at least one hour before the following sleep time.");
            }
        }
    }

    private static void ValidateState(HostSleepScheduleState state)
    {
        if (state.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported host schedule state schema version {state.SchemaVersion}.");
        }

        ArgumentNullException.ThrowIfNull(state.Override);
        // Called only for its exception, which is ArgumentException rather than
        // InvalidDataException. The trimmed value is discarded, so a stored reason with
        // surrounding spaces is accepted.
        NormalizeOverrideReason(state.Override.Reason);
        if (state.Override.Enabled && state.Override.DisabledAtUtc is not null)
        {
            throw new InvalidDataException(
                "An enabled schedule override cannot retain a disable time.");
        }

        if (!state.Override.Enabled && state.Override.ExpiresAtUtc is not null)
        {
            throw new InvalidDataException(
                "A disabled schedule override cannot retain an active expiry.");
        }

        // An All Night override must have an expiry and must not have a deferred sleep time.
        if (state.Override.AllNight
            && (state.Override.ExpiresAtUtc is null
                || state.Override.DeferredSleepAtUtc is not null))
        {
            throw new InvalidDataException(
                "An All Night schedule override must end at wake time and cannot retain a deferred sleep time.");
        }

        // A deferred sleep time is valid only on an enabled, timed, non–All Night override whose
        // expiry equals that time and which also has a local date. Together with the next check,
        // the date and the exact time are either both set or both unset.
        if (state.Override.DeferredSleepAtUtc is { } deferredSleepAt)
        {
            if (!(state.Override.Enabled
                && !state.Override.AllNight
                && state.Override.ExpiresAtUtc == deferredSleepAt
                && state.Override.DeferredSleepLocalDate is not null))
            {
                throw new InvalidDataException(
                    "A timed schedule override must retain one exact deferred sleep time.");
            }
        }

        if (state.Override.DeferredSleepLocalDate is not null
            && state.Override.DeferredSleepAtUtc is null)
        {
            throw new InvalidDataException(
                "A deferred sleep date requires an exact deferred sleep time.");
        }

        if (state.Override.ExpiresAtUtc is { } expiresAt)
        {
            if (state.Override.EnabledAtUtc is not { } enabledAt || expiresAt <= enabledAt)
            {
                throw new InvalidDataException(
                    "The schedule override expiry must follow its enable time.");
            }

            // The allowlist check applies only to plain timed overrides, meaning those neither
            // deferred nor All Night. Example: enabled 10:00 UTC and expiring 12:00 UTC passes a
            // two-hour duration to the policy.
            var duration = expiresAt - enabledAt;
            if (state.Override.DeferredSleepAtUtc is null
                && !state.Override.AllNight
                && !ScheduleOverrideDurationPolicy.IsRecognizedPersistedDuration(duration))
            {
                throw new InvalidDataException(
                    "The schedule override expiry is outside the reviewed duration allowlist.");
            }
        }

        // The detail must be non-null, at most 500 characters and a single line; an empty string
        // passes.
        if (state.LastDecisionDetail is null
            || state.LastDecisionDetail.Length > MaximumDecisionDetailLength
            || state.LastDecisionDetail.Any(character => character is '\n' or '\r'))
        {
            throw new InvalidDataException("Host schedule decision detail is invalid.");
        }

        // Rejects numeric values that name no member of the decision enum.
        if (!Enum.IsDefined(state.LastDecision))
        {
            throw new InvalidDataException("Host schedule decision is invalid.");
        }
    }
}
