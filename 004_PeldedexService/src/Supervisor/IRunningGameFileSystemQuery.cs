/*
 * Looks up file attributes for a full path, returning null when none are available.
 */
namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

internal interface IRunningGameFileSystemQuery
{
    System.IO.FileAttributes? TryGetAttributes(string fullPath);
}
