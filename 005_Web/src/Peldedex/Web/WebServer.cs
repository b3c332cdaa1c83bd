/*
 * Immutable records that carry server settings, package management state, package update details
 * and lifecycle results for the web layer; when written with System.Text.Json, the attributed
 * optional members are left out if unset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Web;

/// <summary>
/// On output, DisplayValue and Choices are omitted when null, and ChoicesOnly is omitted when it is
/// false.
/// </summary>
internal sealed record WebServerSetting(
    string Id,
    string DisplayName,
    string Value,
    bool IsPassword,
    bool IsNetworkPort = false,
    bool IsPackageDeclared = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DisplayValue = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ChoicesOnly = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<GameAdapterSettingChoice>? Choices = null,
    bool IsMapList = false);

internal sealed record WebServerManagementPackage(
    string PackageId,
    string AdapterVersion,
    string PackageVersion,
    string UpdateProvider,
    uint? SteamAppId,
    GamePackageInstallationState InstallationState,
    string? InstalledSteamBuildId,
    string? GameVersion,
    DateTimeOffset? LastUpdateCheckUtc,
    long? InstalledSizeBytes,
    string MaintenanceState,
    string MaintenanceDetail,
    string? LatestSteamBuildId = null,
    DateTimeOffset? SteamUpdateCheckedAtUtc = null)
{
    /// <summary>
    /// Init-only and outside the positional list, so it is set only through an object initializer
    /// and otherwise stays false.
    /// </summary>
    public bool SteamUpdateAvailable { get; init; }

    public string? SteamUpdateNotice { get; init; }
}

internal sealed record WebPackageUpdate(
    string InstalledPackageVersion,
    string AvailablePackageVersion,
    string UpdateState,
    string UpdateProvider,
    bool RemoteUpdatesEnabled);

/// <summary>
/// Status travels alongside the message, whether Success is true or false.
/// </summary>
internal sealed record WebLifecycleResponse(
    bool Success,
    string Message,
    WebServerStatus Status);
