/*
 * Turns a server profile's launch settings into an executable path, a working directory and an
 * argument list, resolving relative paths against the PeldedexPaths root. Each public method
 * validates the profile first. ResolveArgumentsUnchecked skips that step for internal callers.
 * ProfileValidationException carries the error list and joins it into its message.
 */
using System.Globalization;
using Peldedex.Core.Mods;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Configuration;

public static class ProfileResolution
{
	public static string ResolveExecutable(
		ServerProfile profile,
		PeldedexPaths paths)
	{
		Validate(profile, paths);
		return paths.ResolveRootRelative(
			profile.Launch.ExecutableRelativePath);
	}

	public static string ResolveWorkingDirectory(
		ServerProfile profile,
		PeldedexPaths paths)
	{
		Validate(profile, paths);
		return paths.ResolveRootRelative(
			profile.Launch.WorkingDirectoryRelativePath);
	}

	public static IReadOnlyList<string> ResolveArguments(
		ServerProfile profile,
		PeldedexPaths paths)
	{
		Validate(profile, paths);
		return ResolveArgumentsUnchecked(profile, paths);
	}

	internal static IReadOnlyList<string> ResolveArgumentsUnchecked(
		ServerProfile profile,
		PeldedexPaths paths)
	{
		// Arguments keep profile order. A ModIdList entry adds one argument or none, so the result
		// can be shorter than the profile's list.
		var result = new List<string>();
		foreach (var arg in profile.Launch.Arguments)
		{
			// The mod list is read here, at launch, rather than captured at
			// configuration time. An empty list emits no argument at all.
			if (arg.Kind == LaunchArgumentKind.ModIdList)
			{
				var ids = ModIdList.Read(paths, profile.Id);
				if (ids.Count > 0)
				{
					result.Add(arg.Prefix + ModIdList.Format(ids));
				}
				continue;
			}
			result.Add(ResolveArgument(profile, paths, arg));
		}
		return result;
	}

	/// <summary>
	/// Example: a Java class path value "lib" becomes the resolved lib directory joined with "*".
	/// Ports are formatted with the invariant culture, so no group separators appear.
	/// </summary>
	private static string ResolveArgument(
		ServerProfile profile,
		PeldedexPaths paths,
		LaunchArgument argument) =>
		argument.Kind switch
		{
			LaunchArgumentKind.Literal =>
				argument.Value,
			LaunchArgumentKind.PeldedexRootRelativePath =>
				paths.ResolveRootRelative(argument.Value),
			LaunchArgumentKind.PeldedexRootRelativePathWithPrefix =>
				argument.Prefix +
				paths.ResolveRootRelative(argument.Value),
			LaunchArgumentKind.PeldedexRootRelativeJavaClassPathDirectory =>
				Path.Combine(
					paths.ResolveRootRelative(argument.Value),
					"*"),
			LaunchArgumentKind.ProfilePort =>
				profile.Network
					.GetRequiredPort(argument.Value)
					.ToString(CultureInfo.InvariantCulture),
			LaunchArgumentKind.ProfilePortWithPrefix =>
				argument.Prefix +
				profile.Network
					.GetRequiredPort(argument.Value)
					.ToString(CultureInfo.InvariantCulture),
			_ => throw new InvalidOperationException(
				$"Unsupported launch argument kind '{argument.Kind}'.")
		};

	private static void Validate(
		ServerProfile profile,
		PeldedexPaths paths)
	{
		// Null checks run before the validator, so a null profile or null paths throw
		// ArgumentNullException.
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(paths);
		ServerProfileValidator.ValidateAndThrow(profile);
	}
}

public sealed class ProfileValidationException : Exception
{
	/// <summary>
	/// Example: errors "a" and "b" give the message "Server profile validation failed: a; b".
	/// </summary>
	public ProfileValidationException(
		IReadOnlyList<string> errors)
		: base(
			"Server profile validation failed: " +
			string.Join("; ", errors))
	{
		Errors = errors;
	}

	public IReadOnlyList<string> Errors { get; }
}
