/*
 * Holds a settings file's path, any prior bytes, and new output.
 */
namespace Peldedex.Service.Games;

internal sealed record StarRuptureSettingsDocument(
    string Path, bool OriginalExists, byte[]? Original, byte[] Output);
