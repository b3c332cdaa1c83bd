/*
 * Supplies temporary game passwords by delegating to TemporaryGamePassword.Create.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed class CsprngGamePasswordGenerator : IGamePasswordGenerator
{
    public string CreateTemporaryPassword() => TemporaryGamePassword.Create();
}
