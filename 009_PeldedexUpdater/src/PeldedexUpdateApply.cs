/*
 * Immutable records that carry an update package's inspection verdict, the outcome of applying it,
 * progress reports, and a request paired with its verified manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using Peldedex.Core;
using Peldedex.Core.Updates;

namespace Peldedex.Updater;

internal sealed record PeldedexUpdateApplyInspection(
    bool StructurallyValid,
    bool PublisherTrusted,
    bool CanApply,
    string Summary);

internal sealed record PeldedexUpdateApplyResult(
    bool Succeeded,
    string Summary);

/// <summary>
/// Percent is a plain int, and the record itself sets no range for it.
/// </summary>
internal sealed record PeldedexUpdaterProgress(
    int Percent,
    string Stage,
    string Detail);

internal sealed record ValidatedPeldedexUpdateRequest(
    string PortableRoot,
    string RequestPath,
    PeldedexUpdateApplyRequest Request,
    PeldedexVerifiedUpdateManifest VerifiedManifest);
