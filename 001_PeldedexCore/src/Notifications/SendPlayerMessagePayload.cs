namespace Peldedex.Core.Notifications;

/// <summary>One in-game message for one server.</summary>
public sealed record SendPlayerMessagePayload(Guid ProfileId, string Text);
