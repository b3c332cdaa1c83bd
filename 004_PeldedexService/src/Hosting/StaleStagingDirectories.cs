/*
 * Deletes abandoned staging directories under one parent and returns how many it removed. Only
 * direct children qualify: their names must be 32 lowercase hex characters, they must not be
 * reparse points, and they must have been created at least six hours before the supplied time.
 */
using System.Text.RegularExpressions;

namespace Peldedex.Service.Hosting;

internal static partial class StaleStagingDirectories
{
    internal static readonly TimeSpan AbandonedAfter = TimeSpan.FromHours(6);

    [GeneratedRegex(@"\A[0-9a-f]{32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex StagingName();

    internal static int Remove(string stagingParent, DateTime nowUtc)
    {
        // Foreign and recent directories, reparse points, and files survive. A missing parent is
        // the clean first-start state.
        int removed = 0;
        if (!Directory.Exists(stagingParent)) return removed;
        foreach (string candidate in Directory.EnumerateDirectories(stagingParent, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var info = new DirectoryInfo(candidate);
                // With nowUtc given, a matching directory created 5 hours earlier is kept and one
                // created 7 hours earlier is deleted.
                if (!StagingName().IsMatch(info.Name)
                    || (info.Attributes & FileAttributes.ReparsePoint) != 0
                    || nowUtc - info.CreationTimeUtc < AbandonedAfter)
                    continue;
                // An IO or access failure skips only this directory, which is then left uncounted,
                // and enumeration continues.
                info.Delete(recursive: true);
                removed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }
}
