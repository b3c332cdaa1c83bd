/*
 * Immutable description of a game package: display text, visibility and ordering.
 */
namespace Peldedex.Service;

internal sealed record OnlineGamePackageDescription(
    string PackageId,
    bool Visible,
    int Order,
    string DisplayName,
    string Description);
