/*
 * Immutable record carrying the restore phrase that a caller submits for confirmation.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record ConfirmRestorePhrasePayload(string Phrase);
