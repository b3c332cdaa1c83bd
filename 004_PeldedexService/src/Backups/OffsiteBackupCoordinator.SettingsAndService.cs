using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Peldedex.Core.Backup.Offsite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

/// <summary>
/// Keeps the offsite copies of the verified local backups current.
/// </summary>
internal sealed partial class OffsiteBackupCoordinator
{
    /// <summary>Saves the settings panel's form, then wakes the offsite pass when a target is turned on.</summary>
    public async Task<OffsiteBackupStatus> SaveSettingsAsync(
        OffsiteBackupSettingsPayload payload,
        CancellationToken cancellationToken)
    {
        // Checked before the lock is taken, so a malformed form is rejected without waiting behind
        // another save.
        OffsiteBackupRules.ValidateSettings(payload);
        // Saves are serialised here; the lock is released in the finally even when a check below
        // throws, and it is always released before the pass is woken.
        await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            var secretsBefore = await _secrets.DescribeAsync(cancellationToken).ConfigureAwait(false);
            // True when B2 will hold credentials after this save: they are not being cleared, and
            // either some are already stored or the form supplies a key ID.
            var replacingKeyAccount = !payload.ClearB2Credentials &&
                (secretsBefore.HasB2Credentials || !string.IsNullOrEmpty(payload.B2KeyId));

            // S3 cannot be turned on if this save clears its credentials, or if none are stored
            // and the form gives no access key ID.
            if (payload.S3 is { Enabled: true } enabledS3 &&
                (enabledS3.ClearCredentials ||
                    !secretsBefore.HasS3Credentials &&
                    string.IsNullOrEmpty(enabledS3.AccessKeyId)))
            {
                throw new InvalidOperationException(
                    "Enter the S3 access key ID and secret access key before turning S3 copies on.");
            }

            // Turning B2 on is refused when B2 will hold no credentials after this save.
            if (payload.B2Enabled && !replacingKeyAccount)
            {
                throw new InvalidOperationException(
                    "Enter the Backblaze B2 key ID and application key before turning B2 copies on.");
            }

            string? normalizedFolder = null;
            if (!string.IsNullOrWhiteSpace(payload.DriveFolder))
            {
                // Trimmed first; GetFullPath resolves a relative folder against the service's
                // current directory.
                normalizedFolder = Path.GetFullPath(payload.DriveFolder.Trim());
            }
            if (payload.DriveEnabled)
            {
                // Built only so that any exception from its constructor, given the folder and the
                // root directory, stops the save before anything is stored; the instance is
                // dropped.
                _ = new LocalDriveOffsiteTarget(normalizedFolder, _paths.RootDirectory);
            }

            // Each EnabledAtUtc keeps its earlier value while the target stays on, takes now when
            // it is newly turned on or has no stored time, and is cleared when it is off. A target
            // on since Monday and saved again on Friday keeps Monday.
            var now = _time.GetUtcNow();
            var config = current with
            {
                B2Enabled = payload.B2Enabled,
                B2BucketName = string.IsNullOrWhiteSpace(payload.B2BucketName)
                    ? null : payload.B2BucketName.Trim(),
                B2RetentionCount = payload.B2RetentionCount,
                B2EnabledAtUtc = payload.B2Enabled
                    ? (current.B2Enabled ? current.B2EnabledAtUtc ?? now : now)
                    : null,

                DriveEnabled = payload.DriveEnabled,
                DriveFolder = normalizedFolder,
                DriveRetentionCount = payload.DriveRetentionCount,
                DriveEnabledAtUtc = payload.DriveEnabled
                    ? (current.DriveEnabled ? current.DriveEnabledAtUtc ?? now : now)
                    : null,
            };

            // The S3 settings ride in the same document as B2 and the local drive target; a payload
            // without them leaves them as they were.
            if (payload.S3 is not null)
            {
                config = config with
                {
                    S3Enabled = payload.S3.Enabled,
                    // Normalised so a trailing slash in the form is not kept.
                    S3Endpoint = string.IsNullOrWhiteSpace(payload.S3.Endpoint)
                        ? null
                        : OffsiteBackupRules.ParseS3Endpoint(payload.S3.Endpoint).ToString().TrimEnd('/'),
                    S3Region = string.IsNullOrWhiteSpace(payload.S3.Region) ? null : payload.S3.Region.Trim(),
                    S3BucketName = string.IsNullOrWhiteSpace(payload.S3.BucketName)
                        ? null : payload.S3.BucketName.Trim(),
                    S3RetentionCount = payload.S3.RetentionCount,
                    S3EnabledAtUtc = payload.S3.Enabled
                        ? (current.S3Enabled ? current.S3EnabledAtUtc ?? now : now)
                        : null,
                };
            }

            // Secrets are applied before the configuration is written, so a failure here leaves
            // the configuration file unchanged.
            await _secrets.ApplyAsync(payload, cancellationToken).ConfigureAwait(false);

            if (config.B2Enabled || config.S3Enabled)
            {
                // Creating the key here means the first push that needs it finds it.
                var key = await _secrets.GetOrCreateEncryptionKeyAsync(cancellationToken).ConfigureAwait(false);
                // Only the key's existence matters here, so its bytes are wiped at once.
                CryptographicOperations.ZeroMemory(key);
            }

            await _json.WriteAsync(_paths.OffsiteBackupConfigurationPath, config, cancellationToken)
                .ConfigureAwait(false);
            _logger.LogInformation(
                "Offsite backup settings saved; B2 {B2Enabled}, drive {DriveEnabled}", config.B2Enabled, config.DriveEnabled);
        }
        finally
        {
            _settings.Release();
        }

        // Decided from the payload, so a payload without S3 settings does not wake the pass for
        // S3, even if S3 stays on.
        if (payload.B2Enabled || payload.DriveEnabled || payload.S3 is { Enabled: true })
        {
            _signal.Notify();
        }
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Runs the offsite pass on a schedule and whenever the signal asks for one.
/// </summary>
internal sealed class OffsiteBackupService(
    OffsiteBackupCoordinator coordinator,
    OffsiteBackupSignal signal,
    TimeProvider time,
    ILogger<OffsiteBackupService> logger) : BackgroundService
{
    /// <summary>First check a little after the host settles.</summary>
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    /// <summary>How long a note waits before it is acted on, so a burst of writes can settle.</summary>
    internal static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(20);

    /// <summary>The longer wait used after a wake.</summary>
    internal static readonly TimeSpan AfterWakeDelay = TimeSpan.FromMinutes(3);

    /// <summary>How soon the next pass runs after one that failed.</summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(30);

    /// <summary>How soon the next scheduled pass runs after one that succeeded.</summary>
    internal static readonly TimeSpan RoutineInterval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Set before waiting so the status reports the first check during the startup delay.
            coordinator.NextCheckUtc = time.GetUtcNow() + StartupDelay;
            await Task.Delay(StartupDelay, time, stoppingToken).ConfigureAwait(false);

            // The first pass runs once the host has settled.
            var passOk = await RunAsync(stoppingToken, only: null).ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                // A fresh linked source each round lets the wait that lost the race be cancelled
                // without stopping the service.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Only waits for a note; the notes are drained further down.
                var wake = signal.Requests.WaitToReadAsync(wait.Token).AsTask();
                // A failed pass is retried after 30 minutes; a good one waits 6 hours.
                var routine = passOk ? RoutineInterval : RetryInterval;
                coordinator.NextCheckUtc = time.GetUtcNow() + routine;

                var tick = Task.Delay(routine, time, wait.Token);
                _ = await Task.WhenAny(wake, tick).ConfigureAwait(false);

                // Cancels whichever wait is still pending, so it does not linger into the next
                // round.
                await wait.CancelAsync().ConfigureAwait(false);
                // If shutdown is what ended the wait, leave through the cancellation handler
                // below.
                stoppingToken.ThrowIfCancellationRequested();

                // A burst of notes (a deploy, a stretch of saves) is one pass.
                while (signal.Requests.TryRead(out _))
                {
                }

                // The next writes usually arrive together (a deploy, a stretch of saves); wait them out,
                // longer after a wake.
                await Task.Delay(
                    signal.TakeResumedAfterWake()
                        ? AfterWakeDelay
                        : SettleDelay,
                    time,
                    stoppingToken).ConfigureAwait(false);

                // Hold the pass while the service is paused.
                while (signal.IsPaused)
                {
                    // While paused, the pause is checked again every SettleDelay.
                    await Task.Delay(SettleDelay, time, stoppingToken).ConfigureAwait(false);
                }

                // The outcome only picks the next wait (RetryInterval versus the full RoutineInterval).
                passOk = await RunAsync(stoppingToken, signal.TakeRequestedTargets()).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Never lets a failed pass end the retry loop.
    /// </summary>
    /// <returns>The pass's outcome, or false when it could not start, so the caller retries soon.</returns>
    private async Task<bool> RunAsync(CancellationToken stoppingToken, IReadOnlySet<OffsiteTargetKind>? only)
    {
        try
        {
            return await coordinator.RunPassAsync(stoppingToken, only).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(
                "The offsite backup pass could not start ({FailureType})", ex.GetType().Name);
            // False makes the next wait RetryInterval rather than RoutineInterval.
            return false;
        }
    }
}

/// <summary>
/// The offsite secrets as stored on this machine, each kept as ciphertext.
/// </summary>
internal sealed record OffsiteBackupEncryptedSecretDocument
{
    /// <summary>
    /// A stored document that lacks this field reads as version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>The B2 key ID, encrypted.</summary>
    public string? B2KeyIdCiphertext { get; init; }

    /// <summary>The B2 application key, encrypted.</summary>
    public string? B2ApplicationKeyCiphertext { get; init; }

    /// <summary>The S3 access key ID, encrypted.</summary>
    public string? S3AccessKeyIdCiphertext { get; init; }

    /// <summary>The S3 secret access key, encrypted.</summary>
    public string? S3SecretAccessKeyCiphertext { get; init; }

    public string? PassphraseCiphertext { get; init; }

    /// <summary>The current encryption key, encrypted.</summary>
    public string? EncryptionKeyCiphertext { get; init; }

    /// <summary>
    /// Earlier encryption keys, encrypted.
    /// </summary>
    public IReadOnlyList<string>? PreviousEncryptionKeyCiphertexts { get; init; }

    /// <summary>
    /// When the encryption keys were exported; <see langword="null"/> when they were not.
    /// </summary>
    public DateTimeOffset? KeysExportedUtc { get; init; }
}

/// <summary>A B2 key ID together with its application key.</summary>
internal sealed record OffsiteB2Credentials(string KeyId, string ApplicationKey);
