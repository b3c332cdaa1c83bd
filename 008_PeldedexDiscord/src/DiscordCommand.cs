namespace Peldedex.Discord;

/// <summary>
/// The parsed meaning of one chat message. A command targets either the manager itself or the
/// namespace of one installed game package. Fields apply to specific commands only, so the record
/// leaves the rest null.
/// </summary>
public sealed record DiscordCommand(
    DiscordCommandKind Kind,
    DiscordCommandNamespace Namespace,
    string? PackageId,
    bool? OverrideEnabled,
    int? OverrideDurationHours,
    string? HelpTopic = null,
    string? HelpPrefix = null,
    int? ServerNumber = null,
    string? SuggestedPrefix = null);
