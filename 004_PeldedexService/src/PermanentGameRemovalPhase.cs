/*
 * Enumerates the phases of permanently removing a game, from Prepared to Committed.
 */
using System.Text.Json;
using Peldedex.Core;

namespace Peldedex.Service;

internal enum PermanentGameRemovalPhase
{
    Prepared,
    PathsStaged,
    SecretCleared,
    CatalogSaved,
    Committed,
}
