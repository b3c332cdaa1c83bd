/*
 * Protection mode for the package store, plus one constant that fixes the mode this build uses.
 */
namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Maintainability", "CA1027:Mark enums with FlagsAttribute", Justification = "Exactly one mode per file.")]
internal enum PackageStoreProtection
{
    None,
    ThisPc,
}

/// <summary>The two deliberate ALPHA protection modes.</summary>
[ExcludeFromCodeCoverage(Justification = "Compile-safety constant; behavior is tested in its v2 store and service callers.")]
internal static class PackageStoreProtections
{
    /// <summary>
    /// Pinned to ThisPc, so None is declared but not chosen through this constant.
    /// </summary>
    internal const PackageStoreProtection ForThisBuild = PackageStoreProtection.ThisPc;
}
