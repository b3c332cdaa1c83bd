namespace Peldedex.Service.Packages;

/// <summary>
/// The message shown when a server's game package archive is missing from this machine.
/// </summary>
internal static class PackageArchiveUnavailable
{
    /// <summary>
    /// Kept in Exception.Data so the flag can still be found after wrapping, through the
    /// InnerException chain.
    /// </summary>
    private const string Key = "Peldedex.PackageArchiveUnavailable";

    internal const string OwnerMessage = "This server's game package is not on this PC. Peldedex downloads it again " +
        "from peldedex.example when it can; until then the server cannot run here. Back up saves still works.";

    internal static System.IO.InvalidDataException Create() => new(OwnerMessage)
    {
        Data = { [Key] = true },
    };

    /// <summary>
    /// True when the exception or any of its inner exceptions carries the archive-unavailable flag.
    /// </summary>
    internal static bool Is(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            // Matches only a stored boxed true; an absent key reads as null and does not match.
            if (current.Data[Key] is true) return true;
        }

        return false;
    }
}
