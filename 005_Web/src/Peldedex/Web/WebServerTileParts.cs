/*
 * Immutable records that carry server state to the web layer: current player activity, package
 * installation progress, and management settings with their package and prerequisites. They hold
 * data only, with no behaviour beyond what records provide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Formats.Tar;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Runtime.Loader;
using Peldedex.Core;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Peldedex.Web;

internal sealed record WebCurrentPlayerActivity(
    int? OnlineCount,
    IReadOnlyList<string> OnlinePlayerNames,
    bool IsReliable,
    string Detail)
{
    /// <summary>
    /// When System.Text.Json serializes this record and the value is null, the property is left out
    /// of the output entirely rather than written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? RosterIsReliable { get; init; }
}

/// <summary>
/// The trailing phase, timing and throughput values default to null, so callers can build a record
/// without them.
/// </summary>
internal sealed record WebServerInstallation(
    GamePackageInstallationState State,
    string Message,
    double? ProgressPercent,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    GamePackageInstallationPhase? Phase = null,
    DateTimeOffset? PhaseStartedAtUtc = null,
    DateTimeOffset? SteamCmdStartedAtUtc = null,
    DateTimeOffset? DownloadStartedAtUtc = null,
    double? EthernetReceiveMegabitsPerSecond = null,
    double? PeakEthernetReceiveMegabitsPerSecond = null);

internal sealed record WebServerManagement(
    IReadOnlyList<WebServerSetting> Settings,
    WebServerManagementPackage Package)
{
    /// <summary>
    /// Starts as an empty collection, so it is not null unless an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; init; } = [];
}
