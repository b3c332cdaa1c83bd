using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Holds one private configuration document open while it is published for a console game: the
/// pin shares only read and delete, so nobody rewrites the document, and this pin alone renames
/// it. Every check reads the document again through the same handle and compares it with the hash
/// taken when it was opened.
/// </summary>
internal sealed class TerrariaConfigurationPublicationPin
{
    private const int MaximumBytes = 1024 * 1024;
    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerPrivateFiles files;
    private FileStream? pin;
    private FileStream? gamePin;
    private string? path;
    private string? sha256;
    private byte[]? captured;
    private bool retired;

    internal TerrariaConfigurationPublicationPin(PeldedexPaths paths, ConsoleOwnerPrivateFiles files)
    {
        this.paths = paths;
        this.files = files;
    }

    /// <summary>
    /// Pins an existing document and returns its bytes. The pin keeps the same array, so the
    /// caller's copy is zeroed by <see cref="ZeroForD"/>.
    /// </summary>
    internal byte[] OpenAndCapture(string target)
    {
        captured = Open(target);
        return captured;
    }

    /// <summary>
    /// Pins a staged document and requires it to hold exactly the bytes that were written.
    /// </summary>
    internal void OpenAndValidate(string target, byte[] expected)
    {
        var bytes = Open(target);
        try
        {
            if (!bytes.AsSpan().SequenceEqual(expected)) throw Invalid();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal void RequireUnchanged(string expectedPath)
    {
        if (pin is null || retired || !string.Equals(path, expectedPath, StringComparison.Ordinal)) throw Invalid();
        var bytes = Read(pin, expectedPath);
        try
        {
            if (ConsoleOwnerJson.Digest(bytes) != sha256) throw Invalid();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Renames the pinned document to a name that must not exist yet; afterwards the same handle
    /// must name the target with unchanged content.
    /// </summary>
    internal void RenameNoReplace(string target)
    {
        RequireUnchanged(path ?? throw Invalid());
        if (gamePin is not null) throw Invalid();
        ConsoleOwnerFileSafety.NoLinks(Path.GetDirectoryName(target) ?? throw Invalid());
        File.Move(path, target, overwrite: false);
        path = target;
        RequireUnchanged(target);
    }

    /// <summary>
    /// A second handle on the published document that shares only reading, so the name stays fixed
    /// while the game reads it. It closes when this pin retires.
    /// </summary>
    internal FileStream AcquireGameReadOnlyPin()
    {
        if (gamePin is not null) throw Invalid();
        RequireUnchanged(path ?? throw Invalid());
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            files.Verify(stream, path);
            RequireUnchanged(path);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        gamePin = stream;
        return stream;
    }

    internal void ZeroForD(ConsoleOwnerGameCommand.DTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        if (captured is not null) CryptographicOperations.ZeroMemory(captured);
    }

    internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        if (retired) throw Invalid();
        retired = true;
        gamePin?.Dispose();
        pin?.Dispose();
    }

    private byte[] Open(string target)
    {
        if (pin is not null || retired) throw Invalid();
        if (!Path.GetFullPath(target).StartsWith(paths.RootDirectory, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        ConsoleOwnerFileSafety.NoLinks(target);
        var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        try
        {
            var bytes = Read(stream, target);
            pin = stream;
            path = target;
            sha256 = ConsoleOwnerJson.Digest(bytes);
            return bytes;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Identity and private ACL are verified before and after the read, so a handle swapped
    /// mid-read is caught.
    /// </summary>
    private byte[] Read(FileStream stream, string target)
    {
        files.Verify(stream, target);
        if (stream.Length > MaximumBytes) throw Invalid();
        var bytes = new byte[checked((int)stream.Length)];
        try
        {
            stream.Position = 0;
            stream.ReadExactly(bytes);
            files.Verify(stream, target);
            return bytes;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    private static InvalidDataException Invalid() =>
        new("Terraria configuration publication is unavailable or changed.");
}
