/*
 * Carries one parsed Discord command and its optional override arguments.
 */
namespace Peldedex.Discord;

public sealed record DiscordCommand(DiscordCommandKind Kind, DiscordCommandNamespace Namespace, string? PackageId, bool? OverrideEnabled, int? OverrideDurationHours);
