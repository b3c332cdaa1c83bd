/*
 * Kinds of launch argument: literals, root-relative paths, profile ports, prefixed forms and mod
 * id lists.
 */
namespace Peldedex.Core.Configuration;

public enum LaunchArgumentKind
{
    Literal = 0,
    PeldedexRootRelativePath = 1,
    ProfilePort = 2,
    PeldedexRootRelativePathWithPrefix = 3,
    ProfilePortWithPrefix = 4,
    PeldedexRootRelativeJavaClassPathDirectory = 5,
    ModIdList = 6
}
