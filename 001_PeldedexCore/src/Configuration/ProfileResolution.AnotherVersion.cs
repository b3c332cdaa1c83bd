/*
 * Turns a server profile's launch settings into an absolute executable path, a working directory
 * and argument strings. Each path is resolved against the Peldedex root through PeldedexPaths.
 * Every public method validates the profile with ServerProfileValidator first, so an invalid
 * profile throws before anything is resolved.
 */
using System.Globalization;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Configuration;

public static class ProfileResolution
{
    public static string ResolveExecutable(ServerProfile profile, PeldedexPaths paths)
    {
        Validate(profile, paths);
        return paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath);
    }

    public static string ResolveWorkingDirectory(ServerProfile profile, PeldedexPaths paths)
    {
        Validate(profile, paths);
        return paths.ResolveRootRelative(profile.Launch.WorkingDirectoryRelativePath);
    }

    public static IReadOnlyList<string> ResolveArguments(ServerProfile profile, PeldedexPaths paths)
    {
        Validate(profile, paths);
        // Port arguments use Value as a port name and format the port with the invariant culture.
        // For example, Prefix "-port=" with port 8211 gives "-port=8211". Path kinds resolve Value
        // against the root instead.
        return profile.Launch.Arguments
            .Select(argument => argument.Kind switch
            {
                LaunchArgumentKind.Literal => argument.Value,
                LaunchArgumentKind.PeldedexRootRelativePath => paths.ResolveRootRelative(argument.Value),
                LaunchArgumentKind.PeldedexRootRelativePathWithPrefix => argument.Prefix + paths.ResolveRootRelative(argument.Value),
                LaunchArgumentKind.ProfilePort => profile.Network.GetRequiredPort(argument.Value).ToString(CultureInfo.InvariantCulture),
                LaunchArgumentKind.ProfilePortWithPrefix => argument.Prefix + profile.Network.GetRequiredPort(argument.Value).ToString(CultureInfo.InvariantCulture),
                _ => throw new InvalidOperationException($"Unsupported launch argument kind '{argument.Kind}'.")
            })
            .ToArray();
    }

    private static void Validate(ServerProfile profile, PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(paths);
        ServerProfileValidator.ValidateAndThrow(profile);
    }
}

public sealed class ProfileValidationException : Exception
{
    /// <summary>
    /// The errors are joined with "; ", so ["a", "b"] gives "Server profile validation failed: a;
    /// b".
    /// </summary>
    public ProfileValidationException(IReadOnlyList<string> errors)
        : base("Server profile validation failed: " + string.Join("; ", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}
