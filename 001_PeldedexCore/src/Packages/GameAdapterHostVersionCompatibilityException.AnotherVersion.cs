/*
 * Builds an IOException that carries the running host version, a supported range and an optional
 * package id, with a message telling the user what to do next. The constructor passes its
 * arguments to CreateMessage before the base constructor runs. A bad range, a compatible host or a
 * malformed id therefore throws ArgumentException, and no compatibility exception is created. A
 * null maximum means the range has no upper bound.
 */
namespace Peldedex.Core.Packages;

/// <summary>
/// A clear refusal to install a package while the computer runs an
/// incompatible Peldedex. Not retryable by changing the package choice.
/// </summary>
public sealed class GameAdapterHostVersionCompatibilityException : IOException
{
    public GameAdapterHostVersionCompatibilityException(
        Version currentVersion,
        Version minimumVersion,
        Version? maximumVersion,
        string? packageId = null)
        : base(CreateMessage(currentVersion, minimumVersion, maximumVersion, packageId))
    {
        CurrentVersion = currentVersion;
        MinimumVersion = minimumVersion;
        MaximumVersion = maximumVersion;
        PackageId = packageId;
    }

    public Version CurrentVersion { get; }
    public Version MinimumVersion { get; }
    public Version? MaximumVersion { get; }
    public string? PackageId { get; }
    /// <summary>
    /// Because construction rejects a compatible host, false here means the current version is
    /// above a non-null MaximumVersion.
    /// </summary>
    public bool RequiresNewerHost => CurrentVersion < MinimumVersion;

    private static string CreateMessage(
        Version current,
        Version minimum,
        Version? maximum,
        string? packageId)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(minimum);
        // The range check is inclusive, so a maximum equal to the minimum allows exactly one
        // version.
        if (maximum is not null && maximum < minimum)
        {
            throw new ArgumentException($"The supported host-version range is invalid.");
        }
        // Only an incompatible host may be reported. With minimum 2.0 and maximum 3.0, a current
        // of 2.5 throws, while 1.9 or 3.1 builds a message.
        if (current >= minimum && (maximum is null || current <= maximum))
        {
            throw new ArgumentException(
                $"The current host is compatible with the specified range.",
                nameof(current));
        }
        // A package id, when given, must be 1 to 64 characters, each a lowercase ASCII letter, a
        // digit or a hyphen. An id such as "My_Pack" is rejected.
        if (
            packageId is not null &&
            (packageId.Length is < 1 or > 64 ||
             packageId.Any(character =>
                 !(character is >= 'a' and <= 'z') &&
                 !(character is >= '0' and <= '9') &&
                 character is not '-')))
        {
            throw new ArgumentException("The compatibility package identity is invalid.", nameof(packageId));
        }

        // With no id, the message speaks of the whole catalog rather than one package.
        var subject = packageId is null
            ? "verified game package catalog"
            : $"verified game package '{packageId}'";
        // Any case not below the minimum must be above a non-null maximum, since the compatible
        // case already threw. The second message therefore always has a maximum to print.
        return (current < minimum
            ? $"The {subject} requires Peldedex {minimum} or newer. This computer is running {current}. " +
              "Update Peldedex first: open Peldedex Updates, install a compatible release, then reopen the Game Gallery."
            : $"The {subject} supports Peldedex {minimum} through {maximum}; this computer is running {current}. " +
              "A compatible game package release is required. Check with the package publisher, then refresh the Game Gallery; do not force this package to install.") +
            " Installed packages and servers were not changed.";
    }
}
