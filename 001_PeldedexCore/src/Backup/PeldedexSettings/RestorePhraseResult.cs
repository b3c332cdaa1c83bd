/*
 * Immutable record that carries a single restore phrase string.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record RestorePhraseResult(string Phrase);
