/*
 * Declares immutable records that describe how a game adapter's executable is started and how its
 * processes are supervised, observed and stopped. A launch definition holds an ordered list of
 * launch values. A process definition groups the managed and auxiliary executables, timeouts, a
 * stop kind and optional sections for stopping, output capture and player messaging. The
 * JsonIgnore attributes leave null sections and default-valued settings out of written JSON.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// A single launch argument, optionally wrapped by a prefix and suffix and guarded by a condition.
/// </summary>
public sealed record GameAdapterLaunchValue
{
    public GameAdapterValueKind Kind { get; init; }

    /// <summary>
    /// Being required, this must be set in every object initializer, and System.Text.Json also
    /// treats it as required when deserializing.
    /// </summary>
    public required string Value { get; init; }

    public string? Prefix { get; init; }

    /// <summary>
    /// Only Suffix is omitted from written JSON when null; Prefix and When carry no attribute, so
    /// they are written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Suffix { get; init; }

    public GameAdapterCondition? When { get; init; }
}

/// <summary>
/// Describes how the adapter's executable is started.
/// </summary>
public sealed record GameAdapterLaunchDefinition
{
    public required string ExecutableRelativePath { get; init; }

    public required string WorkingDirectoryRelativePath { get; init; }

    public GameAdapterWindowState WindowState { get; init; }

    /// <summary>
    /// A list rather than a single string, so that each argument can carry its own condition and
    /// wrapping.
    /// </summary>
    public required IReadOnlyList<GameAdapterLaunchValue> Arguments { get; init; }
}

/// <summary>
/// Describes how the adapter's processes are supervised, observed and stopped.
/// </summary>
public sealed record GameAdapterProcessDefinition
{
    public required IReadOnlyList<string> ManagedExecutableRelativePaths { get; init; }

    public required IReadOnlyList<string> AuxiliaryExecutableRelativePaths { get; init; }

    /// <summary>
    /// Plain ints default to zero when absent from the JSON; no range is enforced here.
    /// </summary>
    public int StartupTimeoutSeconds { get; init; }

    public int LauncherHandoffTimeoutSeconds { get; init; }

    public GameAdapterStopKind StopKind { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterConsoleOwnerDefinition? ConsoleOwner { get; init; }

    public GameAdapterFirstRunDefinition? FirstRun { get; init; }

    public GameAdapterRegistrationWatchdogDefinition? RegistrationWatchdog { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterOutputCaptureDefinition? OutputCapture { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterNativeFileOutputDefinition? NativeFileOutput { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterStdinCommandStopDefinition? StdinCommandStop { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterConsoleBreakStopDefinition? ConsoleBreakStop { get; init; }

    /// <summary>
    /// With WhenWritingDefault, a false flag or a zero spacing is left out of the output, so a
    /// record written with these unset reads back to the same values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PrimaryLogRewrittenEachRun { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StartSpacingSeconds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool StripTerminalColorCodes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RunAsInvoker { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterTcpConsoleStopDefinition? TcpConsoleStop { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterHttpStopDefinition? HttpStop { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterPlayerMessageDefinition? PlayerMessage { get; init; }
}

/// <summary>
/// Describes the console command used to send a message to players.
/// </summary>
public sealed record GameAdapterPlayerMessageDefinition
{
    public required string CommandPrefix { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CommandSuffix { get; init; }
}

/// <summary>
/// Has no JsonIgnore attributes, so all four members are always written; the surrounding
/// ConsoleOwner property is skipped only when null.
/// </summary>
public sealed record GameAdapterConsoleOwnerDefinition
{
    public required GameAdapterConsoleOwnerProviderKind Provider { get; init; }

    public required string BaseSettingsDocumentId { get; init; }

    public required string LaunchConfigRelativePath { get; init; }

    public required int AutocreateSize { get; init; }
}
