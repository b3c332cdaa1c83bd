namespace Peldedex.Service.Packages;

/// <summary>
/// A package download the package server refused for this PC: the package asked for, the one
/// game an unlicensed PC is allowed (null when none is named), and when another can be chosen.
/// </summary>
internal sealed record GamePackageDownloadRefusal(
    string PackageId,
    string? AllowedPackageId,
    DateTimeOffset? RetryAfterUtc);
