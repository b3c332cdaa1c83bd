/*
 * Describes one game library requirement: its availability, install support, download link and
 * message.
 */
namespace Peldedex.Core.Packages;

public sealed record GameLibraryRequirement(
    string Id,
    string DisplayName,
    bool IsAvailable,
    bool AutomaticInstallSupported,
    string? OfficialDownloadUrl,
    string Message);
