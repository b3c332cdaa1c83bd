using Peldedex.Core.Configuration;

namespace Peldedex.Core.Runtime;

/// <summary>
/// The stored runtime status of one server: its actual and desired state, the process Peldedex owns
/// for it and the last error. Written by the Service, read by every client.
/// </summary>
public sealed record ServerStatus
{
    public int SchemaVersion { get; init; } = SchemaVersions.ServerStatus;
    public Guid ProfileId { get; init; }
    public ServerState State { get; init; }
    public DesiredServerState DesiredState { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public string? LastError { get; init; }
    public int? ProcessId { get; init; }
    public DateTimeOffset? ProcessStartedAtUtc { get; init; }
    public string? ExecutablePath { get; init; }
    public string? PortableRootPath { get; init; }
    public ServerProvisioningKind ProvisioningKind { get; init; }
    public DateTimeOffset? ProvisioningStartedAtUtc { get; init; }
    public string? GameId { get; init; }
    public DateTimeOffset? CrashRecoveryDetectedAtUtc { get; init; }

    /// <summary>
    /// A stopped server with nothing running and nothing wanted, as shown when no record is stored.
    /// </summary>
    public static ServerStatus Stopped(Guid profileId, DateTimeOffset? updatedAtUtc = null) => new()
    {
        ProfileId = profileId,
        State = ServerState.Stopped,
        DesiredState = DesiredServerState.Stopped,
        UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// How long the owned process has run at <paramref name="nowUtc"/>; null when no running
    /// process start is known.
    /// </summary>
    public TimeSpan? GetUptime(DateTimeOffset nowUtc)
    {
        if (State != ServerState.Running || ProcessStartedAtUtc is not { } startedAtUtc)
        {
            return null;
        }

        var uptime = nowUtc - startedAtUtc;
        return uptime < TimeSpan.Zero ? TimeSpan.Zero : uptime;
    }
}

/// <summary>
/// Refuses a status that cannot be stored: another schema, no profile, or a state outside the enums.
/// </summary>
public static class ServerStatusValidator
{
    public static void ValidateAndThrow(ServerStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (status.SchemaVersion != SchemaVersions.ServerStatus)
        {
            throw new ServerStatusValidationException($"Unsupported server status schema version {status.SchemaVersion}.");
        }

        if (status.ProfileId == Guid.Empty)
        {
            throw new ServerStatusValidationException("The server status has no profile id.");
        }

        if (!Enum.IsDefined(status.State) ||
            !Enum.IsDefined(status.DesiredState) ||
            !Enum.IsDefined(status.ProvisioningKind))
        {
            throw new ServerStatusValidationException("The server status holds an unknown state.");
        }

        if (status.ProcessId is <= 0)
        {
            throw new ServerStatusValidationException("The server status holds an invalid process id.");
        }
    }
}

/// <summary>
/// A stored status that fails <see cref="ServerStatusValidator"/>.
/// </summary>
public sealed class ServerStatusValidationException(string message) : Exception(message);
