namespace Peldedex.Core.Ipc;

/// <summary>Completed send-to-developers result returned by Core.</summary>
/// <param name="Sent">True when the developers confirmed receipt.</param>
/// <param name="Reference">Short support or developer reference.</param>
/// <param name="Failure">Stable failure kind when the send did not finish.</param>
/// <param name="RetryAfterSeconds">Delay the upload service asked the client to honor.</param>
public sealed record SendLogToDevelopersResult(
    bool Sent,
    string? Reference,
    DeveloperLogSendFailure Failure,
    int? RetryAfterSeconds = null);
