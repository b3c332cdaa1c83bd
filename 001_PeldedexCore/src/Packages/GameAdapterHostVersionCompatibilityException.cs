/*
 * Builds an IOException for a host version outside a package's supported range, with the message
 * composed and validated by CreateMessage before the base constructor runs. Invalid ranges,
 * compatible hosts and malformed package ids throw ArgumentException instead, so every instance
 * describes a real mismatch. RequiresNewerHost tells the below-minimum case from the above-maximum
 * case, and a null maximum means no upper bound.
 */
using System;
using System.Linq;

namespace Peldedex.Core.Packages;

public sealed class GameAdapterHostVersionCompatibilityException : System.IO.IOException
{
    public GameAdapterHostVersionCompatibilityException(Version currentVersion, Version minimumVersion, Version? maximumVersion, string? packageId = null)
        : base(CreateMessage(currentVersion, minimumVersion, maximumVersion, packageId))
    {
        CurrentVersion = currentVersion; MinimumVersion = minimumVersion; MaximumVersion = maximumVersion; PackageId = packageId;
    }
    public Version CurrentVersion { get; } public Version MinimumVersion { get; } public Version? MaximumVersion { get; }
    /// <summary>
    /// False can only mean the current version exceeds a non-null MaximumVersion, because
    /// compatible versions are refused during construction.
    /// </summary>
    public string? PackageId { get; } public bool RequiresNewerHost => CurrentVersion < MinimumVersion;
    private static string CreateMessage(Version current, Version minimum, Version? maximum, string? packageId)
    {
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(minimum);
        if (maximum is not null && maximum < minimum) throw new ArgumentException("The supported host-version range is invalid.");
        // For minimum 2.0 and maximum 3.0, a current of 2.0, 2.5 or 3.0 throws here, while 1.9 or
        // 3.1 continues.
        if (current >= minimum && (maximum is null || current <= maximum)) throw new ArgumentException("The current host is compatible with the specified range.", nameof(current));
        // Throws when a non-null id is outside 1 to 64 characters or holds anything other than a
        // lowercase ASCII letter, digit or hyphen. A null id passes both tests, since the ?. call
        // yields null and null never equals true.
        if (packageId is not null && packageId is not { Length: >= 1 and <= 64 } || packageId?.Any(character => character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')) == true)
            throw new ArgumentException("The compatibility package identity is invalid.", nameof(packageId));
        // With no id, the message names the catalog as a whole.
        var owner = packageId is null ? "verified game package catalog" : $"verified game package '{packageId}'";
        // Below the minimum the user is told to update Peldedex; above the maximum, to get a newer
        // package, never to force the install.
        return (current < minimum
            ? $"The {owner} requires Peldedex {minimum} or newer. This computer is running {current}. Update Peldedex first: open Peldedex Updates, install a compatible release, then reopen the Game Gallery."
            : $"The {owner} supports Peldedex {minimum} through {maximum}; this computer is running {current}. A compatible game package release is required. Check with the package publisher, then refresh the Game Gallery; do not force this package to install.")
            + " Installed packages and servers were not changed.";
    }
}
