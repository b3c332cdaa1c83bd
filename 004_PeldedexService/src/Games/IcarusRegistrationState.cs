/*
 * Identifies one specific run of the Icarus server process and holds watchdog state about its
 * Steam registration. TryCreate turns a ServerStatus into an identity only when the server is
 * running and meant to be running, its start time carries a zero offset, and its executable and
 * portable root match the plan and the configured root directory. The watchdog state stores a
 * current run and a restart-attempt run as flat nullable fields. GetCurrentIdentity and
 * GetRestartAttemptIdentity rebuild these into identities, which can then be compared with
 * Matches.
 */
using System;
using System.IO;
using System.Linq;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Games;

internal sealed record IcarusProcessRunIdentity(
    int ProcessId,
    DateTimeOffset ProcessStartedAtUtc,
    string ExecutablePath,
    string PortableRootPath)
{
    public static bool TryCreate(
        IcarusRegistrationPlan plan,
        ServerStatus status,
        PeldedexPaths paths,
        out IcarusProcessRunIdentity? identity)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(paths);

        identity = null;
        // Any missing or non-positive process id, non-zero start-time offset or blank path yields
        // false with identity left null.
        if (status.State != ServerState.Running
            || status.DesiredState != DesiredServerState.Running
            || status.ProcessId is not > 0
            || status.ProcessStartedAtUtc is not { Offset: var offset } startedAt
            || offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(status.ExecutablePath)
            || string.IsNullOrWhiteSpace(status.PortableRootPath))
        {
            return false;
        }

        // Verify executable and root match the expected paths
        var executable = Path.GetFullPath(status.ExecutablePath);
        // Trimming the trailing separator turns a status root of C:\Srv\ into C:\Srv before it is
        // compared with paths.RootDirectory.
        var expectedRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(status.PortableRootPath));

        if (!plan.ShippingExecutablePaths.Any(
                expected => string.Equals(
                    executable,
                    expected,
                    StringComparison.OrdinalIgnoreCase))
            || !string.Equals(
                expectedRoot,
                paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The identity keeps the normalized executable and root, not the raw strings from the
        // status.
        identity = new IcarusProcessRunIdentity(
            status.ProcessId.Value,
            startedAt,
            executable,
            expectedRoot);
        return true;
    }

    /// <summary>
    /// Compares paths case-insensitively, unlike the record's generated equality, so runs whose
    /// paths differ only in casing still match; a null argument gives false.
    /// </summary>
    public bool Matches(IcarusProcessRunIdentity? other)
    {
        return other is not null
            && ProcessId == other.ProcessId
            && ProcessStartedAtUtc == other.ProcessStartedAtUtc
            && string.Equals(
                ExecutablePath,
                other.ExecutablePath,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                PortableRootPath,
                other.PortableRootPath,
                StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed record IcarusSteamRegistrationWatchdogState
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a state built in code without setting it is stamped
    /// with the current schema.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid ProfileId { get; init; }
    public int? CurrentProcessId { get; init; }
    public DateTimeOffset? CurrentProcessStartedAtUtc { get; init; }
    public string? CurrentExecutablePath { get; init; }
    public string? CurrentPortableRootPath { get; init; }
    public int ConsecutiveFailures { get; init; }
    public int? RestartAttemptProcessId { get; init; }
    public DateTimeOffset? RestartAttemptProcessStartedAtUtc { get; init; }
    public string? RestartAttemptExecutablePath { get; init; }
    public string? RestartAttemptPortableRootPath { get; init; }
    public DateTimeOffset? RestartAttemptedAtUtc { get; init; }
    public DateTimeOffset? RecoveryCooldownUntilUtc { get; init; }
    public bool AutomaticRecoveryLineageBlocked { get; init; }
    public IcarusSteamRegistrationHealth Health { get; init; }
    /// <summary>
    /// Default text for a state whose registration has not been confirmed.
    /// </summary>
    public string Detail { get; init; } = "Steam registration unconfirmed.";
    public DateTimeOffset UpdatedAtUtc { get; init; }

    public IcarusProcessRunIdentity? GetCurrentIdentity()
    {
        return CreateIdentity(
            CurrentProcessId,
            CurrentProcessStartedAtUtc,
            CurrentExecutablePath,
            CurrentPortableRootPath);
    }

    public IcarusProcessRunIdentity? GetRestartAttemptIdentity()
    {
        return CreateIdentity(
            RestartAttemptProcessId,
            RestartAttemptProcessStartedAtUtc,
            RestartAttemptExecutablePath,
            RestartAttemptPortableRootPath);
    }

    /// <summary>
    /// Returns null unless all four parts are present and the process id is positive; unlike
    /// TryCreate, it does not check the start-time offset or normalize the paths.
    /// </summary>
    private static IcarusProcessRunIdentity? CreateIdentity(
        int? processId,
        DateTimeOffset? processStartedAtUtc,
        string? executablePath,
        string? portableRootPath)
    {
        if (processId is not > 0
            || processStartedAtUtc is null
            || string.IsNullOrWhiteSpace(executablePath)
            || string.IsNullOrWhiteSpace(portableRootPath))
        {
            return null;
        }

        return new IcarusProcessRunIdentity(
            processId.Value,
            processStartedAtUtc.Value,
            executablePath,
            portableRootPath);
    }
}

/// <summary>
/// Pairs the next watchdog state with a flag asking for a server restart.
/// </summary>
internal sealed record IcarusSteamRegistrationPolicyResult(
    IcarusSteamRegistrationWatchdogState State,
    bool RequestRestart);
