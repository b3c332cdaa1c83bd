namespace Peldedex.Core.Updates;

/// <summary>The validated update manifest.</summary>
public sealed record PeldedexUpdateManifestValidation(
    Version Version,
    Uri PackageUri);
