/*
 * Identifies the process answering a connected named-pipe client and rejects it unless it is the
 * Service executable under the given portable root. Windows supplies the server's process id,
 * ProcessImagePath turns that id into an image path, and IsTrustedServiceImage requires a fully
 * qualified path under the root's prefix whose file name is Peldedex.Service.exe. Any failed step
 * throws UnauthorizedAccessException.
 */
using System.IO;
using System.IO.Pipes;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

internal static class ServicePipeServerIdentity
{
    internal const string ServiceExecutableName = "Peldedex.Service.exe";

    /// <summary>
    /// Identifies the process already listening on Peldedex's portable Service endpoint before the
    /// Desktop forwards operational credentials or Steam account input.
    /// </summary>
    public static void Verify(NamedPipeClientStream pipe, string portableRoot)
    {
        if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId) ||
            processId == 0)
            throw new UnauthorizedAccessException("Peldedex could not identify the program answering the Service pipe.");
        // The checked cast throws OverflowException for an id above int.MaxValue instead of
        // wrapping it to a negative number.
        var imagePath = ProcessImagePath.TryGet(checked((int)processId));
        if (!IsTrustedServiceImage(imagePath, portableRoot))
            throw new UnauthorizedAccessException("The program answering the Peldedex Service pipe is not this Peldedex installation's Peldedex.Service.exe.");
    }

    internal static bool IsTrustedServiceImage(string? imagePath, string portableRoot)
    {
        // Blank and relative paths are refused before GetFullPath, which would otherwise resolve
        // them against the current directory.
        if (string.IsNullOrWhiteSpace(imagePath) || !Path.IsPathFullyQualified(imagePath))
            return false;
        var fullPath = Path.GetFullPath(imagePath);
        var expectedPrefix = PathPrefix.Of(portableRoot);
        return fullPath.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(fullPath), ServiceExecutableName, StringComparison.OrdinalIgnoreCase);
    }
}
