/*
 * Immutable records that hold a satellite host's pairing, staging and running state, along with
 * the results of pair, stage, transfer and lifecycle operations; the pair and stage results each
 * embed a status snapshot.
 */
using System;

namespace Peldedex.Web;

/// <summary>
/// ActiveProfileId defaults to null, so a caller that leaves it out gets a status with no active
/// profile.
/// </summary>
internal sealed record SatelliteHostStatus(
    string PairingCode,
    string ComputerName,
    string Version,
    string Url,
    bool IsConnected,
    bool IsStaged,
    bool IsRunning,
    Guid? LastStageProfileId,
    DateTimeOffset? LastStageAtUtc,
    string LastStagedServerName,
    string CurrentStatus,
    Guid? ActiveProfileId = null);

internal sealed record SatellitePairResult(
    string ComputerName,
    SatelliteHostStatus Status);

internal sealed record SatelliteStageResult(
    Guid ProfileId,
    string ServerName,
    long Bytes,
    SatelliteHostStatus Status);

/// <summary>
/// The stage result is nested here, so code reads the host status through Stage.Status.
/// </summary>
internal sealed record SatelliteTransferResult(
    SatelliteStageResult Stage,
    string Message);

internal sealed record SatelliteLifecycleResult(
    string Message);

internal sealed record SatelliteBootstrapPackage(
    string Path,
    string DownloadName);
