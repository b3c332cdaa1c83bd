/*
 * Outgoing mail settings carry no password: a save payload brings an optional new password or a
 * clear flag beside them, and the status result exposes just a HasPassword flag with the last
 * success and failure times.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Core.Notifications;

public sealed record EmailSettings
{
    public const int MaximumRecipients = 10;

    public string Host { get; init; } = string.Empty;

    public int Port { get; init; } = 587;

    public SmtpSecurityMode Security { get; init; } = SmtpSecurityMode.StartTls;

    public string Username { get; init; } = string.Empty;

    public string FromAddress { get; init; } = string.Empty;

    /// <summary>
    /// Record equality compares this list by reference, so two settings listing the same addresses
    /// in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> Recipients { get; init; } = Array.Empty<string>();
}

public sealed record SaveEmailSettingsPayload(
    EmailSettings Settings,
    string? Password = null,
    bool ClearPassword = false);

public sealed record EmailStatusResult(
    bool Configured,
    bool HasPassword,
    EmailSettings Settings,
    DateTimeOffset? LastSuccessAtUtc,
    DateTimeOffset? LastFailureAtUtc,
    string Detail);
