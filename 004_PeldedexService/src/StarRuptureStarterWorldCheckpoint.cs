/*
 * Enumerates the checkpoints of creating a starter world, from BeforeStarted to Completed.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Peldedex.Service;

internal enum StarRuptureStarterWorldCheckpoint
{
    BeforeStarted,
    Started,
    Staged,
    BeforeImport,
    Imported,
    Completed,
}
