namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Joins the two halves of a kernel FILETIME into the managed UTC file time that
/// DateTime.FromFileTimeUtc reads. A value past long.MaxValue throws OverflowException.
/// </summary>
internal static class ConsoleOwnerKernelFileTime
{
    internal static long ToManaged(uint low, uint high)
        => checked((long)(((ulong)high << 32) | low));
}
