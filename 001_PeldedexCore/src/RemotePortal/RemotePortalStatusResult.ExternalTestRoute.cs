namespace Peldedex.Core.RemotePortal;

public sealed partial record RemotePortalStatusResult
{
    /// <summary>
    /// Which route the external port tests take: the hosted check, the Remote Portal, or none.
    /// </summary>
    public ExternalPortTestRoute ExternalTestRoute { get; init; }
}
