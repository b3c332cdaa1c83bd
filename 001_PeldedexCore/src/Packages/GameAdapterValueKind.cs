/*
 * Lists the sources a game adapter can draw a launch value from.
 */
namespace Peldedex.Core.Packages;

public enum GameAdapterValueKind
{
    Literal,
    Setting,
    Port,
    RootRelativePath,
    ProfileId,
    JavaClassPathDirectory,
    ModIdList,
    SettingFirstItem,
}
