/*
 * File existence checks and moves used to recover activity data, with optional overwrite of the
 * destination.
 */
namespace Peldedex.Core.Persistence;

public interface IPeldedexActivityRecoveryFileSystem
{
    bool FileExists(string path);

    void MoveFile(string sourcePath, string destinationPath, bool overwrite);
}
