/*
 * Records for a fingerprint verdict with its detail, and the router pages read as evidence.
 */
namespace Peldedex.Service;

internal sealed record RouterFingerprintResult(
    RouterFingerprintOutcome Outcome,
    string Detail);

internal sealed record ArcadyanNh20aEvidence(
    string FinalPath,
    string PortMapPage,
    string PortMapScript,
    string RouterStatusScript);
