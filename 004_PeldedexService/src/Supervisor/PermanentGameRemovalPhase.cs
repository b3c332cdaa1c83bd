/*
 * Phases of permanently removing a game, declared from prepared to committed.
 */
namespace Peldedex.Service.Supervisor;

internal enum PermanentGameRemovalPhase { Prepared, PathsStaged, SecretCleared, CatalogSaved, Committed }
