using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

/// <summary>
/// Validates a verified V2 game adapter package for activation by compiling it with Core's V2 package compiler.
/// </summary>
internal sealed class CompilingGameAdapterPackageV2ActivationValidator : IGameAdapterPackageV2ActivationValidator
{
    public void ValidateForActivation(VerifiedGameAdapterPackageV2 package)
    {
        // The compiled output is discarded; a package is rejected only by Compile throwing.
        _ = GameAdapterPackageV2Compiler.Compile(package);
    }
}
