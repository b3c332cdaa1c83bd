/*
 * Archives a session directory in a fixed sequence of steps. A single step counter, advanced by
 * compare-exchange, forces callers to go from InitializeAndCapture through MoveReceiptIntoArchive
 * exactly once each. Only after that can CaptureCompletedReceipt read the result. The directory
 * pins taken at initialization are held in a list and released in reverse order on Dispose. Every
 * move checks its source for links first, then uses a write-through native rename on
 * extended-length paths.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Moves one finished session from Sessions/&lt;profile&gt;/&lt;session&gt; to
/// Archives/&lt;profile&gt;/&lt;session&gt; in fixed steps: the receipt goes to a holding name beside
/// the session, the emptied directory moves, the moved directory is checked as a private plain
/// directory, and the receipt moves in. The two profile parents stay pinned throughout; each step
/// runs once and in order.
/// </summary>
internal sealed class ConsoleOwnerSessionArchivalPins : IDisposable
{
    /// <summary>
    /// Information class passed to GetFileInformationByHandleEx to ask for stream information.
    /// </summary>
    private const int FileStreamInfoClass = 7;
    private const int ErrorHandleEof = 38;
    private const uint MoveFileWriteThrough = 0x8;
    /// <summary>
    /// Both receipt reads are capped at 65,536 bytes.
    /// </summary>
    private const int MaximumReceiptBytes = 64 * 1024;

    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerPrivateFiles files;
    private readonly string sessionProfile, session, holding, archiveProfile, archived;
    private readonly List<IDisposable> pins = new();
    /// <summary>
    /// Counts completed steps, from 0 up to 5; CaptureCompletedReceipt requires 5.
    /// </summary>
    private int step;

    internal ConsoleOwnerSessionArchivalPins(
        PeldedexPaths paths,
        ConsoleOwnerPrivateFiles files,
        ConsoleOwnerBinding binding)
    {
        this.paths = paths;
        this.files = files;
        // With profile P and session S in N format, the paths are Sessions/P/S, the sibling
        // holding file Sessions/P/S.receipt and the target Archives/P/S, all under
        // Runtime/ConsoleOwners.
        var owners = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners");
        var profile = binding.ProfileId.ToString("N");
        var name = binding.SessionId.ToString("N");
        sessionProfile = Path.Combine(owners, "Sessions", profile);
        session = Path.Combine(sessionProfile, name);
        holding = Path.Combine(sessionProfile, name + ".receipt");
        archiveProfile = Path.Combine(owners, "Archives", profile);
        archived = Path.Combine(archiveProfile, name);
    }

    /// <summary>A directory handle must carry no named data streams (Windows reports none as EOF).</summary>
    internal static void RequireNoDirectoryStreams(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // A 4096-byte buffer for the stream information; only whether the call succeeds matters
        // here.
        var streams = new byte[4096];
        // Success means the handle returned stream information, which is refused.
        if (NativeMethods.ConsoleOwnerGameReadStreams(handle, FileStreamInfoClass, streams, (uint)streams.Length))
            throw new InvalidDataException("Console-owner directory carries data streams.");
        var reason = Marshal.GetLastPInvokeError();
        // A failure with handle EOF is the pass case; any other error is raised as a
        // Win32Exception.
        if (reason != ErrorHandleEof) throw new Win32Exception(reason);
    }

    /// <summary>Pins both profile parents, refuses an existing archive, and returns the receipt bytes.</summary>
    internal byte[] InitializeAndCapture()
    {
        Advance(0);
        // The Archives parent is created before the profile directory so that both exist before
        // they are pinned.
        files.EnsureDirectory(Path.GetDirectoryName(archiveProfile)!, false);
        files.EnsureDirectory(archiveProfile, false);
        pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, sessionProfile));
        pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, archiveProfile));
        // Refuses if anything already sits at the archive name or the holding name, so an earlier
        // partial run is never overwritten.
        if (Directory.Exists(archived) || File.Exists(archived) || File.Exists(holding))
            throw new InvalidDataException("Console-owner session archive already retained.");
        files.RequireDirectory(session);
        return files.ReadPrivate(Path.Combine(session, "receipt.json"), MaximumReceiptBytes);
    }

    internal void MoveReceiptToHolding()
    {
        Advance(1);
        Move(Path.Combine(session, "receipt.json"), holding);
    }

    internal void MoveEmptySessionDirectory()
    {
        Advance(2);
        files.RequireDirectory(session);
        // After the receipt has moved out, any remaining entry stops the move.
        if (Directory.EnumerateFileSystemEntries(session).Any())
            throw new InvalidDataException("Console-owner session directory is not empty.");
        Move(session, archived);
    }

    internal void BridgeArchivedDirectory()
    {
        Advance(3);
        files.RequireDirectory(archived);
        // Confirms that the move really vacated the session path.
        if (Directory.Exists(session))
            throw new InvalidDataException("Console-owner session directory reappeared.");
    }

    internal void MoveReceiptIntoArchive()
    {
        Advance(4);
        Move(holding, Path.Combine(archived, "receipt.json"));
    }

    /// <summary>The archived receipt's bytes, once every move is done.</summary>
    internal byte[] CaptureCompletedReceipt()
    {
        if (Volatile.Read(ref step) != 5)
            throw new InvalidOperationException("Console-owner session archive incomplete.");
        files.RequireDirectory(archived);
        // The archive must hold exactly one entry, named receipt.json.
        if (!Directory.EnumerateFileSystemEntries(archived).Select(Path.GetFileName).SequenceEqual(["receipt.json"]))
            throw new InvalidDataException("Archived console-owner session holds unknown entries.");
        return files.ReadPrivate(Path.Combine(archived, "receipt.json"), MaximumReceiptBytes);
    }

    public void Dispose()
    {
        // Pins are released in reverse order of acquisition, and clearing the list makes a second
        // Dispose do nothing.
        for (var index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
        pins.Clear();
    }

    private void Advance(int expected)
    {
        // Advance(2) succeeds only when step is 2 and leaves it at 3, so a repeat or a skipped
        // step throws. The step counts as used even if the work after it fails.
        if (Interlocked.CompareExchange(ref step, expected + 1, expected) != expected)
            throw new InvalidOperationException("Console-owner archive step cannot be skipped or replayed.");
    }

    private static void Move(string from, string to)
    {
        // The source is checked for links before each rename.
        ConsoleOwnerFileSafety.NoLinks(from);
        // Write-through makes the rename return only once it has been flushed to disk; on failure
        // the Win32 error is raised.
        if (!NativeMethods.MoveFileExW(ConsoleOwnerWindowsPath.ToExtended(from),
                ConsoleOwnerWindowsPath.ToExtended(to), MoveFileWriteThrough))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
