/*
 * Declares a game's process settings: managed and auxiliary executables, timeouts, stop behaviour,
 * and optional console, output capture and native file output blocks, which System.Text.Json
 * leaves out when null.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterProcessDefinition
{
    public required IReadOnlyList<string> ManagedExecutableRelativePaths { get; init; }

    public required IReadOnlyList<string> AuxiliaryExecutableRelativePaths { get; init; }

    /// <summary>
    /// These timeouts are not required, so either one is zero when left unset.
    /// </summary>
    public int StartupTimeoutSeconds { get; init; }

    public int LauncherHandoffTimeoutSeconds { get; init; }

    public GameAdapterStopKind StopKind { get; init; }

    /// <summary>
    /// A null optional block is dropped from the written JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterConsoleOwnerDefinition? ConsoleOwner { get; init; }

    public GameAdapterFirstRunDefinition FirstRun { get; init; }

    public GameAdapterRegistrationWatchdogDefinition RegistrationWatchdog { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterOutputCaptureDefinition? OutputCapture { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterNativeFileOutputDefinition? NativeFileOutput { get; init; }
}

public sealed record GameAdapterNativeFileOutputDefinition
{
    public required string OutputRelativePath { get; init; }

    public required string ErrorRelativePath { get; init; }

    /// <summary>
    /// Defaults to three retained files when no value is supplied.
    /// </summary>
    public int RetainedFileCount { get; init; } = 3;
}

public sealed record GameAdapterOutputCaptureDefinition
{
    /// <summary>
    /// Every member here is required, so a capture block must give all of its limits.
    /// </summary>
    public required string RelativePath { get; init; }

    public required GameAdapterOutputEncoding Encoding { get; init; }

    public required int MaximumFileBytes { get; init; }

    public required int RetainedFileCount { get; init; }

    public required int MaximumLineCharacters { get; init; }
}
