using Peldedex.Core.Paths;
using Peldedex.Core.Updates;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>One exact-owner private Native acquisition intent; never a bearer Mode, Automatic, or update policy.</summary>
internal sealed record ConsoleOwnerNativeAcquisitionIntent(
    int SchemaVersion,
    Guid AttemptId,
    string Version,
    string NativeSha256,
    string ManifestSha256);
