namespace Peldedex.Desktop;

/// <summary>
/// An immutable plan that names the exact Service and Web processes for one verified portable Peldedex
/// replacement. The stop order keeps the generation watchdog from replacing child processes while their
/// parent process is stopped. Only verified portable identities may be materialized into this plan.
/// </summary>
internal sealed record PeldedexCompanionReplacementPlan(
    string PortableRoot,
    string Version,
    PeldedexCompanionIdentity Service,
    IReadOnlyList<PeldedexCompanionIdentity> StopOrder);
