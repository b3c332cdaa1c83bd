/*
 * Immutable record that carries the requested enabled flag for settings backup.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record SetPeldedexSettingsBackupPayload(bool Enabled);
