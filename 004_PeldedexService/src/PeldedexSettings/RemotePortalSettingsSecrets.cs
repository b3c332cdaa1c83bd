/*
 * Carries remote portal secrets: an API key and per-server passwords.
 */
namespace Peldedex.Service.PeldedexSettings;

internal sealed record RemotePortalSettingsSecrets(string? ApiKey, Dictionary<Guid, string> RemoteStartPasswords);
