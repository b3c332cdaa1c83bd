/*
 * Carries one email's subject with its plain-text and HTML bodies.
 */
namespace Peldedex.Core.Notifications;

public sealed record EmailMessage(string Subject, string PlainText, string Html);
