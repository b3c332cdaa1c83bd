/*
 * Passes the directory unchanged to PathSafety.DirectoryPrefix and returns its result.
 */
using Peldedex.Core.IO;

namespace Peldedex.Core.Paths;

public static class PathPrefix
{
    public static string Of(string directory)
    {
        return PathSafety.DirectoryPrefix(directory);
    }
}
