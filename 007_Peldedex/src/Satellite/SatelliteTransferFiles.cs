/*
 * Declares two sealed records with value equality, each pairing a relative path with either a
 * source string or a long length.
 */
namespace Peldedex.Satellite;

internal sealed record TransferSourceFile(string Source, string RelativePath);
internal sealed record SatelliteTransferFile(string RelativePath, long Length);
