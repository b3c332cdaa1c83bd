namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// One file of a native closure: its archive-relative path, exact length and lower-case SHA-256.
/// Two closures are the same when their files compare equal after ordering by path.
/// </summary>
internal sealed record ConsoleOwnerNativeFile(string RelativePath, long Length, string Sha256);
