/*
 * Value types a package setup field can take: text, integer or boolean.
 */
namespace Peldedex.Core.Packages;

public enum GamePackageSetupFieldKind
{
    Text,
    Integer,
    Boolean,
}
