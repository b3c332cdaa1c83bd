/*
 * Records describing how to launch a server process: an executable path and a working directory,
 * both relative to the Peldedex root, plus typed arguments. The LaunchArgument factories set Kind
 * and fill Prefix only for the prefixed kinds. Value holds either a literal, a root-relative path
 * or a port name, depending on Kind, and ProfileResolution interprets it at launch time.
 */
namespace Peldedex.Core.Configuration;

public sealed record LaunchArgument
{
    public LaunchArgumentKind Kind { get; init; }
    public required string Value { get; init; }
    /// <summary>
    /// Left null by the non-prefixed factories. ProfileResolution reads it only for the two
    /// prefixed kinds, where it is placed directly before the resolved value.
    /// </summary>
    public string? Prefix { get; init; }

    public static LaunchArgument Literal(string value) => new()
    {
        Kind = LaunchArgumentKind.Literal,
        Value = value
    };

    public static LaunchArgument RootRelativePath(string value) => new()
    {
        Kind = LaunchArgumentKind.PeldedexRootRelativePath,
        Value = value
    };

    /// <summary>
    /// Value holds a port name, not a number; the number is looked up from the profile's network
    /// settings when the arguments are resolved.
    /// </summary>
    public static LaunchArgument ProfilePort(string portName) => new()
    {
        Kind = LaunchArgumentKind.ProfilePort,
        Value = portName
    };

    public static LaunchArgument RootRelativePathWithPrefix(string prefix, string value) => new()
    {
        Kind = LaunchArgumentKind.PeldedexRootRelativePathWithPrefix,
        Prefix = prefix,
        Value = value
    };

    public static LaunchArgument ProfilePortWithPrefix(string prefix, string portName) => new()
    {
        Kind = LaunchArgumentKind.ProfilePortWithPrefix,
        Prefix = prefix,
        Value = portName
    };
}

public sealed record GameAdapterProfileV2Identity
{
    public required string PublisherId { get; init; }
    public required string SigningKeyId { get; init; }
    public long Sequence { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; }
    public required string ArchiveSha256 { get; init; }
}

public sealed record ProcessLaunchConfiguration
{
    public required string ExecutableRelativePath { get; init; }
    public required string WorkingDirectoryRelativePath { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a profile without arguments resolves to an empty list instead
    /// of null.
    /// </summary>
    public IReadOnlyList<LaunchArgument> Arguments { get; init; } = Array.Empty<LaunchArgument>();
}
