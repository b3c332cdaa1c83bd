/*
 * Immutable records describing running companion processes: raw process and file-version data, an
 * identity that pins a PID to its start time and path, and a plan grouping identities under one
 * portable root and version.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Desktop;

/// <summary>
/// Raw per-process fields, with no companion kind or portable root yet.
/// </summary>
internal sealed record PeldedexCompanionProcessSnapshot(
    int ProcessId,
    string ProcessName,
    DateTime StartTimeUtc,
    string ExecutablePath,
    string ProductName,
    string FileDescription,
    string CompanyName,
    string OriginalFilename,
    string ProductVersion);

/// <summary>
/// 一つの実行中companionを、PID再利用を跨いで識別する証拠。
/// </summary>
internal sealed record PeldedexCompanionIdentity(
    int ProcessId,
    PeldedexCompanionKind Kind,
    DateTime StartTimeUtc,
    string ExecutablePath,
    string PortableRoot,
    string Version);

/// <summary>
/// Record equality compares StopOrder by list reference, not by its elements.
/// </summary>
internal sealed record PeldedexCompanionReplacementPlan(
    string PortableRoot,
    string Version,
    PeldedexCompanionIdentity Service,
    IReadOnlyList<PeldedexCompanionIdentity> StopOrder);
