namespace Peldedex.Core.Discord;

/// <summary>
/// The on-disk Discord extension record: configuration changes more than once
/// per install (enabling, adding a webhook, changing roster identities), so it
/// lives in its own file rather than inside the manifest.
/// </summary>
public sealed record DiscordConfiguration
{
    /// <summary>The only supported prefix for now.</summary>
    public const string FixedCommandPrefix = "!peldedex";

    /// <summary>
    /// The default command polling interval, in seconds.
    /// </summary>
    public const int DefaultPollIntervalSeconds = 5;

    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// The subscriber's master switch. A fresh install is off until this is
    /// turned on deliberately.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Command polling is a SEPARATE opt-in: the bot token only proves the bot
    /// exists, and commands are what can change things.
    /// </summary>
    public bool BotCommandsEnabled { get; init; }

    /// <summary>
    /// The command prefix, "!peldedex". One prefix over many channels.
    /// </summary>
    public string CommandPrefix { get; init; } = FixedCommandPrefix;

    public int PollIntervalSeconds { get; init; } = DefaultPollIntervalSeconds;

    /// <summary>
    /// The "Server still running" heartbeat. On by default; off is a switch
    /// the subscriber can throw and still keep the message.
    /// </summary>
    public bool RunningServerHeartbeatEnabled { get; init; } = true;

    /// <summary>
    /// Minutes between heartbeats per message group.
    /// </summary>
    public int RunningServerHeartbeatIntervalMinutes { get; init; } = 20;

    /// <summary>
    /// The live-status page's own switch inside the Discord extension. Only
    /// acts when the extension itself is enabled.
    /// </summary>
    public bool LiveStatusEnabled { get; init; } = true;
}
