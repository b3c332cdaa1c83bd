namespace Peldedex.Core.Notifications;

/// <summary>
/// Where and as whom one message is handed to the mail server. The password travels only here,
/// never in EmailSettings.
/// </summary>
public sealed record SmtpDelivery(
    string Host,
    int Port,
    SmtpSecurityMode Security,
    string? Username,
    string? Password,
    string FromAddress,
    IReadOnlyList<string> Recipients);

/// <summary>
/// A message the mail server did not take: what failed and, when the server answered, its reply
/// code.
/// </summary>
public sealed class SmtpDeliveryException(SmtpFailureKind kind, string message, int? replyCode = null, Exception? innerException = null)
    : Exception(message, innerException)
{
    public SmtpFailureKind Kind { get; } = kind;

    public int? ReplyCode { get; } = replyCode;
}
