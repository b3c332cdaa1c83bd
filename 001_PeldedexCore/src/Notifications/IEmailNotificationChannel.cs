/*
 * Contracts for sending email: a channel that reports whether it is configured and sends a
 * message, and an SMTP transport that sends one with delivery settings. Failure kinds and security
 * modes come with them.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Peldedex.Core.Notifications;

public interface IEmailNotificationChannel
{
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken);

    Task SendAsync(EmailMessage message, CancellationToken cancellationToken);
}

public interface ISmtpTransport
{
    Task SendAsync(SmtpDelivery delivery, EmailMessage message, CancellationToken cancellationToken);
}

public enum SmtpFailureKind
{
    Connect,
    Tls,
    StartTlsUnavailable,
    AuthenticationUnavailable,
    AuthenticationRejected,
    SenderRejected,
    RecipientRejected,
    MessageRejected,
    Protocol,
    Timeout,
}

/// <summary>
/// StartTls is 0 and so the default mode.
/// </summary>
public enum SmtpSecurityMode
{
    StartTls,
    ImplicitTls,
}
