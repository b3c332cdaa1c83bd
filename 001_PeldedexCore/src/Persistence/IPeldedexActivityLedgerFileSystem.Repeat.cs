/*
 * Minimal file system access the activity ledger reads through: existence checks, attributes and
 * read streams.
 */
namespace Peldedex.Core.Persistence;

internal interface IPeldedexActivityLedgerFileSystem
{
    bool PathExists(string path);

    System.IO.FileAttributes GetAttributes(string path);

    Stream OpenRead(string path);
}
