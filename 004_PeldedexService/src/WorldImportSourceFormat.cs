/*
 * Distinguishes a world import source given as a directory from one given as an archive.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal enum WorldImportSourceFormat
{
    Directory,
    Archive,
}
