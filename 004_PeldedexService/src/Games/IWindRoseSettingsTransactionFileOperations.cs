/*
 * Deletes one file by path, named for the Wind Rose settings transaction.
 */
namespace Peldedex.Service.Games;

internal interface IWindRoseSettingsTransactionFileOperations
{
    void DeleteFile(string path);
}
