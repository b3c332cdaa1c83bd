namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// One exact process: its id, kernel start time, Windows session and executable image, as read
/// from the kernel identity of a live process and checked by ConsoleOwnerJson.Validate.
/// </summary>
internal sealed record ConsoleOwnerProcessIdentity(
    uint Pid,
    long StartedAtFileTimeUtc,
    int WindowsSession,
    string Image);
