/*
 * Immutable Discord extension settings; property initializers give every new instance its
 * defaults.
 */
namespace Peldedex.Core.Discord;
public sealed record DiscordConfiguration
{
    public const string FixedCommandPrefix = "!peldedex";
    public const int DefaultPollIntervalSeconds = 5;
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Defaults to false, as does BotCommandsEnabled, so both stay off until set.
    /// </summary>
    public bool Enabled { get; init; }
    public bool BotCommandsEnabled { get; init; }
    public string CommandPrefix { get; init; } = FixedCommandPrefix;
    public int PollIntervalSeconds { get; init; } = DefaultPollIntervalSeconds;
    public bool RunningServerHeartbeatEnabled { get; init; } = true;
    /// <summary>
    /// Minutes, whereas polling uses seconds.
    /// </summary>
    public int RunningServerHeartbeatIntervalMinutes { get; init; } = 20;
}
