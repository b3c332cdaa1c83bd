/*
 * Immutable record that pairs a problem message with the resulting backup status.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record ConfirmRestorePhraseResult(
    string Problem,
    PeldedexSettingsBackupStatus Status);
