/*
 * Sends email through the saved SMTP settings and keeps an in-memory status of the last outcome.
 * Every send, test or not, rereads the settings from EmailSecretStore, checks them, builds an
 * SmtpDelivery and passes it to the ISmtpTransport. The outcome is recorded under _statusGate as a
 * last-success time, a last-failure time and a detail sentence. GetStatusAsync merges that status
 * with a fresh read of the store, and SaveAsync and SendTestAsync end by calling it. Saving resets
 * the status, since it described the previous settings.
 */
using System.Globalization;
using Peldedex.Core.Notifications;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

internal sealed class EmailNotificationChannel : IEmailNotificationChannel
{
    /// <summary>
    /// Serves as the status detail when nothing is stored and as the exception message when a send
    /// finds no settings.
    /// </summary>
    internal const string NotConfiguredDetail =
        "Email is not set up. Enter the mail server, From address and recipients in Peldedex Desktop.";

    /// <summary>
    /// Describes the two-step test-email activity; SendCoreAsync reports Steps[0] as step 1 and
    /// Steps[1] as step 2, so the array order must match those calls.
    /// </summary>
    internal static readonly Activity.ProgressedChange TestChange = new(
        Title: "Sending test email",
        Steps: ["Read email settings", "Send test email"],
        Topic: "test-email",
        ActivityKind: Core.Activity.PeldedexActivityOperation.Notifications,
        ActivityTitle: "Test email",
        CompletedMessage: "The test email was accepted by the mail server.");

    private readonly EmailSecretStore store;
    private readonly ISmtpTransport transport;
    private readonly TimeProvider timeProvider;
    private readonly ILogger<EmailNotificationChannel> logger;
    /// <summary>
    /// Guards the three fields below so each outcome updates its time and sentence together and a
    /// status read never mixes two outcomes.
    /// </summary>
    private readonly object _statusGate = new();
    private DateTimeOffset? _lastSuccessAtUtc;
    private DateTimeOffset? _lastFailureAtUtc;
    /// <summary>
    /// Most recent outcome sentence; when set it overrides the sentence built from stored settings
    /// until SaveAsync clears it.
    /// </summary>
    private string? _lastDetail;

    public EmailNotificationChannel(
        EmailSecretStore store,
        ISmtpTransport transport,
        TimeProvider timeProvider,
        ILogger<EmailNotificationChannel> logger)
    {
        this.store = store;
        this.transport = transport;
        this.timeProvider = timeProvider;
        this.logger = logger;
    }

    public async Task<EmailStatusResult> GetStatusAsync(CancellationToken cancellationToken)
    {
        string? readError = null;
        EmailSecretSettings? stored;
        try
        {
            stored = await store.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is
            System.Security.Cryptography.CryptographicException or System.IO.InvalidDataException
            or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or FormatException)
        {
            // Only the exception type is logged. These read failures become an unconfigured status
            // with a readError detail instead of propagating; other exceptions, including
            // cancellation, still propagate.
            logger.LogWarning("The protected email settings could not be read ({FailureType})", ex.GetType().Name);
            stored = null;
            readError = "The saved email settings could not be read by this Windows account. Enter them again in Peldedex Desktop.";
        }

        lock (_statusGate)
        {
            // Precedence is read error, then last outcome, then a sentence built from the
            // settings. For example, after a send accepted for 3 recipients, the accepted sentence
            // is shown instead of the set-up sentence.
            var detail = readError ?? _lastDetail ?? (
                stored is null
                    ? NotConfiguredDetail
                    : $"Email is set up for {stored.Settings.Recipients.Count} recipient(s) through {EmailSettingsValidator.DescribeServer(stored.Settings)}. Use Send test email to check it.");
            return new EmailStatusResult(
                Configured: stored is not null,
                HasPassword: !string.IsNullOrEmpty(stored?.Password),
                Settings: stored?.Settings ?? new EmailSettings(),
                LastSuccessAtUtc: _lastSuccessAtUtc,
                LastFailureAtUtc: _lastFailureAtUtc,
                Detail: detail);
        }
    }

    public async Task<EmailStatusResult> SaveAsync(SaveEmailSettingsPayload payload, CancellationToken cancellationToken)
    {
        try
        {
            await store.SaveAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            // Validation failures surface as ArgumentException and are rethrown as
            // InvalidDataException, the type the store throws for a replace-and-clear request,
            // with the original as inner exception.
            throw new InvalidDataException(ex.Message, ex);
        }

        lock (_statusGate)
        {
            // Settings changed; earlier results describe a server that may no longer be the target.
            _lastDetail = null;
            _lastSuccessAtUtc = null;
            _lastFailureAtUtc = null;
        }

        // Rereads the store instead of echoing the payload, so the result shows the normalized
        // settings and whether a password was actually kept.
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<EmailStatusResult> SendTestAsync(
        CancellationToken cancellationToken,
        Activity.IOperationSteps? steps = null)
    {
        // No server name, username, recipient, password, raw body, attachment or environment value.
        var message = new EmailMessage(
            Subject: "Peldedex test email",
            PlainText: "Peldedex can send email: this test used the saved mail server and recipients.\n\n" +
                      "Sent by Peldedex Dedicated Server Manager.",
            Html: "<!DOCTYPE html><html><body style=\"font-family:Segoe UI,Arial,sans-serif\">" +
                      "<h2>Peldedex test email</h2>" +
                      "<p>Peldedex can send email: this test used the saved mail server and recipients.</p>" +
                      "<p style=\"color:#8a93a3;font-size:12px\">Sent by Peldedex Dedicated Server Manager.</p>" +
                      "</body></html>");

        try
        {
            await SendCoreAsync(message, cancellationToken, steps).ConfigureAwait(false);
        }
        catch (SmtpDeliveryException ex)
        {
            // Only transport failures get the "not sent" prefix; the missing-settings and
            // missing-password exceptions from SendCoreAsync and store read errors pass through
            // unchanged. The failure is already recorded by then.
            throw new InvalidOperationException("The test email was not sent. " + ex.Message, ex);
        }

        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken)
    {
        try
        {
            var stored = await store.GetAsync(cancellationToken).ConfigureAwait(false);
            return stored is not null;
        }
        catch (Exception ex) when (ex is
            System.Security.Cryptography.CryptographicException or System.IO.InvalidDataException
            or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or FormatException)
        {
            // Unreadable settings count as not configured, without logging.
            return false;
        }
    }

    /// <summary>
    /// Same path as the test, but with no step reporting and no wrapping, so callers receive
    /// SmtpDeliveryException directly.
    /// </summary>
    public Task SendAsync(EmailMessage message, CancellationToken cancellationToken) =>
        SendCoreAsync(message, cancellationToken);

    private async Task SendCoreAsync(
        EmailMessage message,
        CancellationToken cancellationToken,
        Activity.IOperationSteps? steps = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        steps?.Report(1, TestChange.Steps[0] + "…");

        // Read on every send, so a save takes effect for the next message; read exceptions are not
        // caught here.
        var saved = await store.GetAsync(cancellationToken).ConfigureAwait(false);
        if (saved is null)
        {
            lock (_statusGate)
            {
                _lastDetail = NotConfiguredDetail;
            }
            throw new InvalidOperationException(NotConfiguredDetail);
        }

        // A username without a password is refused before any connection; this sets the detail but
        // not the failure time.
        if (!string.IsNullOrEmpty(saved.Settings.Username) && string.IsNullOrEmpty(saved.Password))
        {
            lock (_statusGate)
            {
                _lastDetail = "Email has a sign-in name but no saved password. Enter the password in Peldedex Desktop and save.";
            }
            throw new InvalidOperationException(
                "Email has a sign-in name but no saved password. Enter the password in Peldedex Desktop and save.");
        }

        var delivery = new SmtpDelivery(
            saved.Settings.Host,
            saved.Settings.Port,
            saved.Settings.Security,
            saved.Settings.Username,
            saved.Password,
            saved.Settings.FromAddress,
            saved.Settings.Recipients);

        try
        {
            steps?.Report(2, TestChange.Steps[1] + "…");
            await transport.SendAsync(delivery, message, cancellationToken).ConfigureAwait(false);
            // The time is taken once the transport returns and stored with the sentence in one
            // locked step. Success leaves _lastFailureAtUtc untouched, so both times can be set.
            var now = timeProvider.GetUtcNow();
            lock (_statusGate)
            {
                _lastSuccessAtUtc = now;
                _lastDetail = $"Last email was accepted by {EmailSettingsValidator.DescribeServer(saved.Settings)} for {saved.Settings.Recipients.Count} recipient(s).";
            }
        }
        catch (SmtpDeliveryException ex)
        {
            // Logs only the failure kind and reply code, formatted invariantly, with "none" when
            // there is no reply code.
            logger.LogWarning(
                "An email was not delivered ({FailureKind}, SMTP reply {ReplyCode})",
                ex.Kind,
                ex.ReplyCode?.ToString(CultureInfo.InvariantCulture) ?? "none");
            lock (_statusGate)
            {
                _lastFailureAtUtc = timeProvider.GetUtcNow();
                _lastDetail = ex.Message;
            }
            // A bare throw keeps the original exception and stack trace for SendTestAsync to wrap.
            throw;
        }
    }
}
