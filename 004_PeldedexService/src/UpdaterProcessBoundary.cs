/*
 * Declares an updater process runner that has run and termination time limits and returns an int,
 * a world description updater, and a file delete operation.
 */
using System.Diagnostics;

namespace Peldedex.Service;

internal interface IWindRoseUpdaterProcessRunner
{
    Task<int> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan maximumRunTime,
        TimeSpan maximumTerminationTime,
        CancellationToken cancellationToken);
}

internal interface IWindRoseWorldDescriptionUpdater
{
    Task ApplyAsync(string worldDescriptionPath, CancellationToken cancellationToken);
}

internal interface IWindRoseSettingsTransactionFileOperations
{
    void DeleteFile(string path);
}
