using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// The Windows console child a console owner hosts. Holds the exit-tuple rule its retirement
/// policy calls.
/// </summary>
internal sealed partial class WindowsConsoleOwnerChild
{
    /// <summary>
    /// Both reads must show the expected process exited, with the same exit time: positive, no
    /// earlier than its start and within the DateTimeOffset file-time range.
    /// </summary>
    internal static void RequireTerminalTuple(
        KernelProcessExitIdentitySnapshot first,
        KernelProcessExitIdentitySnapshot second,
        ConsoleOwnerProcessIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(expected);
        if (!first.Signaled || first != second || first.ProcessId != expected.Pid ||
            first.StartedAtFileTimeUtc != expected.StartedAtFileTimeUtc ||
            first.ExitedAtFileTimeUtc <= 0 ||
            first.ExitedAtFileTimeUtc < first.StartedAtFileTimeUtc ||
            first.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime())
            throw new InvalidDataException("Console-owner child exit tuple invalid.");
    }
}
